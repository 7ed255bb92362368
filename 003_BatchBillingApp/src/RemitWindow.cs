/*
 * Gathers remittance-advice files into a queue from a file dialog, a folder picker or drag and
 * drop, and sniffs each file as it arrives so an unrecognised one is marked at once. Convert hands
 * a snapshot of the queue to RemittanceJob.Run on a background thread. It keeps the workbook path
 * from the outcome, refreshes and rebinds the rows, and shows a coloured banner with the findings.
 * Working disables the controls while a run is in flight, and UpdateConvertButton reads
 * Busy.IsVisible, so the two must agree. Errors in the async handlers are logged and shown as a
 * warning through Failed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BatchBilling.App.Support;
using BatchBilling.App.Session;
using BatchBilling.Data;
using BatchBilling.Remit.Findings;

namespace BatchBilling.App;

/// <summary>
/// One job: remittance advices in, a spreadsheet of what was paid out.
/// </summary>
public partial class RemitWindow : Window
{
    /// <summary>
    /// Rows bound to the Queue grid. Add keeps at most one row per path, compared without regard to
    /// case.
    /// </summary>
    private readonly ObservableCollection<QueueRow> _queue = new();
    private readonly string _version;
    /// <summary>
    /// May be empty. OnConvert then asks for a folder and keeps it for later runs, and the file
    /// dialogs also start here.
    /// </summary>
    private string _outputFolder;
    /// <summary>
    /// Stays null until a run returns. After that it holds whatever outcome.Workbook gave, which
    /// can itself be null.
    /// </summary>
    private string? _workbook;

    public RemitWindow(string outputFolder, string version)
    {
        InitializeComponent();
        _outputFolder = outputFolder;
        _version = version;
        Queue.ItemsSource = _queue;

        // Bubble routing lets drops anywhere in the window reach OnDrop, but not drops a child
        // control has already handled.
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Bubble, handledEventsToo: false);
    }

    private async void OnAddFiles(object? sender, RoutedEventArgs e)
    {
        try
        {
            var files = await FileDialogs.OpenManyAsync(
                this, "Choose the remittance advices to convert", [FileDialogs.Remittances, FileDialogs.AllFiles], _outputFolder);
            Add(files);
        }
        catch (Exception ex) { await Failed("add those files", ex); }
    }

    private async void OnAddFolder(object? sender, RoutedEventArgs e)
    {
        try
        {
            var folder = await FileDialogs.FolderAsync(this, "Choose a folder of remittance advices", _outputFolder);
            if (folder is null) return;
            // Only the folder's top level is read, sorted by path, with no filter. Files that are
            // not remittances are still queued and marked by Add.
            Add(Directory.EnumerateFiles(folder).Order().ToList());
        }
        catch (Exception ex) { await Failed("add that folder", ex); }
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var items = e.Data.GetFiles();
        if (items is null) return;

        // A folder dropped here contributes what is in it. We never write anything into it.
        var paths = new List<string>();
        foreach (var item in items)
        {
            // Items with no local path give null and are skipped.
            var path = item.TryGetLocalPath();
            if (path is null) continue;
            // A dropped folder adds only its top-level files, sorted; subfolders are not entered.
            if (Directory.Exists(path)) paths.AddRange(Directory.EnumerateFiles(path).Order());
            else paths.Add(path);
        }
        Add(paths);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
        => e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;

    /// <summary>
    /// Sniff each new file, so one that is not a remittance advice is marked before anyone presses Convert.
    /// </summary>
    internal void Add(IReadOnlyList<string> paths)
    {
        foreach (var path in paths)
        {
            // The check runs against the queue as it grows, so a path repeated within the same
            // batch is also added only once. For example, "A.pdf" and "a.pdf" count as one file.
            if (_queue.Any(r => string.Equals(r.Item.Path, path, StringComparison.OrdinalIgnoreCase))) continue;

            var item = new RemittanceItem(path) { Kind = RemittanceJob.Sniff(path) };
            // An empty Kind means the sniff found nothing. The row is still queued and goes to the
            // job with its Problem set.
            if (item.Kind.Length == 0) item.Problem = "Not a remittance advice.";

            _queue.Add(new QueueRow(item));
        }
        // Called once, after the whole batch.
        UpdateConvertButton();
    }

    private void OnRemove(object? sender, RoutedEventArgs e)
    {
        // With nothing selected this does nothing, but the button state is still refreshed.
        if (Queue.SelectedItem is QueueRow selected) _queue.Remove(selected);
        UpdateConvertButton();
    }

    private void OnClear(object? sender, RoutedEventArgs e) { _queue.Clear(); UpdateConvertButton(); }

    private async void OnConvert(object? sender, RoutedEventArgs e)
    {
        if (_queue.Count == 0)
        {
            await Dialogs.InfoAsync(this, "Add the remittance advices you want to convert first.", "Batch Billing");
            return;
        }

        if (string.IsNullOrWhiteSpace(_outputFolder))
        {
            var folder = await FileDialogs.FolderAsync(this, "Choose where the spreadsheet should go", null);
            if (folder is null) return;
            _outputFolder = folder;
        }

        Working(true);
        try
        {
            // Items, folder and version are copied into locals before Task.Run, so the worker
            // never reads the ObservableCollection or the window's fields.
            var sources = _queue.Select(r => r.Item).ToList();
            var destination = _outputFolder;
            var version = _version;

            SupportLog.Write($"Remittance convert started: {sources.Count} file(s)");

            var outcome = await Task.Run(() => RemittanceJob.Run(sources, destination, version, DateTimeOffset.Now));
            _workbook = outcome.Workbook;

            // Rebind, so the grid shows each row's new state.
            foreach (var row in _queue) row.Refresh();
            // QueueRow raises no change notifications, so the source is cleared and set again to
            // make the grid re-read every row.
            Queue.ItemsSource = null;
            Queue.ItemsSource = _queue;

            Report(outcome);
            // The reasons are added after a dash, joined with "; ". For example, reasons "x" and
            // "y" give " — x; y".
            SupportLog.Write($"Remittance convert finished: {RunStatuses.Label(outcome.Status)}" +
                (outcome.Reasons.Count == 0 ? "" : " — " + string.Join("; ", outcome.Reasons)));
        }
        catch (Exception ex) { await Failed("convert those files", ex); }
        finally { Working(false); }
    }

    private void Report(RemittanceOutcome outcome)
    {
        Banner.IsVisible = true;

        // Any status other than Pass or Review takes the FAILED title and colours.
        var (title, foreground, background) = outcome.Status switch
        {
            RunStatus.Pass => ("PASS", "#1B5E20", "#E8F5E9"),
            RunStatus.Review => ("REVIEW REQUIRED", "#7A4F01", "#FFF4E0"),
            _ => ("FAILED", "#8E1111", "#FDECEA"),
        };

        BannerTitle.Text = title;
        BannerTitle.Foreground = new SolidColorBrush(Color.Parse(foreground));
        Banner.Background = new SolidColorBrush(Color.Parse(background));

        BannerText.Text = outcome.Status switch
        {
            RunStatus.Pass => "Every check passed. The spreadsheet is in the Remittances folder, and the Summary sheet says what was read.",
            RunStatus.Review => "The spreadsheet was written, and something in it needs your eye before you rely on it. The same list is on its Validation sheet.",
            _ => "Nothing was written. Check that these are the files the payer sent, and that they are not open in another program.",
        };

        // Findings are sorted by Severity in descending order, so the largest values are listed
        // first.
        var problems = outcome.Findings
            .OrderByDescending(f => f.Severity)
            .Select(f => new ProblemRow(f))
            .ToList();

        Problems.ItemsSource = problems;
        Problems.IsVisible = problems.Count > 0;
        // The file must also exist on disk. A path that was reported but not written leaves the
        // button off.
        OpenWorkbookButton.IsEnabled = _workbook is not null && File.Exists(_workbook);
    }

    private async void OnOpenWorkbook(object? sender, RoutedEventArgs e)
    {
        if (_workbook is null) return;
        try { Shell.Open(_workbook); }
        catch (Exception ex) { await Failed("open that spreadsheet", ex); }
    }

    private async void OnOpenFolder(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the Remittances subfolder if it exists, and falls back to the output folder
            // itself.
            var folder = Path.Combine(_outputFolder, "Remittances");
            if (!Directory.Exists(folder)) folder = _outputFolder;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                await Dialogs.InfoAsync(this, "There is no output folder yet. Convert something, or choose one on the Generate tab.", "Batch Billing");
                return;
            }
            Shell.Open(folder);
        }
        catch (Exception ex) { await Failed("open that folder", ex); }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// OpenWorkbookButton is not touched here; Report sets it after each run.
    /// </summary>
    private void Working(bool busy)
    {
        Busy.IsVisible = busy;
        ConvertButton.IsEnabled = !busy;
        AddFilesButton.IsEnabled = !busy;
        AddFolderButton.IsEnabled = !busy;
        RemoveButton.IsEnabled = !busy;
        ClearButton.IsEnabled = !busy;
    }

    /// <summary>With nothing queued, Convert stays off.</summary>
    private void UpdateConvertButton()
    {
        // UpdateConvertButton runs after every change to the queue so Convert tracks whether
        // anything is queued.
        ConvertButton.IsEnabled = _queue.Count > 0 && !Busy.IsVisible;
    }

    /// <summary>
    /// The log entry keeps the exception, while the dialog shows only the action that failed.
    /// </summary>
    private async Task Failed(string what, Exception x)
    {
        SupportLog.Failure($"remittance: could not {what}", x);
        await Dialogs.WarnAsync(this, $"Batch Billing could not {what}. The log has the detail — Help ▸ Logs.", "Batch Billing");
    }

    private sealed class QueueRow
    {
        /// <summary>
        /// Refresh runs at construction, so a new row already shows its sniff result and any
        /// problem.
        /// </summary>
        public QueueRow(RemittanceItem item) { Item = item; Refresh(); }

        public RemittanceItem Item { get; }
        public string Name => Item.Name;
        public string Kind { get; private set; } = string.Empty;
        public string Status { get; private set; } = string.Empty;
        public string Note { get; private set; } = string.Empty;

        public void Refresh()
        {
            // An empty Kind, meaning the sniff failed, is shown as "Not recognised".
            Kind = Item.Kind.Length == 0 ? "Not recognised" : Item.Kind;

            // Any state not listed, including one that has not been run yet, shows as "Waiting".
            Status = Item.State switch
            {
                RemittanceState.Parsed => "Converted",
                RemittanceState.Flagged => "Needs review",
                RemittanceState.Failed => "Not converted",
                _ => "Waiting",
            };

            Note = Item.Problem ?? string.Empty;
        }
    }

    /// <summary>One finding, put into words.</summary>
    private sealed class ProblemRow
    {
        public ProblemRow(Finding finding)
        {
            Severity = Finding.Label(finding.Severity);
            Code = finding.Code;
            Message = finding.Message;
            // Only the non-empty parts are kept, joined by spaces. For example, Transaction "T1",
            // Location "" and Tag "X" give "T1 X".
            Where = string.Join(' ', new[] { finding.Transaction, finding.Location, finding.Tag }.Where(p => p.Length > 0));
        }

        public string Severity { get; }
        public string Code { get; }
        public string Where { get; }
        public string Message { get; }
    }
}
