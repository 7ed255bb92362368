using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using BatchBilling.App.Session;
using BatchBilling.App.Support;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Report;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.App;

/// <summary>The Import and Generate tabs: choosing what to bill from, importing it, and the totals.</summary>
public partial class MainWindow : Window
{
    /// <summary>The workbook chosen to bill from; null until one is chosen.</summary>
    private string? _workbookPath;

    private BillingSource Source => SourceRegister.IsChecked == true ? BillingSource.Register : BillingSource.Workbook;

    private const string NoMap =
        "There is no import map to read the workbook with: none has been saved in Settings, and the standard map " +
        "that comes with Batch Billing is missing. Save a map in Settings, or reinstall Batch Billing.";

    // --- Choosing what to bill from ------------------------------------------

    private void OnSourceChanged(object? sender, RoutedEventArgs e) => ShowSource();

    /// <summary>Shows the row of the chosen source, offering the months when billing from the register.</summary>
    private void ShowSource()
    {
        var register = Source == BillingSource.Register;
        WorkbookRow.IsVisible = !register;
        RegisterRow.IsVisible = register;
        if (register && MonthBox.ItemCount == 0)
        {
            // This month and the twelve before it, newest first. Last month is the one usually
            // billed, so it is chosen to start with.
            var thisMonth = DateOnly.FromDateTime(DateTime.Today);
            MonthBox.ItemsSource = Enumerable.Range(0, 13)
                .Select(back => new MonthChoice(BillingMonth.Of(thisMonth.AddMonths(-back))))
                .ToList();
            MonthBox.SelectedIndex = 1;
        }
        ApplyJourneyGate();
    }

    private void OnMonthChanged(object? sender, SelectionChangedEventArgs e)
    {
        RegisterSummary.Text = MonthBox.SelectedItem is MonthChoice choice
            ? $"Every active client with an agreement covering {choice.Month.Label} is billed for each day it covers."
            : string.Empty;
        ApplyJourneyGate();
    }

    /// <summary>Opens the steps of the journey that the chosen source allows.</summary>
    private void ApplyJourneyGate()
    {
        var gate = JourneyGate.For(Source, _workbookPath is not null);
        ImportButton.IsEnabled = gate.Build;
        PreviewTab.IsEnabled = gate.Preview;
        GenerateTab.IsEnabled = gate.Generate;
    }

    private async void OnBrowseWorkbook(object? sender, RoutedEventArgs e) => await ChooseWorkbookAsync();

    private async void OnMenuOpenWorkbook(object? sender, RoutedEventArgs e)
    {
        SourceWorkbook.IsChecked = true;
        ShowSource();
        Tabs.SelectedIndex = 0;
        await ChooseWorkbookAsync();
    }

    /// <summary>True when a workbook was chosen.</summary>
    private async Task<bool> ChooseWorkbookAsync()
    {
        var path = await FileDialogs.OpenAsync(this, "Choose this month's workbook",
            [FileDialogs.Workbooks, FileDialogs.AllFiles], Path.GetDirectoryName(_workbookPath));
        if (path is null) return false;

        UseWorkbook(path);
        return true;
    }

    /// <summary>Bills from the workbook at <paramref name="path"/>, as choosing it in the picker does.</summary>
    internal void UseWorkbook(string path)
    {
        _workbookPath = path;
        WorkbookBox.Text = path;
        ApplyJourneyGate();
    }

    /// <summary>The map saved in Settings, else the standard map; null when there is neither.</summary>
    private static string? MapPath() =>
        AppSettings.Load().MapPath is { } saved && !string.IsNullOrWhiteSpace(saved) ? saved : StandardMap.Ensure();

    private async void OnCreateStarterWorkbook(object? sender, RoutedEventArgs e)
    {
        if (MapPath() is null)
        {
            await Dialogs.WarnAsync(this, NoMap);
            return;
        }

        var path = await FileDialogs.SaveAsync(this, "Save a starter template",
            StarterWorkbook.FileName(DateOnly.FromDateTime(DateTime.Today)), [FileDialogs.Workbooks]);
        if (path is not null) await SaveStarterWorkbookAsync(path);
    }

    /// <summary>Writes the starter template of the map in use to <paramref name="path"/>, as saving it in the picker does.</summary>
    internal async Task SaveStarterWorkbookAsync(string path)
    {
        try
        {
            var mapping = BatchSession.LoadMapping(MapPath() ?? throw new FileNotFoundException(NoMap));
            using (var stream = File.Create(path))
                StarterWorkbook.Build(stream, mapping, CurrentProvider()?.Name);
            StatusText.Text = "Starter template saved to " + path + ".";
        }
        catch (Exception error)
        {
            SupportLog.Failure("saving a starter template", error);
            await Dialogs.WarnAsync(this, "The starter template could not be saved: " + error.Message);
        }
    }

    // --- Import and check ----------------------------------------------------

    private async void OnImport(object? sender, RoutedEventArgs e)
    {
        ImportButton.IsEnabled = false;
        try
        {
            var imported = Source == BillingSource.Register
                ? await ImportRegisterAsync()
                : await ImportWorkbookAsync();
            if (imported) LoadPreview();
        }
        catch (Exception error)
        {
            SupportLog.Failure("importing", error);
            ImportSummary.Foreground = Brushes.Firebrick;
            ImportSummary.Text = "The import could not be finished: " + error.Message;
        }
        finally
        {
            ApplyJourneyGate();
        }
    }

    /// <summary>
    /// Reads the workbook. The session asks its questions while it imports and cannot wait for a
    /// window, so a trial import on a spare session collects them first, and the answers are then
    /// handed to the real import.
    /// </summary>
    private async Task<bool> ImportWorkbookAsync()
    {
        if (_workbookPath is null && !await ChooseWorkbookAsync()) return false;
        var workbook = _workbookPath!;
        if (MapPath() is not { } mapPath)
        {
            await Dialogs.WarnAsync(this, NoMap);
            return false;
        }
        if (await ChooseProviderAsync(ProviderPurpose.Billing) is not { } provider) return false;

        IReadOnlyList<MultiDayRow> spans = [];
        IReadOnlyList<DaySplitRefusal> refusals = [];
        IReadOnlyList<BillingMonthSpan> months = [];
        IReadOnlyList<int> undated = [];
        MonthSplit? CountMonths(IReadOnlyList<BillingMonthSpan> m, IReadOnlyList<int> u)
        {
            months = m;
            undated = u;
            return null;
        }

        var trial = new BatchSession();
        trial.Import(workbook, mapPath, provider, (s, r) => { spans = s; refusals = r; return null; }, CountMonths);

        DaySplit? split = null;
        if (spans.Count > 0)
        {
            var window = new MultiDayWindow(spans, refusals);
            if (!await window.ShowTracked<bool>(this) || window.Choice is not { } how)
            {
                StatusText.Text = "Import stopped. Nothing was read.";
                return false;
            }
            split = how;
            // Splitting can carry a row's days into the next month, so the months are counted again.
            months = [];
            trial.Import(workbook, mapPath, provider, (_, _) => split, CountMonths);
        }

        var byMonth = months.Count > 1 ? await AskAboutMonthsAsync(months, undated) : null;
        if (months.Count > 1 && byMonth is null)
        {
            StatusText.Text = "Import stopped. Nothing was read.";
            return false;
        }

        _session.Import(workbook, mapPath, provider, (_, _) => split, (_, _) => byMonth);
        ShowImport([]);
        return true;
    }

    /// <summary>Bills the chosen month from the register.</summary>
    private async Task<bool> ImportRegisterAsync()
    {
        if (_records.Register is not { } register)
        {
            await Dialogs.WarnAsync(this, $"The clients and agreements at {_records.Settings.Describe()} cannot be reached, " +
                "so nothing can be billed from them. Check the connection in Settings." +
                (_records.Problem is { } problem ? Environment.NewLine + Environment.NewLine + problem : string.Empty));
            return false;
        }
        if (MonthBox.SelectedItem is not MonthChoice choice)
        {
            await Dialogs.InfoAsync(this, "Choose the month to bill first.");
            return false;
        }
        // The register's rows are laid out as the standard map reads them, so they are checked
        // against it rather than against a workbook's own map.
        if ((StandardMap.Ensure() ?? MapPath()) is not { } mapPath)
        {
            await Dialogs.WarnAsync(this, NoMap);
            return false;
        }
        if (await ChooseProviderAsync(ProviderPurpose.Month) is not { } provider) return false;

        var batch = RegisterProjection.Rows(register.Snapshot(provider.SubmitterId), choice.Month);
        _session.Import(batch, choice.Month, mapPath, provider);
        ShowImport(batch.Notes);
        return true;
    }

    /// <summary>The provider to bill under: the only one, or the one chosen. Null when there is none or it was cancelled.</summary>
    /// <summary>The only provider, or the one chosen when there are several; <paramref name="without"/> says what is
    /// missing when the registration names none.</summary>
    private async Task<BillingProvider?> ChooseProviderAsync(ProviderPurpose purpose,
        string without = "there is no provider to bill under")
    {
        var providers = _store.Load()?.ProviderList ?? [];
        if (providers.Count == 1) return providers[0];
        if (providers.Count == 0)
        {
            await Dialogs.InfoAsync(this, $"This computer has no billing details yet, so {without}. " +
                "An administrator enters them in Core, and they reach this computer the next time it checks in.");
            return null;
        }

        var picker = new ProviderWindow(providers, purpose);
        return await picker.ShowTracked<bool>(this) ? picker.Choice : null;
    }

    /// <summary>
    /// Asks how a workbook with days in several months is billed. Null when the person cancels.
    /// </summary>
    private async Task<MonthSplit?> AskAboutMonthsAsync(IReadOnlyList<BillingMonthSpan> months, IReadOnlyList<int> undated)
    {
        // The month holding the most rows is offered as the one to bill everything under.
        var main = months.MaxBy(m => m.Rows)!.Month;
        var nl = Environment.NewLine;
        var message = $"This workbook has days in {months.Count} months:" + nl + nl +
            string.Join(nl, months.Select(m => $"    {m.Label}: {m.Rows} row(s), {m.Clients} client(s), {Money.Format(m.Charge)}")) +
            (undated.Count > 0 ? nl + nl + $"{undated.Count} row(s) have no service date that can be read. They are listed as problems." : string.Empty) +
            nl + nl +
            "Yes  -  write one claim file for each month, each a submission of its own." + nl +
            $"No   -  bill it all as {main.Label}; the days outside it are listed as problems." + nl +
            "Cancel  -  do not import.";

        return await Dialogs.ShowAsync(this, message, "Batch Billing", DialogButtons.YesNoCancel, DialogIcon.Question, DialogResult.Yes) switch
        {
            DialogResult.Yes => new MonthSplit(ByMonth: true),
            DialogResult.No => new MonthSplit(ByMonth: false, main),
            _ => null
        };
    }

    /// <summary>Lists what the check found, and says whether the batch can go on.</summary>
    private void ShowImport(IReadOnlyList<RegisterNote> notes)
    {
        var failures = _session.Validation?.Failures ?? [];
        // Nothing is struck out yet when a batch is first imported, so no line is skipped.
        var skipped = new HashSet<ValidationFailure>();
        ProblemsGrid.ItemsSource = failures.Select(f => ProblemFromFailure(f, skipped))
            .Concat(notes.Select(ProblemFromNote))
            .ToList();

        var blocking = failures.Count(f => f.Severity == Severity.Blocking);
        var warnings = failures.Count - blocking;
        var split = _session.MultiDayRowsSplit > 0
            ? $" {_session.MultiDayRowsSplit} row(s) covering several days were split into one row a day."
            : string.Empty;

        ImportSummary.Foreground = _session.IsValid ? Brushes.DarkGreen : Brushes.Firebrick;
        ImportSummary.Text = _session.IsValid
            ? $"{_session.LineCount} line(s) for {_session.ClientCount} client(s), {Money.Format(_session.Total)}" +
              (_session.Months.Count > 1 ? $", in {_session.Months.Count} months" : string.Empty) +
              (warnings > 0 ? $", with {warnings} warning(s) below" : string.Empty) +
              ". Check them on the Preview tab." + split
            : $"{blocking} problem(s) below must be fixed " +
              (_session.IsFromRegister ? "in the clients and agreements" : "in the workbook") +
              " before a claim file can be made." + split;
        GenerateResult.Text = string.Empty;
        StatusText.Text = "Imported " + _session.WorkbookName + ".";
    }

    /// <summary>
    /// Rebuilds the preview's rows from the session, each under the one client, claim and month
    /// group it shares with the other rows of that key.
    /// </summary>
    private void LoadPreview()
    {
        var groups = new Dictionary<string, PreviewGroup>(StringComparer.Ordinal);
        PreviewGroup Group(string level, string key, string label)
        {
            if (!groups.TryGetValue(level + "|" + key, out var group))
                groups[level + "|" + key] = group = new PreviewGroup { Key = key, Label = label };
            return group;
        }

        var lines = _session.Preview();
        // The grid groups by one level at a time, so a claim's label names its client, and its
        // month where two claims of different months could share a number.
        var severalMonths = lines.Select(l => l.Month).Distinct().Count() > 1;

        _rows.Clear();
        foreach (var line in lines)
        {
            _rows.Add(new PreviewRow
            {
                Line = line,
                ClientGroup = Group("client", line.ClientId, line.Name),
                ClaimGroup = Group("claim", line.ClaimKey, $"Claim {line.ClaimId} — {line.Name}" +
                    (severalMonths ? " — " + line.Month.Label : string.Empty)),
                MonthGroup = Group("month", line.Month.Key, line.Month.Label),
                Included = line.Included,
                Reason = line.Reason
            });
        }

        ApplyPreviewShaping();
        UpdateGateState();
    }

    // --- Generate --------------------------------------------------------------

    private void OnTestSubmissionChanged(object? sender, RoutedEventArgs e) => UpdateTotals();

    /// <summary>Says which map reads the workbook and where the files go, as Settings keeps them.</summary>
    private void ShowSetup()
    {
        var map = AppSettings.Load().MapPath;
        SetupSummary.Text = (string.IsNullOrWhiteSpace(map) ? "Columns are read with the standard map" : "Columns are read with " + Path.GetFileName(map))
            + (string.IsNullOrWhiteSpace(OutputBox.Text) ? "; no output folder is chosen yet." : "; files are saved in " + OutputBox.Text + ".");
    }

    private async void OnBrowseOutput(object? sender, RoutedEventArgs e)
    {
        var folder = await FileDialogs.FolderAsync(this, "Choose where the claim files should go", OutputBox.Text);
        if (folder is null) return;

        var settings = AppSettings.Load();
        settings.OutputDirectory = folder;
        settings.Save();
        OutputBox.Text = folder;
        UpdateOutputActions();
        ShowSetup();
    }

    /// <summary>The totals on the Preview and Generate tabs, from the rows and the session as they now stand.</summary>
    private void UpdateTotals()
    {
        var nl = Environment.NewLine;
        string Figures(IEnumerable<PreviewRow> rows)
        {
            var list = rows.ToList();
            return $"{list.Count,6} line(s) {list.Sum(r => r.Units),8} unit(s) {Money.Format(list.Sum(r => r.Amount)),14}";
        }

        var months = _rows.GroupBy(r => r.MonthGroup).OrderBy(g => g.Key.Key, StringComparer.Ordinal).ToList();
        PreviewMonthsScroller.IsVisible = months.Count > 1;
        PreviewMonths.Text = string.Join(nl, months.Select(g => $"{g.Key.Label,-16}{Figures(g.Where(IsIncluded))}"));
        // While the search hides lines, what is shown and what still bills unseen are told apart.
        // The find note beside the search box (FilterSummary) is the Preview tab's own.
        PreviewTotals.Text = _rows.Count == 0
            ? "Nothing imported yet."
            : $"{"To bill",-16}{Figures(_rows.Where(IsIncluded))}" + nl +
              $"{"Not billed",-16}{Figures(_rows.Where(IsExcluded))}" +
              (_rows.All(Passes)
                  ? string.Empty
                  : nl + $"{"  shown",-16}{Figures(_rows.Where(IsShownAndIncluded))}" +
                    nl + $"{"  hidden",-16}{Figures(_rows.Where(IsHiddenAndIncluded))}");

        var isTest = TestSubmissionBox.IsChecked ?? false;
        GenerateSummary.Text = !_session.HasImport
            ? "Nothing imported yet. Import a workbook, or a month from the register, on the first tab."
            : string.Join(nl,
                $"{"Billing from",-16}{_session.WorkbookName}",
                $"{"Provider",-16}{_session.Provider?.Name} ({_session.Provider?.SubmitterId})",
                $"{"Months",-16}{string.Join(", ", _session.Months.Select(m => m.Label))}",
                $"{"Clients",-16}{_session.ClientCount,8}",
                $"{"Claims",-16}{_session.ClaimCount,8}",
                $"{"Lines",-16}{_session.LineCount,8}",
                $"{"Not billed",-16}{_session.ExcludedCount,8}",
                $"{"Total",-16}{Money.Format(_session.Total),8}",
                $"{"Submission",-16}{(isTest ? "TEST - marked so DHS will not pay it" : "Production")}");
    }

    /// <summary>
    /// After batches are marked never sent, the numbers they spent are given back, so the next
    /// file carries on from the last one that counts.
    /// </summary>
    private void ReclaimControlNumbers(SubmissionIdentity identity)
    {
        try
        {
            if (_numbers.Read(identity) is not { } current) return;
            if (BatchHistory.ReclaimableLastIssued(_history.All, identity, current.Interchange) is not { } last) return;

            _numbers.Write(identity, ControlNumbers.Aligned(last));
            StatusText.Text = $"The numbers of the batches never sent were given back. The next file will be {last + 1}.";
        }
        catch (Exception error)
        {
            SupportLog.Failure("giving back control numbers", error);
            StatusText.Text = "The numbers of the batches never sent could not be given back: " + error.Message;
        }
        ApplyControlNumbers();
    }
}
