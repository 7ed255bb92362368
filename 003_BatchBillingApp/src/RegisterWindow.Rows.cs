/*
 * Adapts register records into list rows and handles adding homes, clients, agreements and billing
 * lines from the window's forms. Each row class wraps one record and turns its fields into display
 * strings for the list columns. Each add method checks its form and stops after a warning, then
 * saves through _register inside Write. Only when Write succeeds does it clear the form, report in
 * the status line and put focus back on the first field. They read shared window state: _snapshot,
 * _today and the selected _agreementId.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Validate;
using System;
using System.Linq;

namespace BatchBilling.App;

/// <summary>
/// The register a billing person works from — homes (where care happens), clients
/// (the people being billed for) and the agreements that pay for their care.
/// </summary>
public partial class RegisterWindow : Window, ILockBookmarkable
{
    /// <summary>
    /// A choice in a combo box. Its ToString is what the box shows.
    /// </summary>
    private sealed record Choice(string Id, string Label)
    {
        /// <summary>
        /// Combo boxes without a template show ToString, so the box shows Label while the item
        /// still carries Id.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>A home row — a Home as the list shows it.</summary>
    private sealed class HomeRow(Home home, int clientCount)
    {
        public Home Home { get; } = home;
        public string Reference => Home.Reference ?? string.Empty;
        public string Name => Home.Name;
        /// <summary>
        /// Blank parts are skipped so no doubled or trailing commas appear; a home with every part
        /// blank shows an empty cell.
        /// </summary>
        public string Address => string.Join(", ", new[]
        { Home.Line1, Home.City, Home.State, Home.Zip }.Where(p => !string.IsNullOrWhiteSpace(p)));
        /// <summary>
        /// Falls back to the raw facility code when Find has no label for it, and to empty when
        /// there is no code at all.
        /// </summary>
        public string PlaceOfService => PlaceOfServiceCodes.Find(Home.FacilityTypeCode)?.Label
            ?? Home.FacilityTypeCode ?? string.Empty;
        public int ClientCount { get; } = clientCount;
        public string StatusText => Home.IsActive ? "Open" : "Closed";
    }

    /// <summary>A client row — a RegisteredClient as the list shows it.</summary>
    private sealed class ClientRow(RegisteredClient client, string? homeName, int agreementCount)
    {
        public RegisteredClient Client { get; } = client;
        public string ClientId => Client.ClientId;
        public string Name => Client.DisplayName;
        public string Ma => Client.MedicalAssistanceNumber ?? string.Empty;
        /// <summary>
        /// Invariant culture keeps the month abbreviation the same on every machine; a missing
        /// birth date shows as empty.
        /// </summary>
        public string Born => Client.DateOfBirth?.ToString("dd MMM yyyy",
            System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        public string HomeName { get; } = homeName ?? string.Empty;
        public int AgreementCount { get; } = agreementCount;
        public string StatusText => Client.IsActive ? "Billing" : "Left";
    }

    /// <summary>An agreement row — a ServiceAgreement as the list shows it.</summary>
    private sealed class AgreementRow(ServiceAgreement agreement, int lineCount,
        DateOnly today)
    {
        private readonly DateOnly _today = today;
        public ServiceAgreement Agreement { get; } = agreement;
        public string Number => Agreement.Number ?? "(no number)";
        public string Starts => Day(Agreement.Start);
        public string Ends   => Day(Agreement.End);
        /// <summary>
        /// Authorized units win when set; otherwise it counts days inclusively, so a start on the
        /// 1st and an end on the 31st of a month gives a DayNumber difference of 30, plus 1, which
        /// is 31. Empty when either date is missing or the end is before the start.
        /// </summary>
        public string Units  => Agreement.AuthorizedUnits?.ToString(
            System.Globalization.CultureInfo.InvariantCulture)
            ?? (Agreement.Start is { } s && Agreement.End is { } e && e >= s
                ? (e.DayNumber - s.DayNumber + 1).ToString(
                    System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty);
        /// <summary>
        /// True when Units was worked out from the dates or left empty, not taken from the
        /// agreement.
        /// </summary>
        public bool UnitsAreFromTheDates => Agreement.AuthorizedUnits == null;
        public int LineCount { get; } = lineCount;
        /// <summary>
        /// Depends on HasDocument meaning a file name is present; without a document the cell shows
        /// a dash.
        /// </summary>
        public string DocumentText => Agreement.HasDocument ? Agreement.DocumentFileName! : "—";
        /// <summary>
        /// The status is worked out against the day captured when the row was built, so a row kept
        /// across midnight keeps the old day. A deactivated agreement shows "Deactivated" whatever
        /// its dates.
        /// </summary>
        public string StatusText => Agreement.IsActive
            ? AgreementStatuses.Label(Agreement.Status(_today, 30))
            : "Deactivated";
    }

    /// <summary>A billing-line row — a BillingLine on screen (the money in the
    /// current culture's currency, with two decimals).</summary>
    private sealed class LineRow(BillingLine line)
    {
        public BillingLine Line { get; } = line;
        public string Procedure   => Line.Label;        // the code, or the concept
        public string Description => Line.ProcedureDescription ?? string.Empty;
        public string Diagnosis   => Line.DiagnosisCode ?? string.Empty;
        public int Units          => Line.UnitsPerDay;
        /// <summary>
        /// Money follows the machine's current culture for its symbol and separators, unlike the
        /// invariant dates in the client rows.
        /// </summary>
        public string Rate        => Line.Rate.ToString(
            "C2", System.Globalization.CultureInfo.CurrentCulture);
        public string PerDay      => Line.ChargePerDay.ToString(
            "C2", System.Globalization.CultureInfo.CurrentCulture);
        public string StatusText  => Line.IsActive ? "Billing" : "Stopped";
    }

    /// <summary>The address cell of the homes list, with the whole address as its tooltip.</summary>
    private static readonly FuncDataTemplate<HomeRow> AddressCellTemplate = new((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Address"),
            [!ToolTip.TipProperty] = new Binding("Address"),
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });

    // ---- Homes -------------------------------------------------------------

    private void OnAddHome(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => AddHomeAsync();

    public async void AddHomeAsync()
    {
        // An empty home id marks the form as a new home.
        if (await BadHome(homeId: string.Empty)) return;
        // The name is read before the save because ClearHomeForm later empties the field the
        // messages need.
        string? name = HomeName.Text;
        // A fresh id is made for each add; if the write fails the form is kept so the entry can be
        // corrected.
        if (!await Write(() => _register.Save(HomeFromForm(RegisterId.New())), $"Added {name}."))
            return;
        ClearHomeForm();
        Say($"Added {name}. Type the next home.");
        HomeName.Focus();
    }

    // ---- Clients -----------------------------------------------------------

    private void OnAddClient(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => AddClientAsync();

    public async void AddClientAsync()
    {
        string id = Trim(ClientId);
        if (await BadClient(id)) return;
        // The duplicate check uses the in-memory snapshot and ordinal comparison, so IDs differing
        // only in letter case count as different clients.
        if (_snapshot.Clients.Any(c => string.Equals(c.ClientId, id, StringComparison.Ordinal)))
        {
            await Dialogs.WarnAsync(this,
                $"Client ID {id} is already recorded. Choose them in the list to change their details.",
                "Batch Billing");
            return;
        }
        // Built as "Last, First" before the form is cleared, for both the write message and the
        // status line.
        string name = $"{Trim(ClientLast)}, {Trim(ClientFirst)}";
        if (!await Write(() => _register.Save(ClientFromForm(id)), $"Added {name}."))
            return;
        ClearClientForm(true);
        Say($"Added {name}. Type the next client.");
        ClientId.Focus();
    }

    // ---- Agreements --------------------------------------------------------

    private void OnAddAgreement(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => AddAgreementAsync();

    public async void AddAgreementAsync()
    {
        // The client must be chosen before anything else is checked, so the user sees that warning
        // before any form errors.
        string? clientId = Selected(AgreementClient);
        if (clientId == null)
        {
            await Dialogs.WarnAsync(this,
                "Choose a client first — an agreement belongs to one.", "Batch Billing");
            return;
        }
        if (await BadAgreement()) return;
        // The save is given _today along with the new agreement.
        if (!await Write(() => _register.Save(AgreementFromForm(RegisterId.New(), clientId), _today),
            "Agreement added."))
            return;
        ClearAgreementForm();
        Say("Agreement added. Type the next one.");
        AgreementNumber.Focus();
    }

    // ---- Billing lines -----------------------------------------------------

    private void OnAddLine(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => AddLineAsync();

    /// <summary>Adds a billing line to the service agreement chosen in the list above;
    /// without one the line has nothing to save against.</summary>
    public async void AddLineAsync()
    {
        // Copied to a local so the save lambda uses the agreement selected at this moment, even if
        // the selection changes during the awaits below.
        string? agreementId = _agreementId;
        if (agreementId == null)
        {
            await Dialogs.WarnAsync(this,
                "Choose a service agreement in the list above first — a billing line belongs to one.",
                "Batch Billing");
            return;
        }
        (int Units, decimal Rate)? parsed = await ReadLineForm();
        // A null result means the units or rate did not read, and nothing is saved.
        if (parsed == null) return;
        // Read before ClearLineForm empties it, for the messages.
        string procedure = Trim(LineProcedure);
        // The parsed units and rate go to LineFromForm as one pair, tied to the agreement captured
        // above.
        if (!await Write(() => _register.Save(LineFromForm(RegisterId.New(),
                agreementId, parsed.Value), _today),
            $"Added {procedure}."))
            return;
        ClearLineForm();
        Say($"Added {procedure}. Type the next billing line.");
        LineProcedure.Focus();
    }
}
