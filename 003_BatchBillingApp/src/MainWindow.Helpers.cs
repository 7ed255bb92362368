/*
 * Helpers for the main billing window that turn register notes and validation failures into
 * problem rows, and supply small predicates for filtering preview rows, providers and combo items.
 * The same file builds the preview grid's group header and its tick-box cell in code. The
 * number-reuse check reads the last stored control number for the session's identity and asks
 * about each month in turn, stopping at the first refusal. The update handler runs a check-in and
 * then an update check, and reports both results together in the status text.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BatchBilling.App.Registration;
using BatchBilling.App.Update;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Preview;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.App;

public partial class MainWindow : Window
{
    /// <summary>A register note as a problem row: nothing is billed for the client it names.</summary>
    private static ProblemRow ProblemFromNote(RegisterNote note) =>
        new(note.ClientName, string.Empty, "#" + note.ClientId, note.Message, "Nothing billed");

    /// <summary>
    /// Only blocking failures count as errors; every other severity is shown as a warning.
    /// </summary>
    private static bool IsError(ValidationFailure failure) => failure.Severity == Severity.Blocking;

    private static bool IsExcluded(PreviewRow row) => !row.Included;

    private static bool IsIncluded(PreviewRow row) => row.Included;

    private static Func<BillingProvider, bool> HasSubmitterId(string submitterId) =>
        provider => provider.SubmitterId == submitterId;

    /// <summary>
    /// Matches an item whose Tag string equals the enum member's name; items without a string Tag
    /// never match.
    /// </summary>
    private static bool IsItemFor<T>(ComboBoxItem item, T value) where T : struct, Enum =>
        item.Tag as string == value.ToString();

    /// <summary>A validation failure as a problem row, saying whether the line is left out of billing.</summary>
    private ProblemRow ProblemFromFailure(ValidationFailure failure, HashSet<ValidationFailure> skipped)
    {
        string row = _session.DescribeRow(failure.RowNumber);
        // Register rows have no spreadsheet column, so the column stays blank for them. Otherwise
        // the failure's column number is printed in invariant culture, or left blank when it has
        // none.
        string column = _session.IsFromRegister
            ? string.Empty
            : failure.Column?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // The order of the tests matters. A skipped failure reads "Not billed" even when it is
        // blocking, and only failures that are not skipped are split into "Must fix" or "Warning".
        string outcome = skipped.Contains(failure) ? "Not billed"
            : failure.Severity == Severity.Blocking ? "Must fix"
            : "Warning";
        return new ProblemRow(row, column, failure.Field, failure.Message, outcome);
    }

    /// <summary>
    /// Asks, month by month, for consent to reuse control numbers that have already been produced.
    /// True when there is nothing to ask about or every month was agreed.
    /// </summary>
    private async Task<bool> ConfirmNumberReuseForAllMonths()
    {
        if (_session.Identity is not { } identity) return true;

        // The next number is one past the last stored transaction set. A null read or a null
        // TransactionSet leaves it null, and then there is nothing to confirm.
        int? next = _numbers.Read(identity)?.TransactionSet + 1;
        if (next is not { } first) return true;

        // At least one month is asked about even when Months is empty. Month i checks number first
        // + i; for example, a last stored value of 41 with three months asks about 42, 43 and 44.
        for (int month = 0; month < Math.Max(_session.Months.Count, 1); month++)
        {
            if (!await ConfirmNumberReuse(identity, first + month))
                return false;
        }
        return true;
    }

    private async void ApplyReasonFromMenu(object? sender, RoutedEventArgs e)
    {
        // Only menu items whose Tag holds a StrikeReason do anything; that reason is applied to
        // the currently selected rows.
        if (sender is MenuItem { Tag: StrikeReason reason })
            await ApplyReasonAsync(SelectedRows(), reason);
    }

    private async void OnCheckForUpdates(object? sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole run, so a second click cannot start an
        // overlapping check or install. The finally block re-enables it even if something throws.
        UpdateButton.IsEnabled = false;
        try
        {
            // Once an update is known, a click installs it instead of checking again.
            if (_availableUpdate != null)
            {
                await InstallUpdateAsync(_availableUpdate);
                return;
            }

            StatusText.Text = "Checking...";
            var checkIn = await new CheckInClient(null).CheckInAsync(_store, _history, CancellationToken.None);
            // Entitlement is reloaded after any check-in that did not fail, including one that
            // reports a revocation.
            if (checkIn.Outcome != CheckInOutcome.Failed)
                ReloadEntitlement();

            var check = await new UpdateService(null).CheckAsync(CancellationToken.None);
            if (check.IsAvailable)
            {
                await OfferAsync(check.Update);
                StatusText.Text = "Version " + check.Update.Version + " is available. Click to install it.";
                return;
            }

            // A failed update check outranks the check-in result. Only when the software is up to
            // date does the message describe the check-in outcome.
            StatusText.Text = check.Outcome != UpdateCheckOutcome.UpToDate
                ? "The update service could not be reached: " + check.Error
                : checkIn.Outcome switch
                {
                    CheckInOutcome.Revoked => checkIn.Message ?? "This installation has been switched off.",
                    CheckInOutcome.Failed => "This is the latest version. The license could not be confirmed: " + checkIn.Message,
                    _ => "This is the latest version, and the license is current.",
                };
        }
        finally
        {
            UpdateButton.IsEnabled = true;
        }
    }

    /// <summary>The header above each group of preview rows: an expander, the group's label and its summary.</summary>
    private static readonly FuncControlTemplate GroupHeaderTemplate = new((_, scope) =>
    {
        var expander = new ToggleButton
        {
            Name = "PART_ExpanderButton",
            Width = 22,
            Height = 22,
            Margin = new Thickness(6, 0, 2, 0),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
        };
        // Registering the toggle under its part name in the template's name scope lets the group
        // header find it as its expander button.
        expander.RegisterInNameScope(scope);

        var label = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // These bindings resolve against the group, whose Key supplies Label and Summary.
        label.Bind(TextBlock.TextProperty, new Binding("Key.Label"));

        var summary = new TextBlock
        {
            Margin = new Thickness(16, 0, 0, 0),
            Foreground = new ImmutableSolidColorBrush(0xFF444444),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily(MonospaceFonts),
        };
        summary.Bind(TextBlock.TextProperty, new Binding("Key.Summary"));

        return new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFEDF3F8),
            BorderBrush = new ImmutableSolidColorBrush(0xFFD5DDE5),
            BorderThickness = new Thickness(0, 0, 0, 1),
            MinHeight = 30,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { expander, label, summary },
            },
        };
    });

    /// <summary>The cell that ticks a preview row in or out of billing.</summary>
    private static readonly FuncDataTemplate<object> IncludedCellTemplate = new((_, _) =>
    {
        var check = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The binding is two-way, so unticking writes back to the row's Included flag, which
        // IsIncluded and IsExcluded then read.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("Included") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(check, "Untick a day that was not served.");
        return check;
    });
}
