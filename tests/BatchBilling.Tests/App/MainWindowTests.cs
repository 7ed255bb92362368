/*
 * Runs the main window and BatchSession from start to finish in headless Avalonia. The tests
 * import a workbook or the client register into preview rows, strike and edit lines, generate one
 * claim file per month with control numbers, and record the files in batch history. Most tests
 * build a Journey over temporary files and drive controls by name through clicks and property
 * sets. They then read back the grids, summary texts, written workbooks and database stores. One
 * test calls BatchSession directly with no window and seeds the control number first, so the
 * interchange numbers it generates can be predicted.
 */
using System.Globalization;
using Xunit;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BatchBilling.App;
using BatchBilling.App.Registration;
using BatchBilling.App.Session;
using BatchBilling.Data;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Preview;
using BatchBilling.Mapper.Report;
using BatchBilling.Mapper.Validate;
using BatchBilling.Tests.Data;
using ClosedXML.Excel;

namespace BatchBilling.Tests.App;

public class MainWindowTests
{
    [AvaloniaFact]
    public void Opens_with_its_tabs_and_Generate_off_without_a_registration()
    {
        // A fresh temp folder means the registration file does not exist yet, and that state is
        // what the disabled Generate button and its tooltip are checked against.
        var dir = Directory.CreateTempSubdirectory("bb-main-").FullName;
        var window = new MainWindow(new RegistrationStore(Path.Combine(dir, "registration.dat")));
        window.Show();

        var tabs = window.FindControl<TabControl>("Tabs")!;
        Assert.Equal(3, tabs.ItemCount);
        var generate = window.FindControl<Button>("GenerateButton")!;
        Assert.False(generate.IsEnabled);
        Assert.Contains("registration", ToolTip.GetTip(generate) as string);
        window.Close();
    }

    /// <summary>
    /// Earlier is the month holding Journey.First and Later is the month after it; the two-month
    /// tests compare file months and summary labels against these.
    /// </summary>
    private static readonly BillingMonth Earlier = BillingMonth.Of(Journey.First), Later = BillingMonth.Of(Journey.First.AddMonths(1));

    [AvaloniaFact]
    public void A_workbook_of_two_months_is_split_per_day_batched_per_month_and_its_bad_row_listed()
    {
        // The two-month rows plus one extra row for C3, ten days into the second month, with the
        // given MA#. The test expects this row to be the only problem, reported as workbook row 6
        // on the MA# field.
        using var journey = new Journey([.. Journey.TwoMonths, Journey.Row("C3", Journey.First.AddMonths(1).AddDays(10), ma: "1234567")]);
        journey.Open();
        // Both import questions are answered up front: rows covering several days become one row
        // per calendar day, and the lines are batched per month.
        journey.Import(DaySplit.PerCalendarDay, months: "Yes");

        // The row of four days became four rows of one, two in each month, each billing the row's charge.
        var spanned = journey.Rows.Where(r => r.Line.ClientId == "A1" && r.ServiceDate != Journey.Day(6)).ToList();
        // Offsets -2 to 1 from the first of the next month give the last two days of the first
        // month and the first two of the second, in that order, which matches the comment's two
        // days in each month.
        Assert.Equal(Enumerable.Range(-2, 4).Select(d => Journey.First.AddMonths(1).AddDays(d)), spanned.Select(r => r.ServiceDate));
        Assert.All(spanned, r => Assert.Equal(100m, r.Amount));
        Assert.Equal(8, journey.Rows.Count);
        // Once the lines are batched per month, the generate summary lists both month labels on
        // one line.
        Assert.Contains($"Months          {Earlier.Label}, {Later.Label}", journey.Text("GenerateSummary"));

        // Assert.Single also proves that the split rows themselves raised no problem.
        var problem = Assert.Single(journey.Named<DataGrid>("ProblemsGrid").ItemsSource!.Cast<ProblemRow>());
        Assert.Equal(("Row 6", "MA#", "Must fix"), (problem.Row, problem.Field, problem.Severity));
        Assert.StartsWith("1 problem(s) below must be fixed in the workbook", journey.Text("ImportSummary"));
        Assert.Contains("1 row(s) covering several days were split", journey.Text("ImportSummary"));
    }

    [Fact]
    public void Generate_writes_a_claim_file_for_each_month_with_its_copy_the_days_not_billed_and_the_changes()
    {
        using var journey = new Journey(Journey.TwoMonths);
        using var db = new CipherFile();
        var session = new BatchSession();
        // The two delegates stand in for the day-split and month-split choices the window would
        // ask for, fixed here to per-day and per-month.
        session.Import(journey.WorkbookPath, journey.MapPath, Journey.Provider, (_, _) => DaySplit.PerCalendarDay, (_, _) => new MonthSplit(ByMonth: true));
        var lines = session.Preview();
        // Striking B2's line in the earlier month with a Hospital reason gives the first file one
        // day not billed and puts that reason in the Not billed workbook.
        session.SetIncluded(lines.Single(l => l.ClientId == "B2" && l.Month == Earlier).Key, false, StrikeReason.Hospital);
        var corrected = lines.First(l => l.ClientId == "A1" && l.Month == Later);
        // Changing the charge to 150 on A1's later-month line must be applied, which makes it the
        // one edited line counted for the second file.
        Assert.True(session.Edit(corrected.Key, [new("Charge", "150")]).Applied);
        var identity = session.Identity!.Value;
        // Seeding 41 makes the next number 42, so the two monthly files take 42 and 43 in month
        // order, and the store is left aligned at 43.
        new ControlNumberAllocator(new DbControlNumberStore(db.Connections)).Seed(identity, 41);

        var files = session.Generate(journey.Output, new ControlNumberAllocator(new DbControlNumberStore(db.Connections)));

        Assert.Equal([Earlier, Later], files.Select(f => f.Month));
        Assert.Equal([42, 43], files.Select(f => f.Numbers.Interchange));
        Assert.Equal(ControlNumbers.Aligned(43), new DbControlNumberStore(db.Connections).Read(identity));
        // Each month's 837 bills its own days: Jones's struck day is not in the first, the correction is in the second.
        string[][] Lines(GeneratedFile f) => File.ReadAllText(f.Path).Split('~').Select(s => s.Split('*')).Where(s => s[0] == "SV1").ToArray();
        // The first file has three 100 lines because B2's struck day is missing; the second has
        // the corrected 150 in the middle.
        Assert.Equal([100m, 100m, 100m], Lines(files[0]).Select(s => decimal.Parse(s[2], CultureInfo.InvariantCulture)));
        Assert.Equal([100m, 150m, 100m], Lines(files[1]).Select(s => decimal.Parse(s[2], CultureInfo.InvariantCulture)));
        Assert.All(files, f =>
        {
            // Each claim file sits in the claim-files folder under the output, with a .csv copy of
            // the same name beside it.
            Assert.Equal(Path.Combine(journey.Output, OutputLayout.ClaimFilesFolder), Path.GetDirectoryName(f.Path));
            Assert.Equal(Path.ChangeExtension(f.Path, ".csv"), f.CopyPath);
            Assert.True(File.Exists(f.CopyPath));
        });

        var workbooks = Path.Combine(journey.Output, OutputLayout.WorkbooksFolder);
        Assert.Equal((1, 0), (files[0].NotBilledCount, files[1].NotBilledCount));
        var notBilled = Journey.Cells(Path.Combine(workbooks, "Not billed.xlsx"));
        Assert.Contains("Jones", notBilled);
        Assert.Contains("Hospital", notBilled);
        // The changes workbook ties the edit to the second file by name and shows both the old and
        // the new charge.
        Assert.Equal((0, 1), (files[0].EditedLines, files[1].EditedLines));
        var changes = Journey.Cells(Path.Combine(workbooks, ChangesWorkbook.FileName));
        Assert.Contains(Path.GetFileName(files[1].Path), changes);
        Assert.Contains("100.00", changes);
        Assert.Contains("150.00", changes);
    }

    [AvaloniaFact]
    public void A_generated_file_is_recorded_in_the_history_and_marking_it_never_sent_gives_its_number_back()
    {
        using var journey = new Journey(Journey.OneMonth);
        journey.Open();
        journey.Import();
        // Jones's day unticked in the Bill cell, then given its reason from the menu.
        var jones = journey.Rows.Single(r => r.Line.ClientId == "B2");
        // The Bill cell is unticked through Included, and the row is then selected so that the
        // reason menu applies to it; the menu item is found by its StrikeReason tag.
        jones.Included = false;
        journey.Grid.SelectedItem = jones;
        Journey.Click(journey.Named<MenuItem>("ReasonItem").Items.OfType<MenuItem>().Single(i => i.Tag is StrikeReason.Leave));

        Journey.Click(journey.Named<Button>("NumbersButton"));
        var numbering = Journey.Shown<ControlNumberWindow>(journey.Window);
        // Entering 41 and confirming it seeds the store, so the generated file is expected to take
        // 42.
        numbering.FindControl<TextBox>("NumberBox")!.Text = "41";
        var confirm = numbering.FindControl<CheckBox>("ConfirmBox")!;
        confirm.IsChecked = true;
        Journey.Click(confirm);
        Journey.Click(numbering.FindControl<Button>("SaveButton")!);
        // Generate stays disabled in this window, so the file is produced through Journey's helper
        // instead of the button.
        Assert.False(journey.Named<Button>("GenerateButton").IsEnabled);
        journey.GenerateBehindTheGate();

        var connections = new Connections(journey.Records);
        var record = Assert.Single(new DbBatchHistoryStore(connections).All);
        // Number 42 follows the seeded 41; the two lines total 200 because three 100 lines were
        // imported and B2's was struck.
        Assert.Equal((42, 2, 200m, BatchStatus.Produced), (record.ControlNumber, record.Lines, record.Total, record.Status));
        Assert.True(File.Exists(record.Path));
        var notBilled = Journey.Cells(Path.Combine(journey.Output, OutputLayout.WorkbooksFolder, "Not billed.xlsx"));
        Assert.Contains("Leave", notBilled);

        Journey.Click(journey.Named<Button>("HistoryButton"));
        var history = Journey.Shown<BatchHistoryWindow>(journey.Window);
        history.FindControl<DataGrid>("Grid")!.SelectedIndex = 0;
        // Marking the selected record never sent asks for confirmation. OK answers it, and RunJobs
        // lets the queued UI work finish before the stores are read.
        Journey.Click(history.FindControl<Button>("NeverSentButton")!);
        Journey.Press(history, "OK");
        history.Close();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal(BatchStatus.NeverSent, new DbBatchHistoryStore(connections).All.Single().Status);
        // The number is given back: the store reads 41 again, so the window announces 42 as the
        // next file.
        Assert.Equal(ControlNumbers.Aligned(41), new DbControlNumberStore(connections).Read(new(Journey.Provider.SubmitterId, Payer.MinnesotaDhs.Id)));
        Assert.StartsWith("The next file will be number 42", journey.Text("NumbersText"));
    }

    [AvaloniaFact]
    public void The_starter_template_has_the_standard_maps_headings_and_a_row_filled_in_it_imports()
    {
        using var journey = new Journey();
        journey.Open(savedMap: false);
        var path = Path.Combine(journey.Folder, StarterWorkbook.FileName(DateOnly.FromDateTime(DateTime.Today)));
        // Done at once, unless it had a failure to tell.
        Assert.True(journey.Window.SaveStarterWorkbookAsync(path).IsCompletedSuccessfully);

        // The template's heading row must list the shipped standard map's column headings in
        // column order.
        var standard = BatchSession.LoadMapping(StandardMap.Shipped()!);
        using (var book = new XLWorkbook(path))
        {
            var sheet = book.Worksheet(StarterWorkbook.DataSheet);
            Assert.Equal(standard.Columns.Select(c => c.HeadingText), sheet.Row(1).CellsUsed().Select(c => c.GetString()));
            var row = Journey.Row("A1", Journey.Day(6));
            for (var i = 0; i < row.Length; i++)
                sheet.Cell(2, standard.Columns.Single(c => c.FieldName == Journey.Headings[i]).ColumnNumber).Value = XLCellValue.FromObject(row[i]);
            book.Save();
        }
        journey.Window.UseWorkbook(path);
        Journey.Click(journey.Named<Button>("ImportButton"));

        var line = Assert.Single(journey.Rows);
        Assert.Equal(("A1", Journey.Day(6), 100m), (line.Line.ClientId, line.ServiceDate, line.Amount));
        // The one filled row imports as a single 100 line for A1, which shows that the template's
        // headings map back through the standard map.
        Assert.StartsWith("1 line(s) for 1 client(s)", journey.Text("ImportSummary"));
    }

    [AvaloniaFact]
    public void Last_month_from_the_register_bills_each_day_its_agreement_covers_and_lists_a_client_it_does_not_cover()
    {
        using var journey = new Journey();
        journey.Open(savedMap: false);
        var connections = new Connections(journey.Records);
        var register = new ClientRegisterService(new DbClientRegister(connections), new DbClientAgreementStore(connections));
        var (id, today) = (Journey.Provider.SubmitterId, DateOnly.FromDateTime(DateTime.Today));
        // The billing month is the month before today, so the agreements are dated around it.
        var month = BillingMonth.Of(today.AddMonths(-1));
        register.Save(new Home { ProviderId = id, HomeId = "H1", Name = "Maple House", Line1 = "2 Elm St", City = "St. Paul", State = "MN", Zip = "55101" });
        foreach (var (client, last, first) in new[] { ("A1", "Smith", "Ann"), ("B2", "Jones", "Bob") })
            register.Save(new RegisteredClient { ProviderId = id, ClientId = client, HomeId = "H1", LastName = last, FirstName = first,
                DateOfBirth = new(1980, 5, 1), MedicalAssistanceNumber = "0000000" + client[1] });
        // AG1 runs from a month before the billing month to a month after it, so it covers every
        // day of the month.
        register.Save(new ServiceAgreement { ProviderId = id, AgreementId = "AG1", ClientId = "A1", Number = "PA1",
            Start = month.FirstDay.AddMonths(-1), End = month.LastDay.AddMonths(1) }, today);
        // Jones's agreement ended the day before the month began.
        register.Save(new ServiceAgreement { ProviderId = id, AgreementId = "AG2", ClientId = "B2", Number = "PA2",
            Start = month.FirstDay.AddMonths(-3), End = month.FirstDay.AddDays(-1) }, today);
        // Each agreement gets one H2015 billing line at 100, so any covered day bills 100.
        foreach (var agreement in new[] { "AG1", "AG2" })
            register.Save(new BillingLine { ProviderId = id, LineId = "L" + agreement, AgreementId = agreement, ProcedureCode = "H2015",
                DiagnosisCode = "F84.0", Rate = 100m }, today);

        var source = journey.Named<RadioButton>("SourceRegister");
        source.IsChecked = true;
        // Choosing the register as the source, and then a month from MonthBox, makes Import read
        // the register for that month instead of a workbook.
        Journey.Click(source);
        var months = journey.Named<ComboBox>("MonthBox");
        months.SelectedItem = months.Items.OfType<MonthChoice>().Single(c => c.Month == month);
        Journey.Click(journey.Named<Button>("ImportButton"));

        // One row for each day of the month: for a 30-day month, Range(0, 30) gives the 1st to the
        // 30th. Order() makes the check independent of row order.
        Assert.Equal(Enumerable.Range(0, month.LastDay.Day).Select(month.FirstDay.AddDays), journey.Rows.Select(r => r.ServiceDate).Order());
        Assert.All(journey.Rows, r => Assert.Equal(("A1", 100m), (r.Line.ClientId, r.Amount)));
        Assert.StartsWith($"{month.LastDay.Day} line(s) for 1 client(s)", journey.Text("ImportSummary"));
        // B2's agreement ended before the month, so B2 bills nothing and appears as the single
        // problem, labelled by name and client id.
        var problem = Assert.Single(journey.Named<DataGrid>("ProblemsGrid").ItemsSource!.Cast<ProblemRow>());
        Assert.Equal(("Jones, Bob", "#B2", "Nothing billed"), (problem.Row, problem.Field, problem.Severity));
        Assert.Contains("has no service agreement covering " + month.Label, problem.Message);
    }
}
