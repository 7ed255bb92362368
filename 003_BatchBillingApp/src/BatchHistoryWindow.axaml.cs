/*
 * Reads every batch record from the history store, narrows them with BatchHistory.For to the given
 * submission identity, and wraps each as a Row for the grid. Selecting a row enables the four
 * status buttons and explains the row from its IsSpent flag; with no selection the text comes from
 * BatchHistory.FloorFor instead. A status button writes through the store's SetStatus and, on
 * success, sets Changed and reloads. Each reload rebuilds the grid, the selection and the text
 * from the store rather than editing rows in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.App
{
    /// <summary>
    /// Lists the files this computer has produced and lets the user record what happened to
    /// each one: submitted, accepted, rejected by the payer, or never sent. Those marks decide
    /// how low the control number sequence may go, and the window explains that for the
    /// selected file or, with nothing selected, for the history as a whole.
    /// </summary>
    public partial class BatchHistoryWindow : Window, ILockBookmarkable
    {
        private readonly IBatchHistoryStore _history;
        private readonly SubmissionIdentity _identity;
        /// <summary>
        /// Bookmark text given at construction; it never changes, so every reload reselects the
        /// file it names, not the row the user last picked.
        /// </summary>
        private readonly string _at;

        public BatchHistoryWindow(IBatchHistoryStore history, SubmissionIdentity identity,
                                  string at = null)
        {
            InitializeComponent();

            _history = history;
            _identity = identity;
            _at = at;

            Load();
        }

        /// <summary>
        /// Bookmark writes the selected control number under this key and Reselect reads it back
        /// under the same key.
        /// </summary>
        internal const string BatchKey = "batch";

        /// <summary>
        /// Written with the invariant culture so that Reselect's invariant parse reads back the
        /// same number.
        /// </summary>
        public string Bookmark() => BookmarkText.Write(
            (BatchKey, (Grid.SelectedItem as Row)?.ControlNumber.ToString(
                CultureInfo.InvariantCulture)));

        /// <summary>True once the status of any file has been changed here.</summary>
        public bool Changed { get; private set; }

        private void Load()
        {
            // Rows are built fresh from the store each time, so a status changed through Mark
            // shows up only through this reload.
            var rows = BatchHistory.For(_history.All, _identity).Select(b => new Row(b)).ToList();

            Grid.ItemsSource = rows;
            // Exactly one of the grid and the empty-history text is visible at a time.
            Grid.IsVisible = rows.Count > 0;
            EmptyText.IsVisible = rows.Count == 0;
            // Runs before Describe so that the explanation and the button states match the
            // restored selection.
            Reselect(rows);
            Describe();
        }

        /// <summary>Selects the file recorded in the bookmark the window was opened with.</summary>
        private void Reselect(IReadOnlyList<Row> rows)
        {
            var remembered = BookmarkText.Value(_at, BatchKey);
            if (remembered == null) return;

            // A bookmark value that is not an integer leaves the selection alone; a number that
            // matches no row sets the selection to null.
            if (!int.TryParse(remembered, NumberStyles.Integer, CultureInfo.InvariantCulture,
                              out var number))
            {
                return;
            }

            Grid.SelectedItem = rows.FirstOrDefault(r => r.ControlNumber == number);
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => Describe();

        /// <summary>Enables the buttons for the selected file and explains how it bears on the
        /// control number sequence, or, with nothing selected, where the sequence now stands.</summary>
        private void Describe()
        {
            var row = Grid.SelectedItem as Row;
            var any = row != null;

            SubmittedButton.IsEnabled  = any;
            AcceptedButton.IsEnabled   = any;
            RejectedButton.IsEnabled   = any;
            NeverSentButton.IsEnabled  = any;

            if (row == null)
            {
                // Going by the message below, if the highest number actually sent is 41, the floor
                // shown is 42.
                var floor = BatchHistory.FloorFor(_history.All, _identity);
                SelectionText.Text = floor is null
                    ? "Nothing here has been submitted, so the control number may be set to anything."
                    : $"The sequence cannot go below {floor} — that is one past the highest number "
                      + "actually sent.";
                return;
            }

            // For example, a spent row numbered 57 reports that the sequence cannot be set below
            // 58.
            SelectionText.Text = row.Batch.IsSpent
                ? $"{row.ControlNumber} counts as sent, so the sequence cannot be set below "
                  + $"{row.ControlNumber + 1} while it says so."
                : $"{row.ControlNumber} is not counted as sent, so it does not hold the sequence up.";
        }

        private void OnMarkSubmitted(object sender, RoutedEventArgs e) => Mark(BatchStatus.Submitted, null);

        private void OnMarkAccepted(object sender, RoutedEventArgs e) => Mark(BatchStatus.Accepted, null);

        private void OnMarkRejected(object sender, RoutedEventArgs e) => Mark(
            BatchStatus.Rejected,
            "The payer refused this file, so its number was never accepted and may be used again. "
            + "Generating again will normally just take the next number, which is also fine — "
            + "the numbers have to rise, not to run consecutively.");

        private void OnMarkNeverSent(object sender, RoutedEventArgs e) => Mark(
            BatchStatus.NeverSent,
            "This file will be treated as though it never existed for the purposes of the control "
            + "number. Only say this if you are sure it was not sent — a number the payer has "
            + "already accepted comes back rejected if it is used twice.");

        /// <summary>
        /// A null warning, as with Submitted and Accepted, applies the status at once without
        /// asking for confirmation.
        /// </summary>
        private async void Mark(BatchStatus status, string warning)
        {
            if (Grid.SelectedItem is not Row row) return;

            if (warning is not null)
            {
                // For Rejected on file 57 the question reads "Mark file 57 as rejected by the
                // payer?", followed by a blank line and then the warning.
                var result = await Dialogs.ShowAsync(
                    this,
                    $"Mark file {row.ControlNumber} as {Label(status).ToLowerInvariant()}?"
                    + Environment.NewLine + Environment.NewLine + warning,
                    "Batch Billing",
                    DialogButtons.OKCancel,
                    DialogIcon.Warning);

                if (result != DialogResult.OK) return;
            }

            // If the store reports failure, nothing is reloaded and Changed keeps its previous
            // value.
            if (!_history.SetStatus(row.Batch.Id, status)) return;

            Changed = true;
            Load();
        }

        /// <summary>
        /// Any status not listed falls back to its enum name, so a new value still gets some label.
        /// </summary>
        private static string Label(BatchStatus status) => status switch
        {
            BatchStatus.Produced  => "Produced",
            BatchStatus.Submitted => "Submitted",
            BatchStatus.Accepted  => "Accepted",
            BatchStatus.Rejected  => "Rejected by the payer",
            BatchStatus.NeverSent => "Never sent",
            _                     => status.ToString(),
        };

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        /// <summary>One row of the history as the grid shows it.</summary>
        private sealed class Row
        {
            public Row(BatchRecord batch) => Batch = batch;

            public BatchRecord Batch { get; }
            public int ControlNumber => Batch.ControlNumber;
            /// <summary>
            /// Stored in UTC and shown in local time; the month abbreviation follows the current
            /// culture.
            /// </summary>
            public string Produced => Batch.GeneratedUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm");
            /// <summary>
            /// The test marker is added for display only; the record's file name is left unchanged.
            /// </summary>
            public string FileName => Batch.IsTest ? Batch.FileName + "  (test)" : Batch.FileName;
            public int Claims => Batch.Claims;
            public string Total => Money.Format(Batch.Total);
            public string Status => BatchHistoryWindow.Label(Batch.Status);
        }
    }
}
