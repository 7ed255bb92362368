/*
 * Drives each screen of the Tools menu on the headless platform as a person would, through Ui's
 * Click, Menu and Until and the local helpers at the end. Each test then checks the result in the
 * store behind the screen, not only on screen. The stores are CipherFile databases or files in
 * fresh temp subdirectories. Tests that write the user's settings file wrap it in KeptFiles so it
 * is put back afterwards. Async work a screen starts is awaited through Finish, which runs UI jobs
 * until the task ends or a dialog opens.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BatchBilling.App;
using BatchBilling.App.Registration;
using BatchBilling.App.Session;
using BatchBilling.Data;
using BatchBilling.Data.Security;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Rates;
using BatchBilling.Tests.Data;
using BatchBilling.Tests.Remit;
using ClosedXML.Excel;
using Xunit;

using static BatchBilling.Tests.App.Ui;

namespace BatchBilling.Tests.App;

/// <summary>The Tools menu's screens, each doing its job on temp SQLCipher stores.</summary>
public class ToolsTests
{
    /// <summary>
    /// Used both as the stored provider's SubmitterId and as the provider id every store below is
    /// read and written by.
    /// </summary>
    private const string Provider = "PROV1";
    /// <summary>
    /// Fixed so that the agreement dated 1 March to 31 December 2025 is the one in force on this
    /// day.
    /// </summary>
    private static readonly DateOnly Today = new(2025, 3, 15);

    [AvaloniaFact]
    public void The_Tools_menu_opens_each_screen_and_says_so_when_no_provider_is_registered()
    {
        // Puts the user's settings file back as it was, or removes it, when the test ends,
        // whatever the screens write to it.
        using var kept = new KeptFiles(KeptFiles.AppSettingsFile);
        // An empty registration store in a fresh folder, so the first click finds no provider.
        var store = new RegistrationStore(Path.Combine(Temp(), "registration.dat"));
        var main = new MainWindow(store);
        main.Show();

        // With no provider, the item opens a message dialog instead of a screen; Answer closes it
        // with OK and Said reads its text.
        Click(Menu(main, "_Clients and agreements..."));
        Assert.Contains("no billing details yet", Said(Answer(main, "OK")));
        Assert.Empty(main.OwnedWindows);

        // As SetupWindow keeps an enrolment: the registration (run out: the test stays behind the licence) and the
        // provider it bills for.
        store.Save(new StoredRegistration
        {
            Registration = new BatchBilling.Licensing.Registration("client", "https://core.invalid", "https://core.invalid/token",
                DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(-1)),
            Provider = new BillingProvider
            {
                Name = "Sunrise Homes", SubmitterId = Provider, TaxId = "411234567", AddressLine1 = "1 Main St",
                City = "St. Paul", State = "MN", Zip9 = "551010000", ContactName = "Pat", ContactPhone = "6515550100",
            },
            ClientSecret = "secret",
        });
        // Each item with the window type it must open and the LockScreen kind that Screens.KindOf
        // must report for that window.
        foreach (var (item, type, screen) in new[]
                 {
                     ("_Clients and agreements...", typeof(RegisterWindow), LockScreen.Register),
                     ("_Rate builder...", typeof(RateWindow), LockScreen.RateBuilder),
                     ("_Remittance advices...", typeof(RemitWindow), LockScreen.Remittances),
                     ("_Settings...", typeof(SettingsWindow), LockScreen.Settings),
                 })
        {
            Click(Menu(main, item));
            var window = Assert.Single(main.OwnedWindows);
            Assert.IsType(type, window);
            Assert.Equal(screen, BatchBilling.App.Screens.KindOf(window));
            // Closing and then running the UI jobs lets the close finish, so the next pass's
            // Assert.Single sees only the new window.
            window.Close();
            Dispatcher.UIThread.RunJobs();
        }
        main.Close();
    }

    [AvaloniaFact]
    public void Register_keeps_a_home_client_agreement_with_its_PDF_and_line_then_offers_the_workbooks_new_clients()
    {
        // A keyed SQLCipher file with its schema; disposing it clears the connection pools and
        // deletes the folder.
        using var db = new CipherFile();
        var agreements = new DbClientAgreementStore(db.Connections);
        // The service is given both the register and the agreement store, which is how the
        // agreement in force reaches the agreement store, as asserted below.
        var register = new ClientRegisterService(new DbClientRegister(db.Connections), agreements);
        // Two workbook rows: C1, which the test enters by hand, and W2 at a facility written
        // "maple house", which the seed later matches to the home kept as "Maple House".
        ImportRow[] rows =
        [
            Row(2, ("Client ID", "C1"), ("Last Name", "Smith"), ("First Name", "Ann"), ("Prior Authorization Number", "PA1"),
                ("Procedure Code", "H2015"), ("Units", "4"), ("Charge", "200")),
            Row(3, ("Client ID", "W2"), ("Last Name", "Jones"), ("First Name", "Bob"), ("Facility Location Name", "maple house"),
                ("Procedure Code", "T2016"), ("Units", "1"), ("Charge", "60.50")),
        ];
        var window = new RegisterWindow(register, Provider, rows, "march.xlsx", Today);
        window.Show();

        // The state is typed as "mn"; the home is asserted below to be kept as "MN".
        Type(window, ("HomeName", "Maple House"), ("HomeLine1", "1 Elm St"), ("HomeCity", "St. Paul"), ("HomeState", "mn"), ("HomeZip", "55101"));
        Click(ButtonSaying(window, "Add home"));
        var tabs = window.FindControl<TabControl>("Tabs")!;
        tabs.SelectedIndex = 1;
        Type(window, ("ClientId", "C1"), ("ClientLast", "Smith"), ("ClientFirst", "Ann"), ("ClientMa", "01234567"));
        // Index 1 picks the home just added; the client's HomeId asserted below confirms it.
        window.FindControl<ComboBox>("ClientHome")!.SelectedIndex = 1;
        Click(ButtonSaying(window, "Add client"));
        tabs.SelectedIndex = 2;
        Type(window, ("AgreementNumber", "PA1"));
        // 1 March to 31 December 2025 takes in Today (15 March), so this agreement is the one in
        // force.
        window.FindControl<CalendarDatePicker>("AgreementStart")!.SelectedDate = new DateTime(2025, 3, 1);
        window.FindControl<CalendarDatePicker>("AgreementEnd")!.SelectedDate = new DateTime(2025, 12, 31);
        Click(ButtonSaying(window, "Add agreement"));

        // Pick asserts the grid has exactly one agreement and selects it.
        Pick(window.FindControl<DataGrid>("AgreementsGrid")!);
        var pdf = Path.Combine(db.Folder, "signed.pdf");
        File.WriteAllBytes(pdf, "%PDF-1.4\n%%EOF\n"u8.ToArray());
        // Attaches the PDF to the one agreement kept; Finish fails with the text of any dialog
        // opened instead of finishing.
        Finish(window, window.AttachAsync(register.Snapshot(Provider).Agreements.Single(), pdf));
        // A line of H2015 at 4 units a day and a rate of 50 for the picked agreement.
        Type(window, ("LineProcedure", "H2015"), ("LineDiagnosis", "F84.0"), ("LineUnits", "4"), ("LineRate", "50"));
        Click(ButtonSaying(window, "Add billing line"));

        var snapshot = register.Snapshot(Provider);
        var home = Assert.Single(snapshot.Homes);
        Assert.Equal(("Maple House", "MN"), (home.Name, home.State));
        var client = Assert.Single(snapshot.Clients);
        Assert.Equal(("C1", home.HomeId, "01234567"), (client.ClientId, client.HomeId, client.MedicalAssistanceNumber));
        var agreement = Assert.Single(snapshot.Agreements);
        Assert.Equal(("C1", "PA1", new DateOnly(2025, 3, 1), "signed.pdf"), (agreement.ClientId, agreement.Number, agreement.Start, agreement.DocumentFileName));
        Assert.Equal("%PDF-1.4\n%%EOF\n"u8.ToArray(), register.Document(Provider, agreement.AgreementId)!.Content);
        var line = Assert.Single(snapshot.Lines);
        Assert.Equal((agreement.AgreementId, "H2015", 4, 50m), (line.AgreementId, line.ProcedureCode, line.UnitsPerDay, line.Rate));
        // The agreement in force today is written through to the agreement store, at the line's units a day.
        Assert.Equal(("PA1", 4), (agreements.For(Provider)["C1"].AgreementNumber, agreements.For(Provider)["C1"].UnitsPerDay));

        // What the workbook holds that the register does not: Bob, at the home already kept, with his agreement and line.
        Click(window.FindControl<Button>("SeedButton")!);
        // The prompt counts only what the register lacks: W2, its agreement and its line, since C1
        // and its agreement are already kept.
        Assert.Contains("Create 1 client, 1 service agreement and 1 billing line from march.xlsx?", Said(Answer(window, "Yes")));
        snapshot = register.Snapshot(Provider);
        Assert.Equal(["C1", "W2"], snapshot.Clients.Select(c => c.ClientId).Order());
        Assert.Equal(home.HomeId, snapshot.Clients.Single(c => c.ClientId == "W2").HomeId);
        // 60.50 keeps two decimals in the text because a decimal keeps the scale it was parsed
        // with, while 50 prints as "50".
        Assert.Equal(["H2015 50", "T2016 60.50"], snapshot.Lines.Select(l => $"{l.ProcedureCode} {l.Rate}").Order());

        // Reopened after an idle lock, from its bookmark: the same tab, with the same agreement's lines.
        var at = window.Bookmark();
        // The bookmark was taken before closing; the reopened window gets it as its last argument.
        window.Close();
        var reopened = new RegisterWindow(register, Provider, rows, "march.xlsx", Today, at);
        reopened.Show();
        // Running the jobs after Show lets the window restore the bookmarked tab and selection
        // before they are read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, reopened.FindControl<TabControl>("Tabs")!.SelectedIndex);
        Assert.Equal(at, reopened.Bookmark());
        // Two lines are kept, H2015 and W2's T2016, but only the bookmarked agreement's one is
        // listed.
        Assert.Single(reopened.FindControl<DataGrid>("LinesGrid")!.ItemsSource!.Cast<object>());
        // A save made since does not take it back there.
        reopened.FindControl<TabControl>("Tabs")!.SelectedIndex = 0;
        // Oak House is a second home, so a save is made while the window is on tab 0.
        Type(reopened, ("HomeName", "Oak House"), ("HomeLine1", "2 Oak St"), ("HomeCity", "St. Paul"), ("HomeState", "MN"), ("HomeZip", "55102"));
        Click(ButtonSaying(reopened, "Add home"));
        Assert.Equal(2, register.Snapshot(Provider).Homes.Count);
        // After the save the window stays on tab 0 instead of going back to the bookmarked tab 2.
        Assert.Equal(0, reopened.FindControl<TabControl>("Tabs")!.SelectedIndex);
        reopened.Close();
    }

    [AvaloniaFact]
    public void Rate_builder_saves_a_new_model_with_its_staffing_and_shows_its_breakdown()
    {
        using var db = new CipherFile();
        var register = new ClientRegisterService(new DbClientRegister(db.Connections), new DbClientAgreementStore(db.Connections));
        // One client, so Pick finds exactly one row in ClientsGrid.
        register.Save(new RegisteredClient { ProviderId = Provider, ClientId = "C1", LastName = "Smith", FirstName = "Ann" });
        var store = new DbRateModelStore(db.Connections);
        var window = new RateWindow(register, store, Provider);
        window.Show();

        Pick(window.FindControl<DataGrid>("ClientsGrid")!);
        Click(window.FindControl<Button>("NewModelButton")!);
        // The first county in the list, whatever its name; the saved model is checked against the
        // same value.
        var county = RegionalVariance.Counties[0].Name;
        window.FindControl<ComboBox>("CountyBox")!.SelectedItem = county;
        // The rate shown before any staffing, kept to show that applying staffing changes it.
        var unstaffed = window.FindControl<TextBlock>("RateText")!.Text;
        // Fill's defaults: every day, 07:00 to 14:00, one awake.
        var sheet = window.FindControl<StaffingGrid>("StaffingSheet")!;
        // Apply on the staffing sheet fills in the defaults described above.
        Click(sheet.FindControl<Button>("ApplyButton")!);
        var shown = window.FindControl<TextBlock>("RateText")!.Text;
        Assert.NotEmpty(window.FindControl<DataGrid>("BreakdownGrid")!.ItemsSource!.Cast<object>());
        window.Close();

        // Read from the store after the window has closed: exactly one model for the provider.
        var model = Assert.Single(store.All(Provider));
        // The filled staffing gives 1 at the first point checked and 0 at the second.
        Assert.Equal(("C1", county, 1m, 0m), (model.ClientId, model.Inputs.CountyName, model.Staffing.SharedAwakeAt(7, 0), model.Staffing.SharedAwakeAt(6, 6)));
        // The screen's figure must equal the saved model's final unit rate, rebuilt and formatted
        // as currency to two decimals.
        Assert.Equal(model.Build().FinalUnitRate?.ToString("C2"), shown);
        Assert.NotEqual(unstaffed, shown);
    }

    [AvaloniaFact]
    public void Remittances_convert_an_835_into_the_workbook_beside_a_file_that_is_not_one()
    {
        // A fresh folder, used both for the inputs and as the folder the converted workbook goes
        // under.
        var folder = Temp();
        var eob = Path.Combine(folder, "march.835");
        // A known 835 from the remittance tests, beside a text file that is not a remittance.
        File.WriteAllText(eob, RemittanceConversionTests.Eob);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a remittance");
        var window = new RemitWindow(folder, "1.4.0");
        window.Show();

        // Both files are added; the banner must still say PASS with the text file among them.
        window.Add([eob, Path.Combine(folder, "notes.txt")]);
        Click(window.FindControl<Button>("ConvertButton")!);
        // The conversion finishes later than the click, so the test waits, up to 10 seconds, for
        // the banner to show.
        Until(() => window.FindControl<Border>("Banner")!.IsVisible);

        Assert.Equal("PASS", window.FindControl<TextBlock>("BannerTitle")!.Text);
        Assert.True(window.FindControl<Button>("OpenWorkbookButton")!.IsEnabled);
        // The workbook is named after the 835 file and is written in RemittanceJob.FolderName
        // under the folder.
        using var book = new XLWorkbook(Path.Combine(folder, RemittanceJob.FolderName, "march.xlsx"));
        Assert.Contains(book.Worksheets, s => s.Name == "Service Lines");
        window.Close();
    }

    [AvaloniaFact]
    public void Settings_refuse_a_server_without_a_name_and_keep_a_file_that_the_records_then_open()
    {
        // The save below writes the user's settings (output folder and warning days), so that file
        // is put back afterwards.
        using var kept = new KeptFiles(KeptFiles.AppSettingsFile);
        var folder = Temp();
        // The database settings go to their own file in the temp folder.
        var settingsStore = new DatabaseSettingsStore(Path.Combine(folder, "database.json"));
        var owner = new Window();
        owner.Show();
        var window = new SettingsWindow(settingsStore);
        // The dialog's task completes with the value the window closes with; a successful save is
        // expected to give true.
        var closed = window.ShowDialog<bool>(owner);

        window.FindControl<RadioButton>("SqlServerRadio")!.IsChecked = true;
        // Database and user are given but no server name, so the save must be refused.
        Type(window, ("DatabaseBox", "billing"), ("UserBox", "clerk"));
        Click(window.FindControl<Button>("SaveButton")!);
        Assert.Equal("The server name is needed.", window.FindControl<TextBlock>("ProblemText")!.Text);
        // A refused save leaves no settings file behind.
        Assert.False(File.Exists(settingsStore.FilePath));

        // A database file under a "data" folder that the test does not create.
        var file = Path.Combine(folder, "data", "billing.db");
        window.FindControl<RadioButton>("SqliteRadio")!.IsChecked = true;
        Type(window, ("FileBox", file), ("OutputFolderBox", folder));
        window.FindControl<NumericUpDown>("WarningDaysBox")!.Value = 45;
        Click(window.FindControl<Button>("SaveButton")!);
        // The second save closes the dialog with true.
        Assert.True(closed.IsCompletedSuccessfully && closed.Result);
        // The output folder and the 45 warning days are read back from the user's settings, not
        // from database.json.
        Assert.Equal((folder, 45), (AppSettings.Load().OutputDirectory, AppSettings.Load().AgreementWarningDays));

        using var key = DataEncryptionKey.Create();
        // Opens the stores from the saved settings; a null Problem means they opened.
        var records = RecordStores.Open(settingsStore, () => key);
        Assert.Null(records.Problem);
        Assert.Equal(file, records.Settings.SqliteFile);
        records.Register!.Save(new Home { ProviderId = Provider, HomeId = "H1", Name = "Maple House" });
        // A second open from the same settings, with the same key, reads the saved home back.
        Assert.Equal("Maple House", RecordStores.Open(settingsStore, () => key).Register!.Snapshot(Provider).Homes.Single().Name);
        // The file holds no readable "Maple House" and opens only with its key.
        CipherFile.AssertSealed(file, key, "Maple House");
        owner.Close();
    }

    [AvaloniaFact]
    public void Map_designer_matches_a_workbooks_headings_refuses_an_unmatched_required_field_and_saves_the_map()
    {
        var folder = Temp();
        string[] fields = ["Client ID", "Last Name", "First Name", "Service Date", "Procedure Code"];
        // Five fields in template order, numbered 1 to 5, each required if
        // ImportMapping.RequiredFields lists it, with Service Date read as a date.
        var template = new ImportMapping
        {
            Name = "standard", HasHeaderRow = true, Format = ImportFileFormat.Excel,
            Columns = fields.Select((f, i) => new ImportColumn(i + 1, f, ImportMapping.RequiredFields.Contains(f), 0, 0,
                f == "Service Date" ? ImportDataType.Date : ImportDataType.Text)).ToList(),
        };
        // The office's own layout: other order, other spelling, and "Surname" for the last name.
        var workbook = Path.Combine(folder, "March billing.xlsx");
        // Headings in another order, "client id" in lower case and "Surname" for the last name.
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Services");
            object[][] cells = [["Service Date", "client id", "First Name", "Surname", "Procedure Code"], [new DateTime(2025, 3, 3), "A1", "Ann", "Smith", "H2015"]];
            // XLCellValue.FromObject keeps the DateTime as a date cell and the strings as text.
            for (var r = 0; r < 2; r++)
                for (var c = 0; c < 5; c++)
                    sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(cells[r][c]);
            book.SaveAs(workbook);
        }
        var window = new MapDesignerWindow(template, folder);
        window.Show();
        // Reading the workbook matches its headings to the fields; "Surname" matches none, so Last
        // Name is left unmatched.
        window.ReadWorkbook(workbook);
        var map = Path.Combine(folder, "import-map.json");

        Finish(window, window.SaveAsync(map));
        // The refused save names the required field still unmatched and writes no map.
        Assert.Equal("These have to be matched before this can be saved: Last Name.", window.FindControl<TextBlock>("ResultText")!.Text);
        Assert.False(File.Exists(map));

        var rows = window.FindControl<DataGrid>("FieldsGrid")!.ItemsSource!.Cast<FieldRow>().ToList();
        var lastName = rows.Single(r => r.FieldName == "Last Name");
        // Column 4 is the workbook's "Surname" column.
        lastName.Chosen = lastName.Available.Single(o => o.Number == 4);
        Finish(window, window.SaveAsync(map));

        Assert.Equal(map, window.SavedPath);
        var saved = BatchSession.LoadMapping(map);
        // The map is named after the workbook file: "March billing" becomes "March billing
        // layout".
        Assert.Equal(("March billing layout", true), (saved.Name, saved.HasHeaderRow));
        // The saved columns follow the workbook's order, each with the template's field name.
        Assert.Equal([(1, "Service Date"), (2, "Client ID"), (3, "First Name"), (4, "Last Name"), (5, "Procedure Code")],
            saved.Columns.Select(c => (c.ColumnNumber, c.FieldName)));
        using var stream = File.OpenRead(workbook);
        // Reading the workbook with the saved map gives its one data row, with Surname read as
        // Last Name.
        var read = Assert.Single(new WorkbookReader().Read(stream, saved));
        Assert.Equal(("A1", "Smith"), (read["Client ID"], read["Last Name"]));
    }

    // --- helpers -------------------------------------------------------------------------------

    private static string Temp() => Directory.CreateTempSubdirectory("bb-tools-").FullName;

    /// <summary>
    /// Duplicate field names make ToDictionary throw.
    /// </summary>
    private static ImportRow Row(int number, params (string Field, string Value)[] values) =>
        new() { RowNumber = number, Values = values.ToDictionary(v => v.Field, v => v.Value) };

    /// <summary>
    /// Sets each named text box's Text directly, in the order given.
    /// </summary>
    private static void Type(Window window, params (string Box, string Text)[] entries)
    {
        foreach (var (box, text) in entries) window.FindControl<TextBox>(box)!.Text = text;
    }

    /// <summary>
    /// Fails unless the grid lists exactly one item, then selects it.
    /// </summary>
    private static void Pick(DataGrid grid) => grid.SelectedItem = Assert.Single(grid.ItemsSource!.Cast<object>());

    /// <summary>
    /// Single fails if no button, or more than one, shows exactly that text.
    /// </summary>
    private static Button ButtonSaying(Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().Distinct().Single(b => b.Content as string == content);

    /// <summary>The dialog open over <paramref name="owner"/>, answered with the button saying <paramref name="answer"/>.</summary>
    private static Window Answer(Window owner, string answer)
    {
        // Runs the jobs first so that a dialog opened by the click before it is shown and owned.
        Dispatcher.UIThread.RunJobs();
        var dialog = Assert.Single(owner.OwnedWindows);
        Click(ButtonSaying(dialog, answer));
        return dialog;
    }

    /// <summary>
    /// Joins every text block's text with spaces, so Contains can match a phrase that spans several
    /// blocks.
    /// </summary>
    private static string Said(Window window) =>
        string.Join(" ", window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>Waits for <paramref name="task"/>, failing with what a dialog says if one opens instead.</summary>
    private static void Finish(Window window, Task task)
    {
        // Also stops when a dialog opens, since such a dialog waits for an answer this helper
        // never gives.
        Until(() => task.IsCompleted || window.OwnedWindows.Count > 0);
        Assert.True(task.IsCompletedSuccessfully, window.OwnedWindows.Count > 0 ? Said(window.OwnedWindows[0]) : task.Exception?.ToString());
    }

    /// <summary>
    /// A 10-second limit in place of Ui's 30.
    /// </summary>
    private static void Until(Func<bool> done) => Ui.Until(done, seconds: 10);
}
