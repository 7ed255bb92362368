/*
 * Lets the user browse and edit homes, a client's service agreements and each agreement's billing
 * lines, reading from App.Data and writing through App.Register. Reload rebuilds every grid and
 * selector from App.Data. Each add, save or deactivate handler calls it and then reloads the
 * changed item into its editor. Four small selection holders are each shared by the window and by
 * every row of one grid, so a row's StatusText reflects the current editor target without new rows
 * being built. Failures are caught and reported in the status line instead of escaping the
 * handler.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BatchBilling.Core;

namespace BatchBilling.App;

/// <summary>The client and agreement register.</summary>
public partial class RegisterWindow : Window, ILockBookmarkable
{
    /// <summary>
    /// ToString returns Label, so a selector showing these items by ToString displays the label. Id
    /// 0 stands both for a home without an id and for the "All homes" filter entry.
    /// </summary>
    private record HomeEntry(long Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// A mutable holder for the id of the home loaded in the editor. The single instance is held by
    /// the window and by every HomeRow, so setting Id changes what each existing row reports.
    /// </summary>
    private sealed class SelectedHome
    {
        public long? Id { get; set; }
    }

    private sealed class SelectedClient
    {
        public long? Id { get; set; }
    }

    private sealed class SelectedAgreement
    {
        public long? Id { get; set; }
    }

    /// <summary>
    /// Besides the line id, this carries the agreement id that the line save, deactivate and delete
    /// handlers pass to the register.
    /// </summary>
    private sealed class SelectedLine
    {
        public long? Id { get; set; }
        public long? Agreement { get; set; }
    }

    /// <summary>
    /// A read-only snapshot of one home for the grid. Everything except StatusText is fixed at
    /// construction, so the values go stale until Reload builds new rows.
    /// </summary>
    private sealed class HomeRow
    {
        private readonly SelectedHome selected;

        public HomeRow(Home home, SelectedHome selected, Func<long, int> clientCount)
        {
            this.selected = selected;
            // A home without an id becomes 0. That 0 is also what gets passed to clientCount and
            // compared with the selection.
            Id = home.Id ?? 0;
            Name = home.Name;
            Reference = home.Reference;
            Address = FormatAddress(home);
            PlaceOfService = home.PlaceOfServiceDisplay;
            // The count is taken once, through the callback Reload supplies, not on every read.
            ClientCount = clientCount(Id);
        }

        public long Id { get; }
        public string Name { get; }
        public string? Reference { get; }
        public string Address { get; }
        public string PlaceOfService { get; }
        public int ClientCount { get; }
        /// <summary>
        /// Evaluated on each read against the shared selection; with selected.Id 5, only the row
        /// whose Id is 5 shows "In the editor", and a null selection leaves every row blank.
        /// </summary>
        public string StatusText => selected.Id.HasValue && selected.Id.Value == Id ? "In the editor" : "";
    }

    /// <summary>
    /// Code is the value stored on the home and Label is what the user sees.
    /// </summary>
    private record FacilityEntry(string Code, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed class ClientRow
    {
        private readonly SelectedClient selected;

        public ClientRow(Client client, SelectedClient selected, IReadOnlyDictionary<long, string> homeNames)
        {
            this.selected = selected;
            Id = client.Id ?? 0;
            ClientId = client.ClientId;
            Name = client.Name;
            Ma = client.Ma;
            // In a custom format string '/' is the culture's date separator, and a missing date
            // shows as blank.
            Born = client.DateOfBirth?.ToString("MM/dd/yyyy") ?? "";
            // "Not set" covers both a client with no home and a HomeId missing from the map, such
            // as a home that had no id when Reload built the map.
            HomeName = client.HomeId.HasValue && homeNames.TryGetValue(client.HomeId.Value, out var home)
                ? home : "Not set";
            AgreementCount = client.ServiceAgreements.Count;
        }

        public long Id { get; }
        public string ClientId { get; }
        public string Name { get; }
        public string Ma { get; }
        public string Born { get; }
        public string HomeName { get; }
        public int AgreementCount { get; }
        public string StatusText => selected.Id.HasValue && selected.Id.Value == Id ? "In the editor" : "";
    }

    private sealed class AgreementRow
    {
        private readonly SelectedAgreement selected;

        public AgreementRow(ServiceAgreement agreement, SelectedAgreement selected)
        {
            this.selected = selected;
            Id = agreement.Id ?? 0;
            Number = agreement.Number;
            Starts = agreement.Starts?.ToString("MM/dd/yyyy") ?? "";
            Ends = agreement.Ends?.ToString("MM/dd/yyyy") ?? "";
            Units = agreement.Units;
            LineCount = agreement.Lines.Count;
            // Only the file-name part of the stored path is shown; "docs/signed/a.pdf" shows
            // "a.pdf".
            DocumentText = agreement.SignedDocumentPath is null ? "" : Path.GetFileName(agreement.SignedDocumentPath);
        }

        public long Id { get; }
        public string Number { get; }
        public string Starts { get; }
        public string Ends { get; }
        public int? Units { get; }
        public int LineCount { get; }
        public string DocumentText { get; }
        public string StatusText => selected.Id.HasValue && selected.Id.Value == Id ? "In the editor" : "";
    }

    private sealed class LineRow
    {
        private readonly SelectedLine selected;

        public LineRow(AgreementLine line, SelectedLine selected)
        {
            this.selected = selected;
            Id = line.Id ?? 0;
            Procedure = line.Procedure;
            Description = line.Description;
            Diagnosis = line.Diagnosis ?? "";
            Units = line.Units;
            Rate = line.Rate;
            // A rate of 12.5 shows "12.50". A null rate shows the placeholder text, which is also
            // what an unparsable rate box produces when the line is built.
            PerDay = line.Rate is { } rate ? rate.ToString("0.00") : "set when invoicing";
        }

        public long Id { get; }
        public string Description { get; }
        public string Procedure { get; }
        public string Diagnosis { get; }
        public int Units { get; }
        public decimal? Rate { get; }
        public string PerDay { get; }
        public string StatusText => selected.Id.HasValue && selected.Id.Value == Id ? "In the editor" : "";
    }

    /// <summary>
    /// Joins the street part and the city part with " — "; Line1 "A", Line2 "B", City "C", State
    /// "D", Zip "E" gives "A, B — C, D E".
    /// </summary>
    private static string FormatAddress(Home home)
    {
        // A blank city drops the whole second part, even when state and zip are filled. Trim
        // removes the trailing spaces left by a blank state or zip.
        var city = string.IsNullOrWhiteSpace(home.Address.City)
            ? null
            : $"{home.Address.City}, {home.Address.State} {home.Address.Zip}".Trim();
        // Line2 is used only when Line1 has text, so a Line2 on its own never appears.
        var parts = new[]
        {
            home.Address.Line1 is { Length: > 0 } line1
                ? home.Address.Line2 is { Length: > 0 } line2 ? $"{line1}, {line2}" : line1
                : null,
            city,
        };
        // Blank parts are skipped, so no separator dangles, and a wholly empty address gives "".
        return string.Join(" — ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Rows keep references to these instances, so they are readonly and only their properties
    /// change.
    /// </summary>
    private readonly SelectedHome selectedHome = new();
    private readonly SelectedClient selectedClient = new();
    private readonly SelectedAgreement selectedAgreement = new();
    private readonly SelectedLine selectedLine = new();

    public RegisterWindow()
    {
        // Must run before Reload, which reads and writes the named controls.
        InitializeComponent();
        Reload();
    }

    /// <summary>
    /// Rebuilds every list from App.Data. It also overwrites Status.Text with the totals, so
    /// handlers set their own message only after calling it.
    /// </summary>
    private void Reload()
    {
        var data = App.Data;

        HomesGrid.ItemsSource = data.Homes
            .OrderBy(home => home.Name, StringComparer.OrdinalIgnoreCase)
            .Select(home => new HomeRow(home, selectedHome, homeId => data.ClientsAtHome(homeId).Count))
            .ToList();
        // Inactive homes stay selectable but are marked with a suffix.
        ClientHome.ItemsSource = data.Homes
            .OrderBy(home => home.Name, StringComparer.OrdinalIgnoreCase)
            .Select(home => new HomeEntry(home.Id ?? 0, home.Name + (home.Active ? "" : " (inactive)")))
            .ToList();

        // Homes without an id are left out of the map. Two homes with the same id would make
        // ToDictionary throw.
        var homeNames = data.Homes.Where(home => home.Id is not null)
            .ToDictionary(home => home.Id!.Value, home => home.Name);
        ClientsGrid.ItemsSource = data.Clients
            .OrderBy(client => client.Name, StringComparer.OrdinalIgnoreCase)
            .Select(client => new ClientRow(client, selectedClient, homeNames)).ToList();
        // Id 0 heads the list as the "All homes" choice, and it is picked whenever nothing is
        // selected.
        ClientHomeFilter.ItemsSource = new[] { new HomeEntry(0, "All homes") }
            .Concat(data.Homes.OrderBy(home => home.Name, StringComparer.OrdinalIgnoreCase)
                .Select(home => new HomeEntry(home.Id ?? 0, home.Name)))
            .ToList();
        if (ClientHomeFilter.SelectedItem is null)
            ClientHomeFilter.SelectedIndex = 0;

        AgreementClient.ItemsSource = data.Clients
            .OrderBy(client => client.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Clients appear as name and client id; the null check covers the template being asked to
        // render no item.
        AgreementClient.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Client>(
            (client, _) => new TextBlock { Text = client is null ? "" : $"{client.Name} — {client.ClientId}" });

        // The facility boxes are refilled in place. The code chosen before clearing is reapplied
        // afterwards, so a value kept "as-is" by SelectFacility gets re-added.
        foreach (var box in new[] { HomeFacilityType, HomeServiceFacilityType })
        {
            var kept = (box.SelectedItem as FacilityEntry)?.Code;
            box.Items.Clear();
            box.Items.Add(new FacilityEntry(PlaceOfService.NotSet, "Not set"));
            foreach (var type in FacilityTypes.OrderedForBox)
                box.Items.Add(new FacilityEntry(type.Code, type.Label));
            if (kept is not null)
                SelectFacility(box, kept);
        }

        Status.Text = $"{data.Homes.Count} homes · {data.Clients.Count} clients · {data.Modifiers.Count} modifiers.";

        // The seed button appears only when there are no homes and the data store reports that
        // homes are still needed.
        if (data.Homes.Count == 0 && data.Needs("Homes"))
        {
            SeedButton.IsVisible = true;
            StoreText.Text = "No homes yet. Facility database.XLSX already has them — Fill from the workbook fills BOTH, because "
                + "Access has no facility list of its own to read. Run it once; after this it adds nothing it did not already have.";
        }
    }

    // ------------------------------------------------------------------ homes

    private void OnHomeSelected(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // Only a HomeRow selection loads the editor; clearing the grid selection leaves the editor
        // untouched.
        if (HomesGrid.SelectedItem is HomeRow row) LoadHome(row.Id);
    }

    private void LoadHome(long id)
    {
        // The home is fetched from the register, not copied from the row. An unknown id returns
        // early and leaves both the editor and selectedHome unchanged.
        var home = App.Register.Home(id);
        if (home is null) return;
        selectedHome.Id = home.Id;
        HomeName.Text = home.Name;
        HomeReference.Text = home.Reference;
        HomeLine1.Text = home.Address.Line1;
        HomeLine2.Text = home.Address.Line2;
        HomeCity.Text = home.Address.City;
        HomeState.Text = home.Address.State;
        HomeZip.Text = home.Address.Zip;
        SelectFacility(HomeFacilityType, home.PlaceOfService);
        SelectFacility(HomeServiceFacilityType, home.ServiceFacilityType);
        HomeQualifier.Text = home.ProviderQualifier;
        HomeIdentifier.Text = home.ProviderIdentifier;
    }

    /// <summary>The selector values are TEXT (a one-character facility number is legal); anything the file
    /// holds that the selector does not list is shown as-is rather than silently rewritten on the next save.</summary>
    private static void SelectFacility(ComboBox box, string? value)
    {
        // Codes match case-insensitively, and a null value is treated as "", so it matches only an
        // entry whose code is empty.
        foreach (var item in box.Items)
        {
            if (item is FacilityEntry entry && string.Equals(entry.Code, value ?? "", StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }
        // An unlisted non-blank value, say "x9", is appended as "x9 — as-is" and then selected by
        // the search below. A blank value with no matching entry leaves the box with no selection.
        if (!string.IsNullOrWhiteSpace(value))
            box.Items.Add(new FacilityEntry(value!, $"{value} — as-is"));
        box.SelectedItem = box.Items.Cast<object?>().LastOrDefault(item =>
            item is FacilityEntry entry
            && string.Equals(entry.Code, value ?? "", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The facility number the selector holds, or null for Not set.</summary>
    private static string? SelectedFacility(ComboBox box)
        => box.SelectedItem is FacilityEntry entry
           && !string.Equals(entry.Code, PlaceOfService.NotSet, StringComparison.OrdinalIgnoreCase)
            ? entry.Code
            : null;

    private void OnAddHome(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A null id makes the next save create a new home instead of updating one.
        selectedHome.Id = null;
        HomeName.Text = HomeReference.Text = HomeLine1.Text = HomeLine2.Text =
            HomeCity.Text = HomeState.Text = HomeZip.Text = HomeQualifier.Text = HomeIdentifier.Text = "";
        SelectFacility(HomeFacilityType, null);
        SelectFacility(HomeServiceFacilityType, null);
        HomesGrid.SelectedItem = null;
    }

    private void OnSaveHome(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // Blank qualifier and identifier are stored as null, a null name becomes "", and a
            // facility box on "Not set" yields null.
            var home = new Home
            {
                Id = selectedHome.Id,
                Name = HomeName.Text ?? "",
                Reference = HomeReference.Text,
                Address = new ClientAddress(HomeLine1.Text, HomeLine2.Text, HomeCity.Text, HomeState.Text, HomeZip.Text),
                PlaceOfService = SelectedFacility(HomeFacilityType),
                ServiceFacilityType = SelectedFacility(HomeServiceFacilityType),
                ProviderQualifier = string.IsNullOrWhiteSpace(HomeQualifier.Text) ? null : HomeQualifier.Text,
                ProviderIdentifier = string.IsNullOrWhiteSpace(HomeIdentifier.Text) ? null : HomeIdentifier.Text,
            };
            var saved = App.Register.SaveHome(home);

            // The id is set before Reload so the rebuilt rows already mark the saved home.
            // LoadHome then runs after Reload, so the editor shows the stored values.
            selectedHome.Id = saved.Id;
            Reload();
            Status.Text = $"Saved {saved.Name}.";
            LoadHome(saved.Id ?? 0);
        }
        catch (Exception error)
        {
            Status.Text = $"Could not save the home: {error.Message}";
        }
    }

    private void OnDeactivateHome(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Does nothing when no home is loaded in the editor.
        if (selectedHome.Id is not { } homeId) return;
        // The name is read before anything changes so the final message can still use it.
        var homeName = App.Data.Homes.FirstOrDefault(home => home.Id == homeId)?.Name ?? "this home";
        // Each client at the home is deactivated first, each through a new RegisterService over
        // App.Data. An InvalidOperationException for one client is ignored and the loop goes on,
        // while any other exception ends the handler.
        foreach (var client in App.Data.ClientsAtHome(homeId))
        {
            if (client.Id is null) continue;
            try
            {
                new BatchBilling.AppCore.RegisterService(App.Data).DeactivateClient(client.Id.Value);
            }
            catch (InvalidOperationException) { /* already left the home; fine */ }
        }
        try
        {
            // The home itself is closed only after its clients, and a refusal here is shown as the
            // status.
            new BatchBilling.AppCore.RegisterService(App.Data).DeactivateHome(homeId);

            Reload();
            Status.Text = $"{homeName} is closed.";
        }
        catch (InvalidOperationException error)
        {
            Status.Text = error.Message;
        }
    }

    // ------------------------------------------------------------------ agreements

    private void OnAgreementSelected(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (AgreementsGrid.SelectedItem is not AgreementRow row) return;
        // The agreement is read from the register by the row's id; if none is found, the editor
        // keeps its previous contents.
        var agreement = App.Register.Agreement(row.Id);
        if (agreement is null) return;
        selectedAgreement.Id = agreement.Id;
        AgreementNumber.Text = agreement.Number;
        // Agreement dates become midnight DateTime values for the date pickers.
        AgreementStart.SelectedDate = agreement.Starts?.ToDateTime(TimeOnly.MinValue);
        AgreementEnd.SelectedDate = agreement.Ends?.ToDateTime(TimeOnly.MinValue);
        AgreementUnits.Text = agreement.Units?.ToString();
        AgreementNote.Text = agreement.Note;
        // Resets the line editor to a blank line.
        LoadLine(selectedLine.Id ?? 0);
    }

    private void OnAgreementClientChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // Rebuilds the agreement grid from the client object held in the selector. The agreement
        // editor fields are left as they are.
        AgreementClient_OnReselect(AgreementClient.SelectedItem as Client);
    }

    private void OnAgreementTermChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e) => LoadMaSuggestion();

    /// <summary>Suggested from the client's account and the term it opens; a number already typed is left alone.</summary>
    private void LoadMaSuggestion()
    {
        // A suggestion needs a client with an id and a start date; without either, nothing
        // happens.
        if (AgreementClient.SelectedItem is not Client client || client.Id is null
            || AgreementStart.SelectedDate is not { } anchor)
        {
            return;
        }
        var suggestion = App.Register.SuggestMaNumber(client.Id.Value, DateOnly.FromDateTime(anchor.Date));
        if (suggestion is null) return;

        // The register is consulted first, but anything already typed in the number box wins, so
        // the suggestion only fills an empty box.
        if (AgreementNumber.Text is { Length: > 0 })
            return;
        AgreementNumber.Text = suggestion.Code.Value;
    }

    private void OnAddAgreement(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (AgreementClient.SelectedItem is not Client client || client.Id is null)
        {
            Status.Text = "Pick the client first.";
            return;
        }
        try
        {
            // Any InvalidOperationException goes through FriendlyMessage, and every other
            // exception shows its raw message.
            var savedAgreement = App.Register.AddAgreement(client.Id.Value, BuildAgreement());

            // The new id is recorded before Reload. LoadAgreementById then reselects the agreement
            // in the freshly built grid.
            selectedAgreement.Id = savedAgreement.Id;
            DiscardNewLineSelection();
            Reload();
            Status.Text = $"Added agreement {savedAgreement.Number}.";
            LoadAgreementById(client.Id.Value, savedAgreement.Id ?? 0);
        }
        catch (InvalidOperationException error)
        {
            Status.Text = $"Could not add the agreement: {FriendlyMessage.For(error)}";
        }
        catch (Exception error)
        {
            Status.Text = $"Could not add the agreement: {error.Message}";
        }
    }

    private void OnSaveAgreement(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Saving needs both a client with an id and an agreement loaded into the editor.
        if (AgreementClient.SelectedItem is not Client client || client.Id is null
            || selectedAgreement.Id is not { } agreementId)
        {
            Status.Text = "Select an agreement from the list first.";
            return;
        }
        try
        {
            var agreement = BuildAgreement();
            var message = App.Register.UpdateAgreement(client.Id.Value, agreementId, agreement);

            Reload();
            Status.Text = message;
            LoadAgreementById(client.Id.Value, agreementId);
        }
        catch (InvalidOperationException error)
        {
            Status.Text = $"Could not save the agreement: {FriendlyMessage.For(error)}";
        }
        catch (Exception error)
        {
            Status.Text = $"Could not save the agreement: {error.Message}";
        }
    }

    private void OnDeactivateAgreement(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (AgreementClient.SelectedItem is not Client client || client.Id is null
            || selectedAgreement.Id is not { } agreementId)
        {
            return;
        }
        try
        {
            // The register's returned message becomes the status. The agreement is then reloaded
            // so its row shows the new state.
            var message = App.Register.DeactivateAgreement(client.Id.Value, agreementId);

            Reload();
            Status.Text = message;
            LoadAgreementById(client.Id.Value, agreementId);
        }
        catch (InvalidOperationException error)
        {
            Status.Text = error.Message;
        }
    }

    /// <summary>Reloads the open client's grid and selects the named agreement.</summary>
    private void LoadAgreementById(long clientId, long agreementId)
    {
        // Takes the client from the register so the agreements reflect the change just made. A
        // missing client yields an empty grid.
        var fresh = App.Register.Client(clientId);
        AgreementClient_OnReselect(fresh);

        // Rows are matched by id, and the first match is selected.
        if (AgreementsGrid.ItemsSource is IEnumerable<AgreementRow> rows)
            foreach (var row in rows)
                if (row.Id == agreementId) { AgreementsGrid.SelectedItem = row; break; }
    }

    private void AgreementClient_OnReselect(Client? fresh)
    {
        // Newest start comes first; an agreement with no start sorts as DateOnly.MinValue, so it
        // lands at the end.
        AgreementsGrid.ItemsSource = (fresh?.ServiceAgreements ?? [])
            .OrderByDescending(agreement => agreement.Starts ?? DateOnly.MinValue)
            .Select(agreement => new AgreementRow(agreement, selectedAgreement)).ToList();
    }

    private void OnClearAgreement(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        selectedAgreement.Id = null;
        // Clearing Text also blanks the date pickers, and a null agreement id makes the next
        // change an add.
        AgreementNumber.Text = AgreementStart.Text = AgreementEnd.Text = AgreementUnits.Text =
            AgreementNote.Text = "";
        AgreementsGrid.SelectedItem = null;
        DiscardNewLineSelection();
    }

    // ------------------------------------------------------------------ lines

    private AgreementLine BuildLine(long agreementId) => new()
    {
        AgreementId = agreementId,
        Procedure = LineProcedure.Text?.Trim() ?? "",
        Description = LineDescription.Text?.Trim() ?? "",
        Modifiers = ModifierList(),
        Diagnosis = string.IsNullOrWhiteSpace(LineDiagnosis.Text) ? null : LineDiagnosis.Text.Trim(),
        Units = int.TryParse(LineUnits.Text, out var units) ? units : 1,
        Rate = decimal.TryParse(LineRate.Text, out var rate) ? rate : null,
    };

    private void LoadLine(long agreementId)
    {
        // Nothing is selected afterward, units default to 1, and every other box is emptied.
        selectedLine.Id = null;
        LineProcedure.Text = LineDescription.Text = LineMod1.Text = LineMod2.Text = LineMod3.Text =
            LineMod4.Text = LineDiagnosis.Text = "";
        LineUnits.Text = "1";
        LineRate.Text = "";
    }

    private void OnAddLine(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (selectedAgreement.Id is not { } agreementId)
        {
            Status.Text = "Select an agreement from the list first.";
            return;
        }
        try
        {
            // BuildLine trims the text fields and turns a blank diagnosis into null. It uses 1
            // unit when the units box is not a whole number ("2.5" gives 1) and leaves Rate null
            // when the rate does not parse.
            var savedLine = App.Register.AddLine(agreementId, BuildLine(agreementId));
            // The saved id is kept before Reload; the line editor is then reset for the next
            // entry.
            selectedLine.Id = savedLine.Id;
            DiscardNewLineSelection();
            Reload();
            LoadLine(selectedLine.Id ?? 0);
        }
        catch (InvalidOperationException error)
        {
            Status.Text = $"Could not add the line: {FriendlyMessage.For(error)}";
        }
    }

    private void OnSaveLine(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (selectedLine.Id is not { } lineId)
        {
            Status.Text = "Select a billing line from the list first.";
            return;
        }
        try
        {
            // If Agreement has no value, .Value throws InvalidOperationException, which the catch
            // below reports. Other exception types are not caught here.
            var message = App.Register.UpdateLine(
                selectedLine.Agreement!.Value, lineId, BuildLine(selectedLine.Agreement.Value));

            Reload();
            Status.Text = message;
            LoadLine(lineId);
        }
        catch (InvalidOperationException error)
        {
            Status.Text = $"Could not save the line: {FriendlyMessage.For(error)}";
        }
    }

    private void OnDeactivateLine(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (selectedLine.Id is not { } lineId)
        {
            return;
        }
        try
        {
            // Needs the same agreement id as saving, and the register's message is shown after
            // Reload.
            var message = App.Register.DeactivateLine(
                selectedLine.Agreement!.Value, lineId);

            Reload();
            Status.Text = message;
            LoadLine(lineId);
        }
        catch (InvalidOperationException error)
        {
            Status.Text = error.Message;
        }
    }

    private void OnDeleteLine(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (selectedLine.Id is not { } lineId)
            return;
        try
        {
            // On success no message is set, so the status keeps the totals Reload wrote.
            App.Register.DeleteLine(selectedLine.Agreement!.Value, lineId);
            Reload();
            DiscardNewLineSelection();
        }
        catch (InvalidOperationException error)
        {
            Status.Text = $"Could not delete the line: {FriendlyMessage.For(error)}";
        }
    }
}
