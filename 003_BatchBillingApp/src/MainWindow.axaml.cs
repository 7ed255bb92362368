/*
 * Generates claim files, records each one in the batch history and the shared not-billed record,
 * and builds the report shown after a run. OnGenerate first awaits a confirmation for reused
 * interchange numbers. It then runs the session with a fresh ControlNumberAllocator and keeps
 * going after a failure, so files already written are still recorded and listed. The numbering
 * panel, the Generate gate and the history and numbering dialogs all share _session, _numbers,
 * _history and _records. An idle lock polls every 15 seconds. When it fires, it covers the windows
 * and locks the vault, loops on a passphrase prompt, then reopens the screens that were open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using BatchBilling.App.Registration;
using BatchBilling.App.Session;
using BatchBilling.App.Support;
using BatchBilling.Data;
using BatchBilling.Data.Security;
using BatchBilling.Licensing;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Model;

namespace BatchBilling.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Issuing a number the history already used must be an explicit answer, because history answers
    /// re notification. The first answer of every run is remembered, so a recovery week is one
    /// question rather than one per run.
    /// </summary>
    private async Task<bool> ConfirmNumberReuse(SubmissionIdentity identity, int number)
    {
        // The lookup is for this provider and payer only. When it returns null the number is
        // unused in this history, so no question is asked and generation goes ahead.
        var existing = BatchHistory.At(_history.All, identity, number);
        if (existing == null)
            return true;

        // The default button is Yes. Each answer maps to one branch below: Cancel stops, Yes drops
        // the old record, and No falls through so both records stay.
        var choice = await Dialogs.ShowAsync(this,
            $"Number {number} is already in this computer's history, against {existing.FileName}, marked {Describe(existing.Status)}." +
            Environment.NewLine + Environment.NewLine +
            "The new file will carry the same number. Replace the old record with it?" + Environment.NewLine + Environment.NewLine +
            "Yes  -  forget the old record, this file replaces it." + Environment.NewLine +
            "No   -  keep both, so the history still shows what happened." + Environment.NewLine +
            "Cancel  -  do not generate.", "Batch Billing", DialogButtons.YesNoCancel, DialogIcon.Question, DialogResult.Yes);

        // Returning false tells the caller not to generate at all, so no number is spent.
        if (choice == DialogResult.Cancel) return false;

        // The old record goes by its Id before generation. The record that RecordInHistory adds
        // for the new file then stands in its place.
        if (choice == DialogResult.Yes)
            _history.Remove(existing.Id);

        return true;
    }

    /// <summary>
    /// Wording used in the reuse question. A status not listed falls back to its enum name rather
    /// than throwing.
    /// </summary>
    private static string Describe(BatchStatus status) => status switch
    {
        BatchStatus.Produced => "produced but not yet sent",
        BatchStatus.Submitted => "submitted",
        BatchStatus.Accepted => "accepted by the payer",
        BatchStatus.Rejected => "rejected by the payer",
        BatchStatus.NeverSent => "never sent",
        _ => status.ToString()
    };

    /// <summary>
    /// Every file that was written is recorded, in the order they were described. A run that reached
    /// a later month and failed has still written the ones before it, and each of those has spent a
    /// number, so none of them may be left out of the history.
    /// </summary>
    private void RecordInHistory(GeneratedFile file, bool isTest)
    {
        // Nothing escapes this method. A failure is logged and replaces the status text, and
        // OnGenerate's loop then moves on to the next file. The claim file stays on disk either
        // way.
        try
        {
            // Without a session identity there is no provider or payer to file the record under,
            // so nothing is recorded.
            if (_session.Identity is not { } identity)
                return;

            var batch = file.Batch;

            // ControlNumber is the file's interchange number, which is what ConfirmNumberReuse
            // looks up later. GeneratedUtc is the moment of recording, not of writing.
            // ProducedByPersonId is null when no operator is loaded.
            var record = _history.Add(new BatchRecord
            {
                Id = Guid.NewGuid().ToString("n"),
                ProviderId = identity.ProviderId,
                PayerId = identity.PayerId,
                ControlNumber = file.Numbers.Interchange,
                FileName = Path.GetFileName(file.Path),
                Path = file.Path,
                GeneratedUtc = DateTimeOffset.UtcNow,
                IsTest = isTest,
                Clients = batch.Subscribers.Count,
                Claims = batch.ClaimCount,
                Lines = batch.LineCount,
                Total = batch.Total,
                EditedLines = file.EditedLines,
                AddedLines = file.AddedLines,
                Procedures = BatchProcedures.Summarize(batch),
                ProducedByPersonId = _operators.Load()?.PersonId
            });

            // Runs after Add so the not-billed rows can point at the new record's Id.
            RecordDaysNotBilled(identity, record, file);
        }
        catch (Exception error)
        {
            SupportLog.Failure("recording a claim file in the history", error);
            StatusText.Text = "Claim file written. The history could not be updated: " + error.Message;
        }
    }

    /// <summary>
    /// The days a batch did not bill are written to the shared record, so two computers that share
    /// output/ share one record of them, and a day billed in the batch is struck from it.
    /// </summary>
    private void RecordDaysNotBilled(SubmissionIdentity identity, BatchRecord record, GeneratedFile file)
    {
        // Returns early when no shared not-billed log is configured or the file struck no rows.
        var log = _records.NotBilled;
        if (log is null || file.StruckRows.Count == 0) return;

        try
        {
            // Rows are keyed by provider, history record Id, claim file name and workbook name. A
            // failure here is reported in the status text only and leaves the history record in
            // place.
            log.Record(DbNotBilledLog.From(file.StruckRows, identity.ProviderId, record.Id,
                Path.GetFileName(file.Path), _session.WorkbookName));
        }
        catch (Exception error)
        {
            StatusText.Text = "Claim file written. The days you did not bill were saved to the workbook but not " +
                              "to the shared records: " + error.Message;
        }
    }

    /// <summary>
    /// Ordering matters. Confirm, then generate, then set the count status, then record each file,
    /// then report, then refresh totals and the gate.
    /// </summary>
    private async void OnGenerate(object? sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox (null) counts as a production run.
        var isTest = TestSubmissionBox.IsChecked ?? false;

        // Reusing an interchange number is never a silent side effect of generating.
        if (!await ConfirmNumberReuseForAllMonths())
            return;

        // A run that reached a later month and fails there has still written, and spent the number on,
        // everything it wrote before it, so those are recorded and reported rather than thrown away.
        string? failure = null;

        SupportLog.Write($"Generate started: test={isTest}");
        try
        {
            // A blank output box is passed as an empty string. An exception is captured rather
            // than returned on, because earlier months may already have been written.
            _session.Generate(OutputBox.Text ?? string.Empty, new ControlNumberAllocator(_numbers), isTest);
        }
        catch (Exception error)
        {
            SupportLog.Failure("generating a claim file", error);
            failure = error.Message;
        }

        // Read after either outcome, so files written before a failure are still listed and
        // recorded.
        var written = _session.Generated;
        SupportLog.Write($"Generate done: {written.Count} file(s), {_session.LineCount} line(s), " +
                         $"{_session.ExcludedCount} struck out" + (failure is null ? string.Empty : " - FAILED"));

        // Set before recording. A history failure in RecordInHistory overwrites it, so that
        // message is the one left showing.
        StatusText.Text = written.Count switch
        {
            0 => "Nothing was written.",
            1 => "Claim file written.",
            int n => $"{n} claim files written."
        };

        // Files are recorded in the order the session lists them.
        foreach (var file in written) RecordInHistory(file, isTest);

        // Red when the run failed part-way, even if some files were written.
        GenerateResult.Foreground = failure is null ? Brushes.DarkGreen : Brushes.Firebrick;
        GenerateResult.Text = Report(written, isTest, failure);
        UpdateTotals();
        // Also refreshes the numbering panel through ApplyControlNumbers, so it shows the number
        // after the ones just spent.
        UpdateGateState();
    }

    /// <summary>
    /// One month writes one file, with its own sequence, so a run that covered several months writes
    /// several - and each is a separate submission, because a file carries exactly one number.
    /// </summary>
    private static string Report(IReadOnlyList<GeneratedFile> files, bool isTest, string? failure)
    {
        // With no files the failure message, if any, is the whole report.
        if (files.Count == 0)
            return failure ?? "Nothing was written.";

        var one = files.Count == 1;
        var gap = Environment.NewLine + Environment.NewLine;
        var parts = new List<string>();

        if (one)
        {
            parts.Add("Wrote " + files[0].Path);
        }
        else
        {
            // One row per file: the month label padded to 16 characters, the file name to 38, and
            // the line count right-aligned in 6, then the total. The folder named is the first
            // file's.
            parts.Add($"Wrote {files.Count} claim files, one for each month, in {Path.GetDirectoryName(files[0].Path)}:"
                + gap + string.Join(Environment.NewLine,
                    files.Select(f => $"    {f.Month.Label,-16}{Path.GetFileName(f.Path),-38}{f.Batch.LineCount,6} line(s)   {Money.Format(f.Batch.Total)}"))
                + gap + "Each is a separate submission carrying its own number, and every one of them has to be sent.");
        }

        // Four wordings, chosen by test or production and by one file or several.
        parts.Add(isTest
            ? one
                ? "This is a TEST file - it is marked so DHS will not pay it. Submit it to MN-ITS as a test, and untick the box once they have passed you for production."
                : "These are TEST files - they are marked so DHS will not pay them. Submit them to MN-ITS as tests, and untick the box once they have passed you for production."
            : one
                ? "Check the totals above against your own records, then submit the file to DHS."
                : "Check the totals above against your own records, then submit the files to DHS.");

        // Notes come in a fixed order: copies, then days not billed, then changes, with the
        // failure note last.
        parts.AddRange(CopyNotes(files));
        parts.AddRange(NotBilledNotes(files));
        parts.AddRange(ChangedNotes(files));

        if (failure != null)
            parts.Add("The rest of the run did not happen: " + failure + " What is listed above is complete, and its numbers are spent.");

        // Each part is separated by a blank line.
        return string.Join(gap, parts);
    }

    /// <summary>
    /// Says where the readable copy of each file is, or - for every file that lacks one - that it is
    /// missing and why.
    /// </summary>
    private static IEnumerable<string> CopyNotes(IReadOnlyList<GeneratedFile> files)
    {
        // When every copy exists there is one summary line. Otherwise there is one note per
        // missing copy and nothing about the copies that were written.
        var missing = files.Where(f => f.CopyPath is null).ToList();

        if (missing.Count == 0)
            yield return files.Count == 1
                ? "A readable copy is beside it, in " + Path.GetFileName(files[0].CopyPath!) + " - every line, and everything the claim file says about it."
                : "A readable .csv copy is beside each one - every line, and everything the claim file says about it.";
        else
            foreach (var f in missing)
                yield return $"The readable copy of {Path.GetFileName(f.Path)} could not be written " +
                             $"- if it is open in Excel, close it and generate again. ({f.CopyProblem}) The " +
                             "claim file itself is complete and its number is spent.";
    }

    /// <summary>
    /// Returns the name of the folder holding the file; for D:\claims\shared\Changes.xlsx that is
    /// "shared". It falls back to "output" when the path has no parent directory.
    /// </summary>
    private static string FolderOf(string path) =>
        Path.GetFileName(Path.GetDirectoryName(path)) ?? "output";

    private static IEnumerable<string> NotBilledNotes(IReadOnlyList<GeneratedFile> files)
    {
        // Counts are summed across files, and the path is taken from the first file that has one.
        // For struck rows of 3, 0 and 2, one note reports "The 5 row(s)".
        var skipped = files.Sum(f => f.NotBilledCount);
        var folder = files.FirstOrDefault(f => f.NotBilledPath != null)?.NotBilledPath;

        if (skipped > 0 && folder != null)
            yield return $"The {skipped} row(s) you did not bill were added to {Path.GetFileName(folder)} " +
                         $"in the {FolderOf(folder)} folder, so the days can still be billed later.";

        // A per-file problem is reported on its own, even when the summed note above also appears.
        foreach (var f in files.Where(f => f.NotBilledProblem != null))
            yield return $"The days you did not bill in {f.Month.Label} could not be recorded in Not billed.xlsx - if it is open in Excel, close it. " +
                         $"({f.NotBilledProblem}) The claim file itself is complete and its number is " +
                         "spent.";
    }

    private static IEnumerable<string> ChangedNotes(IReadOnlyList<GeneratedFile> files)
    {
        // For 2 edits and no additions the text is "2 correction(s)". With 1 addition as well it
        // becomes "2 correction(s) and 1 added day(s)". Null parts are filtered out before
        // joining.
        var edited = files.Sum(f => f.EditedLines);
        var added = files.Sum(f => f.AddedLines);
        var changes = files.FirstOrDefault(f => f.ChangesPath != null)?.ChangesPath;

        if (edited + added > 0 && changes != null)
        {
            var what = string.Join(" and ",
                new string?[] { edited > 0 ? $"{edited} correction(s)" : null,
                                added > 0 ? $"{added} added day(s)" : null }.Where(p => p != null));

            yield return $"This batch is not what the workbook says: {what}. They were written to {Path.GetFileName(changes)} " +
                         $"in the {FolderOf(changes)} folder, with what each value was " +
                         "before and after, so the file can be reconciled against the spreadsheet later.";
        }

        // One note per month whose changes could not be recorded, with the error in brackets.
        foreach (var f in files.Where(f => f.ChangesProblem != null))
            yield return $"What you changed in {f.Month.Label} could not be recorded in Changes.xlsx - if it is open in Excel, close it. " +
                         $"({f.ChangesProblem}) The claim file itself is complete and its number is " +
                         "spent, and it carries those changes - so write them down.";
    }

    private void OnOpenFolder(object? sender, RoutedEventArgs e)
    {
        var folder = OutputBox.Text;
        // A blank box does nothing. The button is disabled in that case anyway by
        // UpdateOutputActions.
        if (string.IsNullOrWhiteSpace(folder)) return;

        try
        {
            // Create it first, so the button works before the first file has been written and not only after.
            Directory.CreateDirectory(folder);
            Shell.Open(folder);
        }
        catch (Exception error)
        {
            SupportLog.Failure("opening the output folder", error);
            // The status text still gives the folder path, so it can be found by hand.
            StatusText.Text = $"The output folder could not be opened ({error.Message}). It is {folder}.";
        }
    }

    private void UpdateOutputActions()
    {
        // Mirrors the blank check in OnOpenFolder.
        OpenFolderButton.IsEnabled = !string.IsNullOrWhiteSpace(OutputBox.Text);
    }

    private void ApplyControlNumbers()
    {
        // Three states, each with its own background: grey with the button disabled when there is
        // no identity, amber when no number is stored, and green showing the next number.
        var numbers = _session.Identity is { } identity
            ? _numbers.Read(identity)
            : null;

        if (_session.Identity is not { } active)
        {
            NumbersText.Text = "Numbering starts once a provider file is loaded";
            NumbersDetail.Text = "Import a workbook on the first tab. The sequence belongs to the provider and payer named in that provider file.";
            NumbersButton.Content = "Set numbering";
            NumbersButton.IsEnabled = false;
            NumbersPanel.Background = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5));
            return;
        }

        NumbersButton.IsEnabled = true;
        // With no stored number UpdateGateState also keeps Generate disabled, so the amber prompt
        // is the way forward.
        if (numbers is null)
        {
            NumbersText.Text = "This computer does not know where the numbering has reached";
            NumbersDetail.Text = $"Every file sent for {active.ProviderId} carries a number one higher than the last. Enter the number from the file most recently submitted, and this computer will carry on from there. No file can be produced until it is set.";
            NumbersButton.Content = "Set the number...";
            NumbersPanel.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF8, 0xE1));
            return;
        }

        // Next().Interchange is shown as the coming number, while Interchange alone is the last
        // one recorded.
        NumbersText.Text = $"The next file will be number {numbers.Next().Interchange}";
        NumbersDetail.Text = $"The last one recorded for {active.ProviderId} was {numbers.Interchange}. " +
                             $"Kept in {_numbers.Location}.";
        NumbersButton.Content = "Correct...";
        NumbersPanel.Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9));
    }

    /// <summary>
    /// Falls back to an identity built from the single provider's submitter id and the Minnesota
    /// DHS payer. This lets history and numbering open before a workbook is imported, but only on a
    /// computer billing for exactly one provider.
    /// </summary>
    private SubmissionIdentity? CurrentIdentity() =>
        _session.Identity
        ?? (OnlyProvider() is { } provider
            ? new SubmissionIdentity(provider.SubmitterId, Payer.MinnesotaDhs.Id)
            : null);

    /// <summary>
    /// The provider this computer bills for, when it bills for exactly one.
    /// </summary>
    private BillingProvider? OnlyProvider() =>
        _store.Load()?.ProviderList is { Count: 1 } list ? list[0] : null;

    private BillingProvider? CurrentProvider() => _session.Provider ?? OnlyProvider();

    /// <summary>
    /// Used only to choose the wording when no identity can be found.
    /// </summary>
    private bool BillsForSeveral => (_store.Load()?.ProviderList.Count ?? 0) > 1;

    private async void OnOpenHistory(object? sender, RoutedEventArgs e) =>
        await OpenHistoryAsync();

    /// <summary>
    /// at is passed through to the history window, for example from a bookmark when screens are
    /// reopened after an unlock.
    /// </summary>
    private async Task OpenHistoryAsync(string? at = null)
    {
        if (CurrentIdentity() is not { } identity)
        {
            await Dialogs.ShowAsync(this, BillsForSeveral
                ? "Each provider has its own numbering, and this computer bills for more than one. Import a workbook and choose which provider it is for, then open this again."
                : "This computer has no billing details yet, so there is no sequence to show. An administrator enters " +
                  "them in Core, and they reach this computer the next time it checks in.", "Batch Billing", DialogButtons.OK, DialogIcon.Information);
            return;
        }

        // The window is awaited, so the check below runs only after it has closed.
        var window = new BatchHistoryWindow(_history, identity, at);
        await BatchBilling.App.Screens.ShowTracked(window, this, LockScreen.BatchHistory);

        // Unresolving a batch frees its numbers.
        if (!window.Changed) return;
        // Runs only when the window reports a change.
        ReclaimControlNumbers(identity);
        UpdateTotals();
    }

    private async void OnEditControlNumbers(object? sender, RoutedEventArgs e) =>
        await OpenControlNumbersAsync();

    private async Task OpenControlNumbersAsync()
    {
        if (CurrentIdentity() is not { } identity)
        {
            await Dialogs.ShowAsync(this, BillsForSeveral
                ? "Each provider has its own numbering, and this computer bills for more than one. Import a workbook and choose which provider it is for, then correct the number for that provider."
                : "This computer has no billing details yet, so there is no sequence to correct. An administrator enters " +
                  "them in Core, and they reach this computer the next time it checks in.", "Batch Billing", DialogButtons.OK, DialogIcon.Information);
            return;
        }

        // A number below one already issued would regenerate a file that was generated before.
        int? lowestAllowed = BatchHistory.FloorFor(_history.All, identity) is { } floor ? floor - 1 : 0;

        var dialog = new ControlNumberWindow(identity, _numbers.Read(identity), lowestAllowed);
        var saved = await BatchBilling.App.Screens.ShowTracked<bool?>(dialog, this, LockScreen.ControlNumbers);
        // Nothing changes if the dialog was not saved or gave no number.
        if (!saved.GetValueOrDefault() || dialog.LastSubmitted is not { } number) return;

        try
        {
            // Seed gets the same lower bound. If it throws, the message is shown as a warning and
            // the panel and gate are left as they were.
            new ControlNumberAllocator(_numbers).Seed(identity, number, lowestAllowed);
        }
        catch (Exception error)
        {
            await Dialogs.ShowAsync(this, error.Message, "Batch Billing", DialogButtons.OK, DialogIcon.Warning);
            return;
        }

        // The next file is always one above the number entered.
        StatusText.Text = $"Numbering set. The next file will be {number + 1}.";
        ApplyControlNumbers();
        UpdateGateState();
    }

    private void UpdateGateState()
    {
        ApplyControlNumbers();
        // The panel is refreshed first, so what it shows matches the gate decision below.
        var allowed = _entitlement.Allows(Capability.Generate);

        // A number is issued into the shared record, so the records have to be reachable before
        // Generate is offered.
        var recordsReachable = _records.Problem is null;
        bool numbered;
        // Numbering is only checked when the records are reachable; otherwise it counts as not
        // numbered.
        if (recordsReachable && _session.Identity is { } identity)
            numbered = _numbers.Read(identity) is not null;
        else
            numbered = false;

        var hasContent = _session.IsValid && _session.LineCount > 0;

        // Generate needs all four conditions. The tooltip checks them in the order registration,
        // records, content, numbering, and a null tooltip clears it when the button is enabled.
        GenerateButton.IsEnabled = allowed && hasContent && numbered && recordsReachable;
        ToolTip.SetTip(GenerateButton, !allowed
            ? "Renew the registration in Core to produce new claim files."
            : !recordsReachable
                ? $"The records at {_records.Settings.Describe()} cannot be reached, so a submission number cannot be issued. Check the connection in Settings."
            : !hasContent
                ? "Import a workbook with no blocking problems first."
                : !numbered
                    ? "Record the last submitted batch number before generating."
                    : null);
    }

    // --- Idling at unlocked ------------------------------------------------

    /// <summary>
    /// There is no local override of the idle timeout, so this is always <c>null</c>.
    /// </summary>
    private static TimeSpan? IdleOverride() => null;

    private void StartIdleLock()
    {
        // Without a vault there is nothing to lock, so no idle policy or timer is set up.
        if (_vault is null) return;

        _idle = new IdleLockPolicy(DateTimeOffset.UtcNow, IdleOverride());
        OperatorActivity.Watch(this);
        OperatorActivity.Happened += OnActivity;

        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // The tick discards the returned task. LockAsync's own guards stop a second lock while one
        // is showing.
        _idleTimer.Tick += (_, _) => _ = LockIfIdleAsync();
        _idleTimer.Start();

        // Stopping the timer and detaching the handler means nothing keeps calling into the closed
        // window.
        Closed += (_, _) =>
        {
            _idleTimer?.Stop();
            OperatorActivity.Happened -= OnActivity;

            // Close the gate behind the window too, so nothing is left holding the key in memory.
            _vault?.Lock();
        };
    }

    /// <summary>
    /// Each reported activity restarts the idle clock.
    /// </summary>
    private void OnActivity() => _idle?.Touched(DateTimeOffset.UtcNow);

    private async Task LockIfIdleAsync()
    {
        if (_idle == null || !_idle.ShouldLock(DateTimeOffset.UtcNow)) return;
        await LockAsync("Locked after being left idle.");
    }

    /// <summary>
    /// Closes the gate, covers every open window, and holds them until the passphrase is given again.
    /// The screens that were open are reopened once it is.
    /// </summary>
    private async Task LockAsync(string why)
    {
        // Returns early when there is no policy or vault, when the vault is already locked, or
        // when a lock is already in progress. Later timer ticks therefore do nothing while the
        // prompt is up.
        if (_idle == null || _vault is null || !_vault.IsUnlocked || _idle.IsLocked) return;

        // The screens that were open, so they can be reopened once unlocked.
        var bookmarks = OperatorActivity.Bookmarks();

        // The order is: mark locked in the policy and in OperatorActivity, lock the vault, log the
        // reason, then cover the windows.
        _idle.MarkLocked();
        OperatorActivity.MarkLocked();
        _vault.Lock();
        SupportLog.Write(why);

        OperatorActivity.CoverAll();

        // Let the covers appear before the prompt.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);

        // Each pass shows a new prompt over the frontmost window, falling back to this one.
        while (true)
        {
            var unlock = new UnlockWindow(_vault, true);
            try
            {
                await BatchBilling.App.Screens.ShowTracked(unlock, OperatorActivity.Frontmost() ?? this);
            }
            catch (Exception error)
            {
                SupportLog.Failure("showing the passphrase prompt after an idle lock", error);
                // If the prompt cannot be shown, the main window closes rather than staying
                // covered with no way in.
                Close();
                return;
            }

            // Only a successful unlock leaves the loop.
            if (unlock.Unlocked) break;

            if (unlock.WantsToClose)
            {
                Close();
                return;
            }

            // The covers stay up until the operator asks to try again.
            await WaitForRetryAsync();
        }

        // Undone in reverse order: activity, then the policy clock, then the covers.
        OperatorActivity.MarkUnlocked();
        _idle.MarkUnlocked(DateTimeOffset.UtcNow);
        OperatorActivity.UncoverAll();

        // Screens come back only after the covers are removed.
        await ReopenAsync(bookmarks);
    }

    private async Task WaitForRetryAsync()
    {
        // Each wait gets a new completion source. The finally block detaches the handler and
        // clears the field, so a retry click arriving later finds null and does nothing.
        _retry = new TaskCompletionSource();
        WindowCover.RetryRequested += OnRetryRequested;
        try
        {
            await _retry.Task;
        }
        finally
        {
            WindowCover.RetryRequested -= OnRetryRequested;
            _retry = null;
        }
    }

    /// <summary>
    /// TrySetResult ignores repeated clicks once the wait has completed.
    /// </summary>
    private void OnRetryRequested() => _retry?.TrySetResult();

    private async Task ReopenAsync(IReadOnlyList<LockBookmark> bookmarks)
    {
        // A screen that is still open is not opened again.
        var open = OperatorActivity.OpenScreens();

        // The open-screen snapshot is taken once. Screens are reopened one at a time in bookmark
        // order, and each is awaited.
        foreach (var mark in bookmarks)
        {
            if (open.Contains(mark.Screen)) continue;

            try
            {
                switch (mark.Screen)
                {
                    case LockScreen.Register:
                        await OpenRegisterAsync(mark.At);
                        break;
                    case LockScreen.ClientUnits:
                        await OpenUnitsAsync(mark.At);
                        break;
                    case LockScreen.BatchHistory:
                        await OpenHistoryAsync(mark.At);
                        break;
                    case LockScreen.ControlNumbers:
                        // Control numbers and settings reopen without a remembered position.
                        await OpenControlNumbersAsync();
                        break;
                    case LockScreen.Settings:
                        await OpenSettingsAsync();
                        break;
                    case LockScreen.RateBuilder:
                        await OpenRateBuilderAsync(mark.At);
                        break;
                }
            }
            catch (Exception error)
            {
                // A screen that fails to reopen is logged and skipped, and the rest are still
                // reopened.
                SupportLog.Failure($"reopening {mark.Screen} after an unlock", error);
            }
        }
    }
}
