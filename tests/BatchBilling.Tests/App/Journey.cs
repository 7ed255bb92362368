using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BatchBilling.App;
using BatchBilling.App.Registration;
using BatchBilling.App.Session;
using BatchBilling.Data;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Model;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BatchBilling.Tests.App;

/// <summary>
/// A workbook and its saved map in a temp folder; opened, this computer registered for one provider (as
/// SetupWindow stores an enrolment, but run out) and the main window over records of its own. The program's settings and
/// database pointer it changes are put back on Dispose.
/// </summary>
internal sealed class Journey : IDisposable
{
    /// <summary>The workbook's headings, in the order of <see cref="Row"/>'s values.</summary>
    public static readonly string[] Headings =
        ["Client ID", "Last Name", "First Name", "DOB", "MA#", "Service Date", "End Date", "Procedure Code", "Units",
         "Charge", "Principal Diagnosis", "Diagnosis"];

    public static readonly BillingProvider Provider = new()
    {
        Name = "Sunrise Homes", SubmitterId = "A123456", TaxId = "411234567", AddressLine1 = "1 Main St",
        City = "St. Paul", State = "MN", Zip9 = "551010000", ContactName = "Pat", ContactPhone = "6515550100",
    };

    /// <summary>The first day of the month before last, so every day billed is in the past.</summary>
    public static readonly DateOnly First = DateOnly.FromDateTime(DateTime.Today).AddDays(1 - DateTime.Today.Day).AddMonths(-2);

    public static DateOnly Day(int n) => First.AddDays(n - 1);

    /// <summary>A service row: client A1 is Ann Smith, B2 Bob Jones, C3 Cal Brown; an end date makes it several days.</summary>
    public static object[] Row(string id, DateOnly day, DateOnly? end = null, string? ma = null) =>
    [
        id, id switch { "A1" => "Smith", "B2" => "Jones", _ => "Brown" }, id switch { "A1" => "Ann", "B2" => "Bob", _ => "Cal" },
        new DateTime(1980, 5, 1), ma ?? "0000000" + id[1], day.ToDateTime(TimeOnly.MinValue),
        (end ?? day).ToDateTime(TimeOnly.MinValue), "H2015", 1, 100m, "F84.0", "F84.0",
    ];

    /// <summary>Smith on the 6th and from the month's last day but one to the next month's 2nd; Jones on the 7th and the next month's 10th.</summary>
    public static readonly object[][] TwoMonths =
    [
        Row("A1", Day(6)), Row("A1", First.AddMonths(1).AddDays(-2), First.AddMonths(1).AddDays(1)),
        Row("B2", Day(7)), Row("B2", First.AddMonths(1).AddDays(9)),
    ];

    /// <summary>Smith on the 6th and 7th, Jones on the 6th.</summary>
    public static readonly object[][] OneMonth = [Row("A1", Day(6)), Row("A1", Day(7)), Row("B2", Day(6))];

    public string Folder { get; } = Directory.CreateTempSubdirectory("bb-journey-").FullName;
    public string WorkbookPath => Path.Combine(Folder, "services.xlsx");
    public string MapPath => Path.Combine(Folder, "map.json");
    public string Output => Path.Combine(Folder, "output");
    public DatabaseSettings Records => new() { FilePath = Path.Combine(Folder, "billing.db") };
    public MainWindow Window { get; private set; } = null!;

    /// <summary>The program's own files this changes, with what they held (null: absent).</summary>
    private KeptFiles? _global;

    public Journey(params object[][] rows)
    {
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Services");
            for (var c = 0; c < Headings.Length; c++) sheet.Cell(1, c + 1).Value = Headings[c];
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            book.SaveAs(WorkbookPath);
        }

        // The map as the designer saves it: JSON with enum names.
        var map = new ImportMapping
        {
            Name = "test layout", HasHeaderRow = true, Format = ImportFileFormat.Excel,
            Columns = Headings.Select((h, i) => new ImportColumn(i + 1, h, ImportMapping.RequiredFields.Contains(h), 0, 0,
                h is "DOB" or "Service Date" or "End Date" ? ImportDataType.Date
                : h is "Units" ? ImportDataType.Numeric : h is "Charge" ? ImportDataType.Currency : ImportDataType.Text)).ToList(),
        };
        File.WriteAllText(MapPath, JsonSerializer.Serialize(map, new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } }));
    }

    /// <summary>
    /// The main window, with the map saved in Settings (or none: the standard map, seeded anew from the one shipped),
    /// output to the temp folder and records of its own.
    /// </summary>
    public MainWindow Open(bool savedMap = true)
    {
        var database = new DatabaseSettingsStore();
        var standard = AppPaths.InMaps(StandardMap.FileName);
        _global = new KeptFiles(KeptFiles.AppSettingsFile, database.FilePath, standard);
        if (_global.Held(standard)) File.Delete(standard);

        var saved = AppSettings.Load();
        saved.MapPath = savedMap ? MapPath : null;
        saved.OutputDirectory = Output;
        saved.Save();
        database.Save(Records);

        // The registration names the provider but has run out: the tests stay behind the licence.
        var store = new RegistrationStore(Path.Combine(Folder, "registration.dat"));
        var now = DateTimeOffset.UtcNow;
        store.Save(new StoredRegistration
        {
            Registration = new BatchBilling.Licensing.Registration("client-1", "https://core.invalid", "https://core.invalid/token",
                now.AddDays(-1), now.AddYears(-1), LastCheckedUtc: now.AddDays(-2)),
            Provider = Provider, Providers = [Provider], ClientSecret = "secret",
        });

        Window = new MainWindow(store);
        Window.Show();
        return Window;
    }

    /// <summary>Imports the workbook as the Import button does, answering the multi-day window and the month question.</summary>
    public void Import(DaySplit? split = null, string? months = null)
    {
        Window.UseWorkbook(WorkbookPath);
        Click(Named<Button>("ImportButton"));
        if (split is { } how)
        {
            var days = Shown<MultiDayWindow>(Window);
            days.FindControl<RadioButton>(how == DaySplit.PerCalendarDay ? "PerDayRadio" : "AcrossRadio")!.IsChecked = true;
            Click(days.FindControl<Button>("ContinueButton")!);
        }
        if (months is not null) Press(Window, months);
    }

    /// <summary>
    /// What Generate does once the licence allows it, run from behind the gate (which stays shut here):
    /// the window's session writes the files and each goes into the history through RecordInHistory.
    /// </summary>
    public void GenerateBehindTheGate()
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        var session = (BatchSession)typeof(MainWindow).GetField("_session", Private)!.GetValue(Window)!;
        var numbers = (IControlNumberStore)typeof(MainWindow).GetField("_numbers", Private)!.GetValue(Window)!;
        session.Generate(Output, new ControlNumberAllocator(numbers));
        foreach (var file in session.Generated)
            typeof(MainWindow).GetMethod("RecordInHistory", Private)!.Invoke(Window, [file, false]);
    }

    public T Named<T>(string name) where T : Control => Window.FindControl<T>(name)!;

    public string Text(string name) => Named<TextBlock>(name).Text ?? string.Empty;

    public DataGrid Grid => Named<DataGrid>("PreviewGrid");

    /// <summary>Every row of the preview, and the rows the grid shows.</summary>
    public IReadOnlyList<PreviewRow> Rows => ((DataGridCollectionView)Grid.ItemsSource!).SourceCollection.Cast<PreviewRow>().ToList();

    public IReadOnlyList<PreviewRow> Shown() => ((DataGridCollectionView)Grid.ItemsSource!).Cast<PreviewRow>().ToList();

    /// <summary>Clicks a button or menu item the way a person can: only while it is on.</summary>
    public static void Click(Control control)
    {
        // What was typed or picked settles first, as it has by the time a person clicks.
        Dispatcher.UIThread.RunJobs();
        Assert.True(control.IsEffectivelyEnabled, $"{control.Name ?? control.ToString()} is off");
        Ui.Click(control);
    }

    /// <summary>Right-clicks a row (which selects it) and picks a context menu item.</summary>
    public void OnRow(PreviewRow row, string item)
    {
        Grid.SelectedItem = row;
        Click(Named<MenuItem>(item));
    }

    /// <summary>The window of that kind <paramref name="owner"/> has open.</summary>
    public static T Shown<T>(Window owner) where T : Window
    {
        Dispatcher.UIThread.RunJobs();
        return owner.OwnedWindows.OfType<T>().Last();
    }

    /// <summary>Answers the question <paramref name="owner"/> is asking with the button of that caption.</summary>
    public static void Press(Window owner, string caption)
    {
        Dispatcher.UIThread.RunJobs();
        Click(owner.OwnedWindows.SelectMany(w => w.GetLogicalDescendants().OfType<Button>()).Last(b => b.Content as string == caption));
    }

    /// <summary>Lets the dispatcher run, timers included, until <paramref name="done"/>.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(5); !done() && DateTime.UtcNow < end;)
            await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>The text of every filled cell of a workbook's first sheet.</summary>
    public static IReadOnlyList<string> Cells(string path)
    {
        using var book = new XLWorkbook(path);
        return book.Worksheet(1).CellsUsed().Select(c => c.GetFormattedString()).ToList();
    }

    public void Dispose()
    {
        Window?.Close();
        Dispatcher.UIThread.RunJobs();
        _global?.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
