using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BatchBilling.App.Session;
using BatchBilling.Data;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.App;

/// <summary>
/// The register: the homes, clients, service agreements and billing lines a claim is written from.
/// </summary>
/// <remarks>
/// A <em>tabbed</em> window: four tabs, each with its own list beside its own form, in the order the
/// register is built — home, then client, agreement, lines.
/// </remarks>
public partial class RegisterWindow : Window, ILockBookmarkable
{
    private readonly ClientRegisterService _register;
    private readonly string _providerId;
    private readonly IReadOnlyList<ImportRow> _workbookRows;
    private readonly string _workbookName;
    private readonly DateOnly _today;

    private RegisterSnapshot _snapshot = RegisterSnapshot.Empty;

    private readonly ObservableCollection<HomeRow> _homes = [];
    private readonly ObservableCollection<ClientRow> _clients = [];
    private readonly ObservableCollection<AgreementRow> _agreements = [];
    private readonly ObservableCollection<LineRow> _lines = [];

    // Parallel to the four lists above, by id rather than position — see RestoreSelection.
    private string? _homeId;
    private string? _clientId;
    private string? _agreementId;
    private string? _lineId;

    /// <summary>
    /// True while the tables are being <em>cleared and refilled</em>, and so while clearing one of them.
    /// Clearing a filtered list fires a selection change that knows nothing is gone, and a fill mutates
    /// the combo whose change it would then schedule a second fill for — so the handlers that would act
    /// on those events stand down while the windows are changing shape.
    /// </summary>
    private bool _loading;

    /// <summary>Keys of what this window last looked like, written by <see cref="Bookmark"/> and read back on reopening.</summary>
    internal const string ProviderKey = "provider";
    internal const string TabKey = "tab";
    internal const string HomeKey = "home";
    internal const string ClientKey = "client";
    internal const string AgreementKey = "agreement";
    internal const string LineKey = "line";

    // Held for the window's life; swept as the window is built, disposed when it closes.
    private readonly PlaintextScratch _scratch = new();

    // What this window last looked like, from whoever opened it; null opens it at the front.
    // Cleared once the window is back there, so the reload after every save keeps what was chosen since.
    private string? _at;

    /// <summary>
    /// A page of the register, in the tab order the provider builds it in: home, then the client who
    /// lives there, then the agreement, then the procedures under that agreement.
    /// </summary>
    /// <param name="at">What this window last looked like, which the app part builds; <c>null</c> opens it at the front.</param>
    public RegisterWindow(ClientRegisterService register, string providerId,
        IReadOnlyList<ImportRow> workbookRows, string workbookName, DateOnly today = default, string? at = null)
    {
        InitializeComponent();

        _register = register;
        _providerId = providerId;
        _workbookRows = workbookRows;
        _workbookName = workbookName;
        _at = at;
        // A default DateOnly means no date was given, and the local day is used. Agreement rows
        // are judged against this date.
        _today = today == default ? DateOnly.FromDateTime(DateTime.Today) : today;

        HomesGrid.ItemsSource = _homes;
        ClientsGrid.ItemsSource = _clients;
        AgreementsGrid.ItemsSource = _agreements;
        LinesGrid.ItemsSource = _lines;

        // Both place-of-service drop-downs begin at the unanswered entry.
        FillPlaceOfService(HomeFacilityType, null);
        FillPlaceOfService(HomeServiceFacilityType, null);

        StoreText.Text = "Kept in " + register.Location + ".";

        // Swept once while the window is built, before anything is loaded into it.
        _scratch.Sweep();

        // With no imported rows there is nothing to create, so the button stays off and the
        // tooltip says where to import.
        SeedButton.IsEnabled = workbookRows.Count > 0;
        ToolTip.SetTip(SeedButton, workbookRows.Count > 0
            ? "Creates whatever " + workbookName + " names that is not here yet. Nothing already recorded "
              + "is changed, so it is safe to press twice."
            : "Import a workbook on the Import tab first, and this will create everything in it that is not here yet.");

        Load();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposed before the base close handling, while the window is still the owner.
        _scratch.Dispose();
        base.OnClosed(e);
    }

    // ----- Loading --------------------------------------------------------------------------------

    private async void Load()
    {
        // If the read fails, an empty snapshot still lets the tables and drop-downs fill, and the
        // warning explains why they are blank.
        try { _snapshot = _register.Snapshot(_providerId); }
        catch (Exception ex)
        {
            _snapshot = RegisterSnapshot.Empty;
            await Dialogs.WarnAsync(this, "The register could not be read. " + ex.Message);
        }

        Refresh();
        // Runs after Refresh so the rows exist to be selected. Selection is restored by id, so a
        // row that has moved in the sort is still found.
        ReturnToBookmark();
    }

    // ----- What this window last looked like ----------------------------------------------------

    public string Bookmark() => BookmarkText.Write(
        (ProviderKey, _providerId),
        (TabKey, Tabs.SelectedIndex.ToString(CultureInfo.InvariantCulture)),
        (HomeKey, _homeId), (ClientKey, _clientId), (AgreementKey, _agreementId), (LineKey, _lineId));

    private void ReturnToBookmark()
    {
        if (_at is null) return;

        // Clamped: the remembered tab is checked against the tabs there are today.
        Tabs.SelectedIndex = Math.Clamp(BookmarkText.Number(_at, TabKey, 0), 0, Math.Max(0, Tabs.ItemCount - 1));

        Reselect(HomesGrid, _homes, BookmarkText.Value(_at, HomeKey), r => r.Home.HomeId);
        Reselect(ClientsGrid, _clients, BookmarkText.Value(_at, ClientKey), r => r.Client.ClientId);
        // The agreements listed are the chosen client's, so the bookmarked agreement's client is chosen first.
        if (Agreement(BookmarkText.Value(_at, AgreementKey)) is { } agreement)
        {
            _loading = true;
            Choose(AgreementClient, agreement.ClientId);
            RefreshAgreements();
            _loading = false;
        }
        Reselect(AgreementsGrid, _agreements, BookmarkText.Value(_at, AgreementKey), r => r.Agreement.AgreementId);
        Reselect(LinesGrid, _lines, BookmarkText.Value(_at, LineKey), r => r.Line.LineId);
        _at = null;
    }

    /// <summary>
    /// Refill every table, then every drop-down over them.
    /// </summary>
    private void Refresh()
    {
        // Every combo fill below clears and refills its box, and Avalonia reports that as a selection
        // change — which the clients, agreements and lines selection handlers would act on, blanking the
        // id the bookmark still needs saved or scheduling a second fill over this one. Held until all
        // four have run: the 'clients' filter is itself one of the boxes a 'homes' fill refills.
        _loading = true;
        RefreshHomes();
        // The order matters. Clients read ClientHomeFilter, which RefreshHomes has just refilled.
        // Agreements then read AgreementClient, which RefreshClients fills. Lines read
        // _agreementId. Running them out of order would filter against a stale box.
        RefreshClients();
        RefreshAgreements();
        RefreshLines();
        // Cleared only after all four refills have run. An exception in any of them would leave it
        // set, and the selection handlers would then ignore every later change.
        _loading = false;
    }

    private void RefreshHomes()
    {
        _homes.Clear();
        foreach (var home in _snapshot.Homes.OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase))
        {
            _homes.Add(new HomeRow(home,
                _snapshot.Clients.Count(c => c.HomeId == home.HomeId && c.IsActive)));
        }

        var homeChoices = new List<Choice> { new(null, "(no home)") };
        homeChoices.AddRange(_homes.Select(h => new Choice(h.Home.HomeId, HomeLabel(h.Home))));
        // Passing the current choice back in keeps the client's home selected across a refill, as
        // long as that home is still listed.
        Fill(ClientHome, homeChoices, Selected(ClientHome));

        var filterChoices = new List<Choice> { new(null, "(everyone)") };
        // Skip(1) drops "(no home)", so in the filter the null entry means "(everyone)" and not
        // "clients without a home".
        filterChoices.AddRange(homeChoices.Skip(1));
        Fill(ClientHomeFilter, filterChoices, Selected(ClientHomeFilter));
    }

    private void RefreshClients()
    {
        _clients.Clear();
        var home = Selected(ClientHomeFilter);
        foreach (var client in Ordered(_snapshot.Clients))
        {
            // A null filter shows every client. A client with no home is therefore listed only
            // under "(everyone)".
            if (home is not null && client.HomeId != home) continue;
            _clients.Add(new ClientRow(client, _snapshot.HomeOf(client)?.Name,
                _snapshot.AgreementsFor(client.ClientId).Count(a => a.IsActive)));
        }

        // The agreement drop-down lists every client and ignores the home filter above.
        var clientChoices = Ordered(_snapshot.Clients)
            .Select(c => new Choice(c.ClientId, c.DisplayName + " (#" + c.ClientId + ")")).ToList();
        Fill(AgreementClient, clientChoices, Selected(AgreementClient));
    }

    private void RefreshAgreements()
    {
        _agreements.Clear();
        var client = Selected(AgreementClient);
        if (client is not null)
        {
            foreach (var agreement in _snapshot.AgreementsFor(client)
                         .OrderByDescending(a => a.Start ?? DateOnly.MinValue))
            {
                _agreements.Add(new AgreementRow(agreement,
                    _snapshot.LinesFor(agreement.AgreementId).Count(l => l.IsActive), _today));
            }
        }

        ShowDocument();
    }

    private void RefreshLines()
    {
        _lines.Clear();
        ShowLinesHeading();

        // With no agreement chosen the list stays empty. The heading above has already said to
        // choose one.
        if (_agreementId is null) return;
        foreach (var line in _snapshot.LinesFor(_agreementId)
                     .OrderBy(l => l.ProcedureCode, StringComparer.Ordinal))
        {
            _lines.Add(new LineRow(line));
        }
    }

    /// <summary>What is under the Lines tab, of the agreement you are on — so which client's it is, without a scroll.</summary>
    private void ShowLinesHeading()
    {
        // Looked up by id from the snapshot, so the heading reflects the latest refresh.
        var agreement = Agreement(_agreementId);
        if (agreement is null)
        {
            LinesHeading.Text = "Billing lines — choose an agreement above";
            return;
        }

        var who = Client(agreement.ClientId)?.DisplayName;
        LinesHeading.Text = "Billing lines for " + (agreement.Number ?? "(no number)")
                            + (who is null ? string.Empty : " — " + who);
    }

    // ----- Formatting -----------------------------------------------------------------------------

    private static string HomeLabel(Home home)
    {
        // A blank or whitespace reference gives the name alone, with no leading dash.
        var name = string.IsNullOrWhiteSpace(home.Reference) ? home.Name : home.Reference + " — " + home.Name;
        return home.IsActive ? name : name + " (closed)";
    }

    private static IEnumerable<RegisteredClient> Ordered(IEnumerable<RegisteredClient> clients) =>
        clients.OrderBy(c => c.LastName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.FirstName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Invariant culture keeps month names the same on every machine. A missing date shows as a
    /// dash.
    /// </summary>
    private static string Day(DateOnly? date) =>
        date?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? "—";

    // ----- Homes ----------------------------------------------------------------------------------

    private void OnHomeSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised by a refill. It also ignores a cleared selection, which
        // is a null SelectedItem, so the form keeps what it showed.
        if (_loading || HomesGrid.SelectedItem is not HomeRow row) return;

        var home = row.Home;
        _homeId = home.HomeId;
        HomeReference.Text = home.Reference;
        HomeName.Text = home.Name;
        HomeLine1.Text = home.Line1;
        HomeLine2.Text = home.Line2;
        HomeCity.Text = home.City;
        HomeState.Text = home.State;
        HomeZip.Text = home.Zip;
        HomeQualifier.Text = home.IdentifierQualifier;
        HomeIdentifier.Text = home.Identifier;
        FillPlaceOfService(HomeFacilityType, home.FacilityTypeCode);
        FillPlaceOfService(HomeServiceFacilityType, home.ServiceFacilityTypeCode);
    }

    private void OnClearHome(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ClearHomeForm();
        Say("Form cleared.");
    }

    /// <summary>
    /// Empty the home boxes and forget which home is being edited.
    /// </summary>
    /// <remarks>
    /// Clearing <c>_homeId</c> is what tells <see cref="OnSaveHome"/> there is nothing to save, so without
    /// it <em>Save home</em> would still act on the last row after its boxes were emptied.
    /// </remarks>
    private void ClearHomeForm()
    {
        // Must stay null-first. Save home refuses to act while this is null.
        _homeId = null;
        foreach (var box in new[] { HomeReference, HomeName, HomeLine1, HomeLine2, HomeCity, HomeState, HomeZip, HomeQualifier, HomeIdentifier })
            box.Text = string.Empty;
        FillPlaceOfService(HomeFacilityType, null);
        FillPlaceOfService(HomeServiceFacilityType, null);
        // Clearing the grid selection raises OnHomeSelected with no row, and that returns at once,
        // so the emptied boxes stay empty.
        HomesGrid.SelectedItem = null;
    }

    /// <summary>
    /// One drop-down of the facility-type (place-of-service) key, with <paramref name="code"/> selected.
    /// </summary>
    /// <remarks>
    /// The key's first entry is “(not answered)”. A code the key does not hold is shown as what it is,
    /// second in the list, rather than dropped.
    /// </remarks>
    private static void FillPlaceOfService(ComboBox box, string? code)
    {
        var choices = new List<Choice> { new(null, "(not answered)") };
        choices.AddRange(PlaceOfServiceCodes.All.Select(p => new Choice(p.Code, p.Label)));

        // A code that is not in the key goes in at index 1, just after "(not answered)", so the
        // stored value is still shown and kept. For example, a code "X9" not in the key gives
        // "(not answered)", "X9 — (not in the key)", then the key's entries.
        if (code is not null && PlaceOfServiceCodes.Find(code) is null)
            choices.Insert(1, new Choice(code, code + " — (not in the key)"));

        Fill(box, choices, code);
    }

    private async void OnSaveHome(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_homeId is null) { Say("Choose a home in the list first, or press Add home."); return; }

        if (await BadHome(_homeId)) return;

        // The form is built around the id being edited, so the save replaces that home and does
        // not add a new one.
        await Write(() => _register.Save(HomeFromForm(_homeId)), "Saved.");
    }

    /// <summary>
    /// Close a home: it stays on the file, marked inactive.
    /// </summary>
    private async void OnDeactivateHome(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var home = Current(_snapshot.Homes.FirstOrDefault(h => h.HomeId == _homeId), HomeKey);
        if (home is null) return;

        // Closing keeps the record and only marks it inactive. UpdatedUtc is stamped so the change
        // is dated.
        await Write(() => _register.Save(home with { IsActive = false, UpdatedUtc = DateTimeOffset.UtcNow }),
            home.Name + " is closed. Clients still pointed at it keep its address on their claims.");
    }

    /// <summary>
    /// Remove a home for real — only when no client on the register lives there.
    /// </summary>
    private async void OnDeleteHome(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var home = Current(_snapshot.Homes.FirstOrDefault(h => h.HomeId == _homeId), HomeKey);
        if (home is null) return;

        // Counts inactive clients too. Any client still pointing at the home blocks the delete,
        // not only the active ones.
        var living = _snapshot.Clients.Count(c => c.HomeId == home.HomeId);
        if (living > 0)
        {
            await Dialogs.WarnAsync(this,
                $"{living} client(s) live at {home.Name}. Move them to another home first, or close "
                + "this one instead of deleting it — a claim already sent names this address.");
            return;
        }

        // Asked only after the living-client check, so the confirmation never offers a delete that
        // would be refused.
        if (!await Sure("Delete " + home.Name + " permanently? This cannot be undone.")) return;

        await Write(() => _register.RemoveHome(_providerId, home.HomeId), home.Name + " deleted.");
        // Forgotten after the delete, so Save home no longer targets the removed home and asks for
        // a choice instead.
        _homeId = null;
    }
}
