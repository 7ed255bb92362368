/*
 * Shapes and edits the preview grid. Typed search text is held back by the debounce timer and then
 * copied into _appliedFilter and _appliedField by ApplyPreviewShaping, which refreshes the view,
 * rebuilds grouping when it changes, and refreshes subtotals, skip buttons and totals. A Bill or
 * Reason edit in a row reaches the session through OnPreviewRowChanged and is mirrored onto the
 * rows sharing its key. Bulk changes go through Quietly with _changingRows set, so the handler
 * stays out and the session is called once. Corrections and added days go to the session and then
 * LoadPreview rebuilds every row.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BatchBilling.App.Session;
using BatchBilling.App.Support;
using BatchBilling.Data;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Preview;
using BatchBilling.Mapper.Report;

namespace BatchBilling.App;

/// <summary>
/// The Preview tab: finding and subtotalling lines, leaving days out and saying why, correcting and
/// adding lines, the export and the units by client.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>The search the grid is filtered by, taken when typing pauses rather than per key.</summary>
    private string _appliedFilter = string.Empty;

    /// <summary>
    /// The field the search looks in; with _appliedFilter it is read by Passes and changed only by
    /// ApplyPreviewShaping.
    /// </summary>
    private PreviewField _appliedField = PreviewField.Anywhere;

    /// <summary>The grouping the view holds, so it is rebuilt only when the choice changes.</summary>
    private SubtotalBy _groupedBy = SubtotalBy.None;

    /// <summary>
    /// Set while rows are changed in bulk, so the row handler leaves the session to the one call
    /// made for all of them.
    /// </summary>
    private bool _changingRows;

    // --- Find ---------------------------------------------------------------

    private void OnFilterTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Restarted on every key, so the grid is filtered once typing pauses.
        _filterDebounce.Stop();
        _filterDebounce.Start();
        // Follows the typed text rather than the applied search, so a search can be cleared before
        // the pause applies it.
        ClearFilterButton.IsEnabled = !string.IsNullOrEmpty(FilterBox.Text);
    }

    /// <summary>
    /// A field change applies at once, picking up any typed text still waiting on the timer.
    /// </summary>
    private void OnFilterFieldChanged(object? sender, SelectionChangedEventArgs e) => ApplyPreviewShaping();

    private void OnClearFilter(object? sender, RoutedEventArgs e)
    {
        FilterBox.Text = string.Empty;
        // Setting the text above fires OnFilterTextChanged, which starts the timer again; stopping
        // it here keeps a later tick from applying a second time.
        _filterDebounce.Stop();
        ApplyPreviewShaping();
    }

    /// <summary>Filters and groups the grid by what the find and subtotal boxes say.</summary>
    private void ApplyPreviewShaping()
    {
        // Trimmed, so a box holding only spaces counts as no search.
        _appliedFilter = FilterBox.Text?.Trim() ?? string.Empty;
        _appliedField = Chosen(FilterFieldBox, PreviewField.Anywhere);

        var by = Chosen(SubtotalByBox, SubtotalBy.None);
        // Only a change of grouping rebuilds the group descriptions; otherwise Refresh alone
        // re-filters.
        if (by != _groupedBy)
        {
            _groupedBy = by;
            _view.GroupDescriptions.Clear();
            // SubtotalBy.None yields no path, so the grid is left ungrouped.
            if (GroupPath(by) is { } path)
                _view.GroupDescriptions.Add(new DataGridPathGroupDescription(path));
        }

        // The view re-runs its filter and rebuilds its groups here, which is why the expanded
        // state is restored right after.
        _view.Refresh();
        // Regrouping opens every group again; the ones closed with Collapse all stay closed.
        SetGroupsExpanded(null);
        // Summaries and skip buttons are worked out after the refresh, from the newly applied
        // search.
        ShowPreviewState();
        UpdateTotals();
    }

    /// <summary>
    /// Tests against the applied search, not the live box text, so counts, skips and the export
    /// match what the grid shows.
    /// </summary>
    private bool Passes(PreviewRow row) => PreviewFilter.Matches(row.Line, _appliedField, _appliedFilter);

    /// <summary>
    /// Finds the enum value whose item IsItemFor accepts; with nothing selected, or no value
    /// matching, the fallback is returned, as SubtotalBy.None for an empty subtotal box.
    /// </summary>
    private static T Chosen<T>(ComboBox box, T fallback) where T : struct, Enum =>
        box.SelectedItem is ComboBoxItem item
            ? Enum.GetValues<T>().FirstOrDefault(value => IsItemFor(item, value), fallback)
            : fallback;

    // --- Subtotals ------------------------------------------------------------

    private void OnSubtotalByChanged(object? sender, SelectionChangedEventArgs e) => ApplyPreviewShaping();

    private void OnCollapseAll(object? sender, RoutedEventArgs e) => SetGroupsExpanded(false);

    private void OnExpandAll(object? sender, RoutedEventArgs e) => SetGroupsExpanded(true);

    /// <summary>Opens or closes every group; null puts each back as it was last left.</summary>
    private void SetGroupsExpanded(bool? expanded)
    {
        // An ungrouped view has no groups to open or close.
        if (_view.Groups is null) return;
        foreach (var group in _view.Groups.OfType<DataGridCollectionViewGroup>())
        {
            if (group.Key is not PreviewGroup key) continue;
            // The choice is stored on the PreviewGroup itself, so a later null call can reapply it
            // after the view rebuilds its groups.
            if (expanded is { } open) key.IsExpanded = open;
            // A group rebuilt by the view is open already.
            else if (key.IsExpanded) continue;

            if (key.IsExpanded) PreviewGrid.ExpandRowGroup(group, true);
            else PreviewGrid.CollapseRowGroup(group, true);
        }
    }

    /// <summary>
    /// Each path names a PreviewRow property holding a PreviewGroup; rows share one instance per
    /// key through LoadPreview's dictionary, so they fall into one grid group.
    /// </summary>
    private static string? GroupPath(SubtotalBy by) => by switch
    {
        SubtotalBy.Client => nameof(PreviewRow.ClientGroup),
        SubtotalBy.Claim => nameof(PreviewRow.ClaimGroup),
        SubtotalBy.Month => nameof(PreviewRow.MonthGroup),
        _ => null,
    };

    /// <summary>Each shown group's figures beside its name, over the lines shown.</summary>
    private void Summarize(IReadOnlyList<PreviewRow> shown)
    {
        // Without grouping there are no group headers to write.
        if (_groupedBy == SubtotalBy.None) return;

        // Worked over the shown rows only, so a search narrows the subtotals as well as the grid.
        var totals = PreviewSubtotals.By(_groupedBy, shown.Select(r => r.Current))
            .ToDictionary(s => s.Key, StringComparer.Ordinal);
        foreach (var row in shown)
        {
            // The same keys PreviewSubtotals groups by.
            var (group, key) = _groupedBy switch
            {
                SubtotalBy.Client => (row.ClientGroup, row.Line.ClientId),
                SubtotalBy.Claim => (row.ClaimGroup, row.Line.ClaimKey),
                _ => (row.MonthGroup, row.Line.Month.Key),
            };
            // Each row writes its group's text again; every row of a group writes the same text,
            // so the last write stands.
            var total = totals[key];
            // The not-billed figures are added only when some line in the group is struck out.
            group.Summary = $"{total.Lines} line(s)   {total.Units} unit(s)   {Money.Format(total.Charge)}"
                + (total.StruckOut > 0 ? $"   {total.StruckOut} not billed, {Money.Format(total.StruckCharge)}" : string.Empty);
        }
    }

    /// <summary>The group figures and the Skip buttons, after anything that moves them.</summary>
    private void ShowPreviewState()
    {
        // All rows are tested here, not the view, so hidden rows count toward "of" and toward Skip
        // others.
        var shown = _rows.Where(Passes).ToList();
        Summarize(shown);

        var filtering = _appliedFilter.Length > 0;
        // For example "12 of 40 line(s) shown" while a search is applied; empty otherwise.
        FilterSummary.Text = filtering ? $"{shown.Count} of {_rows.Count} line(s) shown" : string.Empty;
        ClearFilterButton.IsEnabled = filtering || !string.IsNullOrEmpty(FilterBox.Text);
        // Skip shown and Skip others act only while a search is applied, and only when some line
        // on their side still bills.
        SkipShownButton.IsEnabled = filtering && shown.Any(IsIncluded);
        SkipOthersButton.IsEnabled = filtering && _rows.Any(IsHiddenAndIncluded);
        SkipAllButton.IsEnabled = _rows.Any(IsIncluded);
        // Only rows skipped for this batch can be put back; days left out for another reason do
        // not enable this.
        SkipNoneButton.IsEnabled = _rows.Any(IsSkipped);
    }

    // --- Leaving days out -----------------------------------------------------

    /// <summary>Watches each row that joins the grid, so its Bill and Reason cells reach the session.</summary>
    private void OnPreviewRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Rows leaving the collection are unhooked and arriving rows hooked, so each change is
        // heard once per row.
        foreach (var row in e.OldItems?.OfType<PreviewRow>() ?? []) row.PropertyChanged -= OnPreviewRowChanged;
        foreach (var row in e.NewItems?.OfType<PreviewRow>() ?? []) row.PropertyChanged += OnPreviewRowChanged;
    }

    private void OnPreviewRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Quietly sets _changingRows, so twin updates and bulk changes do not each reach the
        // session again.
        if (_changingRows || sender is not PreviewRow row) return;

        // Rows sharing a key are one strike in the session, so the grid ticks them together.
        var twins = _rows.Where(r => r != row && r.Key == row.Key);
        if (e.PropertyName == nameof(PreviewRow.Included))
        {
            // The current reason goes along with the tick, so unticking records why the day is
            // left out.
            _session.SetIncluded(row.Key, row.Included, row.Reason);
            // The session is told once for the key, and the twins are then brought in line without
            // calling it again.
            Quietly(twins, twin => twin.Included = row.Included);
        }
        else if (e.PropertyName == nameof(PreviewRow.Reason))
        {
            _session.SetReason(row.Key, row.Reason);
            Quietly(twins, twin => twin.Reason = row.Reason);
        }
        else
        {
            // Any other property change leaves the session and the totals alone.
            return;
        }
        // Counts, totals and the generate gate follow each tracked change.
        PreviewChanged();
    }

    /// <summary>
    /// Sets the flag around the changes; it is reset in finally so an exception in a change cannot
    /// leave the row handler muted.
    /// </summary>
    private void Quietly(IEnumerable<PreviewRow> rows, Action<PreviewRow> change)
    {
        _changingRows = true;
        try
        {
            foreach (var row in rows) change(row);
        }
        finally
        {
            _changingRows = false;
        }
    }

    /// <summary>
    /// One refresh after any change: group figures and buttons, then totals, then the gate.
    /// </summary>
    private void PreviewChanged()
    {
        ShowPreviewState();
        UpdateTotals();
        UpdateGateState();
    }

    /// <summary>
    /// A copied list, so later changes to the selection do not alter it.
    /// </summary>
    private IReadOnlyList<PreviewRow> SelectedRows() => PreviewGrid.SelectedItems.OfType<PreviewRow>().ToList();

    /// <summary>The row the context menu is for: right-clicking selects it.</summary>
    private PreviewRow? MenuRow() => PreviewGrid.SelectedItem as PreviewRow;

    /// <summary>
    /// Only NotThisBatch counts as skipped, so putting lines back never brings back days left out
    /// for another reason.
    /// </summary>
    private static bool IsSkipped(PreviewRow row) => !row.Included && row.Reason == StrikeReason.NotThisBatch;

    /// <summary>Gives the days already left out a reason; days still billing are left alone.</summary>
    private async Task ApplyReasonAsync(IReadOnlyList<PreviewRow> rows, StrikeReason reason)
    {
        // ReasonAssignment counts how the rows stand against the reason; when nothing would
        // change, the message says whether it is because days still bill or already carry it.
        var change = ReasonAssignment.For(rows.Select(r => r.Current), reason);
        if (change.ChangesNothing)
        {
            StatusText.Text = change.StillBilling > 0
                ? "Only days that are unticked carry a reason. Untick the day first."
                : "Those days already carry that reason.";
            return;
        }

        // Moving days into or out of "not billed in this batch" changes what Not billed.xlsx says
        // they are waiting for, so that is asked first.
        if (change.CrossesTheSkipMark &&
            await Dialogs.ShowAsync(this,
                $"This marks {change.Count} day(s) as {StrikeReasons.Label(reason).ToLowerInvariant()}." +
                (change.OutOfSkip > 0 ? $" {change.OutOfSkip} of them were only skipped for this batch." : string.Empty),
                "Batch Billing", DialogButtons.OKCancel, DialogIcon.Question) != DialogResult.OK)
            return;

        // Every row with one of the keys is changed, twins and rows hidden by the search included.
        var keys = change.Keys.ToHashSet(StringComparer.Ordinal);
        Quietly(_rows.Where(r => keys.Contains(r.Key)), r => r.Reason = reason);
        // The session is given the reason once per key, not once per row.
        foreach (var key in keys) _session.SetReason(key, reason);
        PreviewChanged();
        StatusText.Text = $"{change.Count} day(s) now say {StrikeReasons.Label(reason)}." +
                          (change.StillBilling > 0 ? $" {change.StillBilling} still billing were left alone." : string.Empty);
    }

    private async void OnSkipShown(object? sender, RoutedEventArgs e) =>
        await SkipAsync(_rows.Where(Passes).ToList(), [], "those shown");

    private async void OnSkipEveryoneElse(object? sender, RoutedEventArgs e) =>
        await SkipAsync(_rows.Where(r => !Passes(r)).ToList(), [], "those the search hides");

    private async void OnSkipEveryone(object? sender, RoutedEventArgs e) =>
        await SkipAsync(_rows.ToList(), [], "everyone");

    private async void OnSkipNobody(object? sender, RoutedEventArgs e) =>
        await SkipAsync([], _rows.ToList(), "everyone");

    private async void OnSkipThisClient(object? sender, RoutedEventArgs e)
    {
        if (MenuRow() is not { } row) return;
        await SkipAsync(_rows.Where(r => r.Line.ClientId == row.Line.ClientId).ToList(), [], row.Client);
    }

    private async void OnBillOnlyThisClient(object? sender, RoutedEventArgs e)
    {
        if (MenuRow() is not { } row) return;
        await SkipAsync(_rows.Where(r => r.Line.ClientId != row.Line.ClientId).ToList(),
            _rows.Where(r => r.Line.ClientId == row.Line.ClientId).ToList(), "everyone but " + row.Client);
    }

    /// <summary>
    /// Leaves the billing lines of <paramref name="skip"/> out of this batch, and puts back the
    /// lines of <paramref name="putBack"/> skipped earlier, once the count is agreed. Days left out
    /// for another reason keep it.
    /// </summary>
    private async Task SkipAsync(IReadOnlyList<PreviewRow> skip, IReadOnlyList<PreviewRow> putBack, string whose)
    {
        // Both sides are measured against NotThisBatch: lines still billing can be skipped, and
        // lines already skipped can be put back.
        var leaving = ReasonAssignment.For(skip.Select(r => r.Current), StrikeReason.NotThisBatch);
        var returning = ReasonAssignment.For(putBack.Select(r => r.Current), StrikeReason.NotThisBatch);
        // For example 3 billing lines to skip and 2 skipped lines to put back make "Change 5
        // line(s)?".
        var total = leaving.StillBilling + returning.AlreadySet;
        if (total == 0)
        {
            // Nothing billing to skip and nothing skipped to put back means no prompt and no
            // change.
            StatusText.Text = "Nothing to change: none of those lines is billing" + (putBack.Count > 0 ? " or skipped." : ".");
            return;
        }

        var what = new List<string>();
        if (leaving.StillBilling > 0) what.Add($"{leaving.StillBilling} line(s) of {whose} skipped in this batch");
        if (returning.AlreadySet > 0) what.Add($"{returning.AlreadySet} skipped line(s) put back");
        var message = $"Change {total} line(s)? " + string.Join(", ", what) + "." +
                      (leaving.StillBilling > 0 ? " Skipped lines are written to Not billed.xlsx when you generate, so they can be billed later." : string.Empty) +
                      (leaving.Count > 0 ? $" {leaving.Count} line(s) already left out for another reason keep it." : string.Empty);
        if (await Dialogs.ShowAsync(this, message, "Batch Billing", DialogButtons.OKCancel, DialogIcon.Question) != DialogResult.OK)
            return;

        // The rows changed are picked again from their own state, so lines struck for another
        // reason keep that reason.
        var skipped = skip.Where(IsIncluded).ToList();
        var restored = putBack.Where(IsSkipped).ToList();
        // Rows are changed quietly, and each list then goes to the session in one call.
        Quietly(skipped, r =>
        {
            r.Reason = StrikeReason.NotThisBatch;
            r.Included = false;
        });
        Quietly(restored, r => r.Included = true);
        if (skipped.Count > 0) _session.SetIncluded(skipped.Select(r => r.Key).ToList(), false, StrikeReason.NotThisBatch);
        // Putting back passes no reason, only the tick.
        if (restored.Count > 0) _session.SetIncluded(restored.Select(r => r.Key).ToList(), true);

        PreviewChanged();
        StatusText.Text = string.Join(", ", what) + ".";
    }

    private void OnPreviewMenuOpening(object? sender, CancelEventArgs e)
    {
        var row = MenuRow();
        SkipClientItem.IsEnabled = row is not null;
        OnlyClientItem.IsEnabled = row is not null;
        // The reason menu opens when any selected row can take a reason, not only the row clicked.
        ReasonItem.IsEnabled = SelectedRows().Any(r => r.CanExplain);
        CorrectLineItem.IsEnabled = row is not null;
        AddDaysItem.IsEnabled = row is not null;
        // Undo is offered only for edited lines, and removal only for added ones.
        UndoEditItem.IsEnabled = row?.Line.Origin == RowOrigin.Edited;
        RemoveAddedDayItem.IsEnabled = row?.Line.Origin == RowOrigin.Added;
    }

    // --- Correcting and adding lines ------------------------------------------

    private async void OnCorrectLine(object? sender, RoutedEventArgs e)
    {
        if (MenuRow() is not { } row) return;

        // The window hands its edits to the session under the row's key; the session does the
        // correcting.
        var window = new EditLineWindow(row.Current, edits => _session.Edit(row.Key, edits));
        await window.ShowTracked(this);
        if (!window.Corrected) return;

        // Every row is rebuilt from the session, and the corrected line is found again by the key
        // the window reports.
        LoadPreview();
        // When no row has that key, FirstOrDefault gives null and the selection is cleared.
        PreviewGrid.SelectedItem = _rows.FirstOrDefault(r => r.Key == window.Key);
        StatusText.Text = "Line corrected. It is written to Changes.xlsx when you generate." + StillChecks();
    }

    private async void OnAddDays(object? sender, RoutedEventArgs e)
    {
        if (MenuRow() is not { } row) return;

        // The window calls the session to add the days; Outcome is null when nothing was added.
        var window = new AddDaysWindow(row.Current,
            (from, to, units, charge) => _session.AddDays(row.Key, from, to, units, charge));
        await window.ShowTracked(this);
        if (window.Outcome is not { } added) return;

        LoadPreview();
        StatusText.Text = $"Added {added.Added} day(s), {Money.Format(added.Total)}. They are written to Changes.xlsx when you generate." +
                          (added.Skipped.Count > 0 ? " " + string.Join(" ", added.Skipped.Select(s => s.Reason)) : string.Empty) +
                          StillChecks();
    }

    private void OnRemoveAddedDay(object? sender, RoutedEventArgs e)
    {
        if (MenuRow() is not { } row) return;
        // The session answers false for a line that was not added, which is the workbook case
        // described.
        if (!_session.RemoveAddedDay(row.Key))
        {
            StatusText.Text = "That line came from the workbook, so it cannot be removed here. Untick it instead.";
            return;
        }

        LoadPreview();
        StatusText.Text = "The added day was removed." + StillChecks();
    }

    private void OnUndoEdit(object? sender, RoutedEventArgs e)
    {
        if (MenuRow() is not { } row) return;
        // The session's own problem text is shown when it gives one, else a general one.
        var outcome = _session.UndoEdit(row.Key);
        if (!outcome.Applied)
        {
            StatusText.Text = outcome.Problem ?? "That correction could not be undone.";
            return;
        }

        LoadPreview();
        StatusText.Text = "The correction was undone. The line is as the workbook says." + StillChecks();
    }

    /// <summary>A changed batch is checked again; this says so when it no longer passes.</summary>
    private string StillChecks() => _session.IsValid
        ? string.Empty
        : " The batch no longer passes its checks, so it cannot be generated until that is put right.";

    // --- Export and units -----------------------------------------------------

    private async void OnExportPreview(object? sender, RoutedEventArgs e)
    {
        // With no line passing the search there is nothing to write, so no file is asked for.
        if (!_rows.Any(Passes))
        {
            StatusText.Text = "There are no lines to export.";
            return;
        }

        var path = await FileDialogs.SaveAsync(this, "Save the preview", PreviewWorkbook.FileName(DateTimeOffset.Now),
            [FileDialogs.Workbooks], OutputBox.Text);
        // ExportPreview writes its own status, and the file is opened only when it was written.
        if (path is null || !ExportPreview(path)) return;

        try
        {
            // A failure to open keeps the export's status and adds where the file is.
            Shell.Open(path);
        }
        catch (Exception error)
        {
            SupportLog.Failure("opening the exported preview", error);
            StatusText.Text += $" It could not be opened ({error.Message}); it is at {path}.";
        }
    }

    /// <summary>Writes the lines the grid shows to the workbook at <paramref name="path"/>; false when it could not be written.</summary>
    internal bool ExportPreview(string path)
    {
        // The export holds what the grid shows, struck lines included.
        var lines = _rows.Where(Passes).Select(r => r.Current).ToList();
        // One moment gives both the UTC stamp and the local date, so the two cannot straddle
        // midnight.
        var now = DateTimeOffset.Now;
        try
        {
            // The months are those of the exported lines, in key order; the search is described
            // only while one is applied.
            var about = new PreviewExport(CurrentProvider()?.Name, _session.WorkbookName,
                lines.Select(l => l.Month).Distinct().OrderBy(m => m.Key, StringComparer.Ordinal).Select(m => m.Label).ToList(),
                _appliedFilter.Length == 0 ? null : $"\"{_appliedFilter}\" in {_appliedField}",
                now.ToUniversalTime(), DateOnly.FromDateTime(now.Date), AppSettings.Load().AgreementWarningDays);
            // File.Create replaces any file at the path; the stream is closed before the status is
            // set.
            using (var stream = File.Create(path))
                PreviewWorkbook.Build(stream, lines, about, Agreements());
            StatusText.Text = $"Exported {lines.Count} line(s) to {Path.GetFileName(path)}.";
            return true;
        }
        catch (Exception error)
        {
            SupportLog.Failure("exporting the preview", error);
            StatusText.Text = $"The preview could not be exported ({error.Message}). If the file is open in Excel, close it and try again.";
            return false;
        }
    }

    /// <summary>The clients' agreements for the export's units sheet; none when they cannot be read.</summary>
    private IReadOnlyDictionary<string, ClientAgreement>? Agreements()
    {
        // With no identity the export gets no agreements and its units sheet goes without them.
        if (CurrentIdentity() is not { } identity) return null;
        try
        {
            return _records.Agreements.For(identity.ProviderId);
        }
        catch (Exception error)
        {
            SupportLog.Failure("reading the agreements for the preview export", error);
            return null;
        }
    }

    private async void OnOpenUnits(object? sender, RoutedEventArgs e) => await OpenUnitsAsync();

    private async Task OpenUnitsAsync(string? at = null)
    {
        // Without an identity there are no agreements to open; the message depends on whether this
        // computer bills for several providers.
        if (CurrentIdentity() is not { } identity)
        {
            await Dialogs.ShowAsync(this, BillsForSeveral
                ? "Each provider keeps its own agreements, and this computer bills for more than one. Import a workbook and choose which provider it is for, then open this again."
                : "This computer has no billing details yet, so there are no agreements to show. An administrator enters " +
                  "them in Core, and they reach this computer the next time it checks in.", "Batch Billing", DialogButtons.OK, DialogIcon.Information);
            return;
        }

        // The window gets every row, not only those the search shows, and the register for its own
        // use.
        var window = new UnitsWindow(_records.Agreements, identity.ProviderId, _rows.Select(r => r.Current).ToList(),
            AppSettings.Load().AgreementWarningDays, DateOnly.FromDateTime(DateTime.Today), at, _records.Register);
        await window.ShowTracked(this, LockScreen.ClientUnits);
    }
}
