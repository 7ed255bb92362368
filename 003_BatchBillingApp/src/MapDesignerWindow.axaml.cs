using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using BatchBilling.Mapper.Ingest;

namespace BatchBilling.App;

/// <summary>
///     Match your columns to Master Billing System's fields — once, not on every import.
///     It opens one of your own spreadsheets, reads that spreadsheet rather than the standard,
///     and produces an import map. Everything else in the loader is unchanged.
/// </summary>
public partial class MapDesignerWindow : Window
{
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly ImportMapping _template;
    private readonly ObservableCollection<FieldRow> _rows = [];
    private string? _workbookPath;

    public MapDesignerWindow(ImportMapping template, string? startingFolder = null)
    {
        InitializeComponent();

        _template = template;
        FieldsGrid.ItemsSource = _rows;
        StartingFolder = startingFolder;
    }

    /// <summary>The folder the workbook picker opens in — where the user's own files already are.</summary>
    private string? StartingFolder { get; }

    /// <summary>Where a map belongs: your own shared folder once it has been set up, else beside your files.</summary>
    private string? MapFolder => Session.StandardMap.Folder() ?? StartingFolder;

    /// <summary>The file that was written, or null if the window was cancelled.</summary>
    public string? SavedPath { get; private set; }

    /// <summary>
    /// Async void because it is an event handler; every failure after the picker is caught below,
    /// since an exception that escapes would not come back to any caller.
    /// </summary>
    private async void OnChooseWorkbook(object? sender, RoutedEventArgs e)
    {
        var path = await FileDialogs.OpenAsync(this, "Choose your billing workbook", [FileDialogs.Workbooks, FileDialogs.AllFiles], StartingFolder);

        if (path is not null)
            ReadWorkbook(path);
    }

    /// <summary>Reads the chosen workbook's header row and matches the fields to its columns.</summary>
    internal void ReadWorkbook(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var columns = MapDesign.Columns(stream);

            if (columns.Count == 0)
            {
                Failed("That spreadsheet has no columns in it.");

                return;
            }

            // Every row shares this one list, and ColumnOption.None comes first so a field can be
            // left unmatched. A field whose column number matches no option falls back to None
            // rather than to null.
            var options = new List<ColumnOption> { ColumnOption.None };
            options.AddRange(columns.Select(c => new ColumnOption(c.Number, c.Describe())));

            // Rows are replaced only once the workbook has been read and has columns, so a failed
            // pick leaves the earlier matches in place.
            _rows.Clear();

            foreach (var field in MapDesign.Fields(_template, columns))
                _rows.Add(new FieldRow
                {
                    FieldName = field.FieldName,
                    Heading = field.Heading,
                    Required = field.Required,
                    DataType = field.DataType,
                    MinLength = field.MinLength,
                    MaxLength = field.MaxLength,
                    Available = options,
                    Chosen = options.FirstOrDefault(o => o.Number == field.ColumnNumber) ?? ColumnOption.None
                });

            // The path is kept only after the rows are built, so Save always checks against the
            // same file the rows came from.
            _workbookPath = path;
            WorkbookText.Text = $"{Path.GetFileName(path)} — {columns.Count} column(s).";

            var matched = _rows.Count(r => r.Chosen.Number is not null);

            ResultText.Foreground = Brushes.DimGray;
            ResultText.Text = matched > 0
                ? $"{matched} field(s) matched by heading. Check them, and fill in the rest."
                : "Now say which column holds each field.";

            SaveButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            Failed("That spreadsheet could not be read. " + ex.Message);
        }
    }

    /// <summary>
    /// Save is enabled only after a workbook loads, so _workbookPath is normally set here; the null
    /// check still stops Save before that.
    /// </summary>
    private async void OnSave(object? sender, RoutedEventArgs e) => await SaveAsync();

    /// <summary>Checks the matches and writes the map to <paramref name="path"/>, or where the save picker says when null.</summary>
    internal async Task SaveAsync(string? path = null)
    {
        if (_workbookPath is null)
            return;

        var fields = _rows.Select(r => r.ToChoice()).ToList();

        // A field with no column at all is not a layout. Say what is missing rather than save
        // something that will fail next month with no warning.
        var missing = MapDesign.Unanswered(fields);

        if (missing.Count > 0)
        {
            Failed("These have to be matched before this can be saved: " + string.Join(", ", missing) + ".");

            return;
        }

        // Two fields reading the same column is not always wrong — an account number can be billed
        // from a work phone or a personal one — but it is usually a misclick, and a warning now is
        // cheaper than a month of importing accounts with the wrong numbers on them.
        var doubled = MapDesign.Duplicates(fields);

        // Only Yes carries on; No, or closing the dialog, keeps the rows as they are so the clerk
        // can fix the doubled columns.
        if (doubled.Count > 0 && await Dialogs.ShowAsync(this, "More than one field is reading the same column:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, doubled) + Environment.NewLine + Environment.NewLine + "That is usually a mis-click. Carry on anyway?", "Batch Billing", DialogButtons.YesNo, DialogIcon.Warning) != DialogResult.Yes)
            return;

        // For "March billing.xlsx" the map is named "March billing layout".
        var name = Path.GetFileNameWithoutExtension(_workbookPath) + " layout";
        var mapping = MapDesign.Build(name, hasHeaderRow: true, fields);

        try
        {
            // Check the map fits the workbook before it is kept — a map that does not match its own
            // file should be a refusal now, not a failure the next time a billing run uses it.
            using (var stream = File.OpenRead(_workbookPath))
            {
                var problems = MapDesign.Verify(stream, mapping);

                if (problems.Count > 0)
                {
                    // Shows at most three problems; with 5 problems it shows the first three and
                    // adds "(+2 more)".
                    Failed("This map does not fit that spreadsheet: " + string.Join("  ", problems.Take(3))
                                                                     + (problems.Count > 3 ? $"  (+{problems.Count - 3} more)" : string.Empty));

                    return;
                }
            }

            path ??= await FileDialogs.SaveAsync(this, "Save the import map", "import-map.json", [FileDialogs.ImportMaps], MapFolder);

            if (path is null)
                return;

            // Only a refused write gets the folder advice; any other failure falls through to the
            // outer catch and its general message.
            try
            {
                // Format writes enums as names, not numbers, and indents the map, so a person can
                // read the saved file.
                File.WriteAllText(path, JsonSerializer.Serialize(mapping, Format));
            }
            catch (UnauthorizedAccessException)
            {
                // Windows will not let this account write into the folder beside the user's files —
                // program folders are read-only on purpose. Say so, and say where it will go.
                Failed(CannotWriteThere(path));

                return;
            }

            SavedPath = path;
            // Close(true) hands true back to the caller; SavedPath is set first, so it is ready
            // when the caller looks at the result.
            Close(true);
        }
        catch (Exception ex)
        {
            Failed("That map could not be saved. " + ex.Message);
        }
    }

    /// <summary>What Save says when the chosen folder will not accept a write — which is most of them.</summary>
    private string CannotWriteThere(string path)
    {
        var folder = Path.GetDirectoryName(path);
        // When MapFolder is null, the message asks for a writable folder instead of naming the
        // shared one.
        var shared = MapFolder;

        return "Windows will not let this account save into "
               + (string.IsNullOrWhiteSpace(folder) ? "that folder" : folder)
               + ". Program folders are read-only on purpose."
               + (shared is null
                   ? " Choose a folder you can write to — your documents folder will do."
                   : Environment.NewLine + Environment.NewLine + "Press \"Check and save\" again and it will offer " + shared + ", where Batch Billing keeps its maps and everyone who uses this computer can write. Nothing has been lost — your columns are still matched.");
    }

    private void Failed(string message)
    {
        ResultText.Foreground = Brushes.Firebrick;
        ResultText.Text = message;
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
