/*
 * A dialog collects the control number of the last file submitted and shows the next number that
 * follows from it. The constructor prefills the existing transaction-set number and runs Update
 * once. After that, each edit and each checkbox change runs Update again, which rewrites the hint
 * and warning and decides whether Save is enabled. Save parses the number again into LastSubmitted
 * and closes with true, while Cancel closes with no result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using BatchBilling.Mapper.Envelope;
using System.Globalization;

namespace BatchBilling.App;

/// <summary>
/// Where the interchange sequence has already reached, typed once by someone who has
/// read the number off a file that was actually submitted.
/// </summary>
public partial class ControlNumberWindow : Window
{
    /// <summary>
    /// The transaction-set number already recorded, or null when there is none. An entry below it
    /// shows a warning but can still be saved.
    /// </summary>
    readonly int? _existing;
    /// <summary>
    /// An entry below this floor is refused outright and keeps Save disabled.
    /// </summary>
    readonly int? _lowestAllowed;

    public int? LastSubmitted { get; private set; }

    public ControlNumberWindow(SubmissionIdentity identity, ControlNumbers? existing, int? lowestAllowed = null)
    {
        InitializeComponent();

        _existing = existing?.TransactionSet;
        _lowestAllowed = lowestAllowed;
        Headline.Text = existing is null
            ? "Where has this sequence reached?"
            : "Correct the control number";
        NumberLabel.Text = existing is null
            ? $"Control number of the last file submitted for {identity.ProviderId}"
            : $"Last file submitted for {identity.ProviderId} — currently recorded as {_existing}";

        if (_existing is not null)
            NumberBox.Text = _existing.Value.ToString(CultureInfo.InvariantCulture);

        NumberBox.Focus();
        NumberBox.SelectAll();
        // This first call makes the prefilled value's hint, any warning and the disabled Save show
        // before the user edits anything.
        Update();
    }

    void OnNumberChanged(object? sender, RoutedEventArgs e) => Update();
    void OnConfirmChanged(object? sender, RoutedEventArgs e) => Update();

    void Update()
    {
        var entered = Parse();

        NextText.Text = entered is null
            ? "Enter the number from the last file that was sent."
            : $"The next file this computer produces will be {entered.Value + 1}.";

        bool refusesRollback = entered is not null && _lowestAllowed is { } low && entered.Value < low;
        // goingBack excludes refusesRollback, so only one warning applies. With existing 50 and
        // floor 41, an entry of 45 warns but can be saved, while 40 is refused.
        bool goingBack = entered is not null && _existing is not null && entered.Value < _existing.Value && !refusesRollback;

        WarningText.IsVisible = refusesRollback || goingBack;
        WarningText.Text =
            refusesRollback ? $"File {_lowestAllowed + 1} is recorded as submitted. Going back to {entered} would re-issue a number the payer has been given, so it cannot be saved. If that file was never actually sent, mark it so under History on the previous screen." :
            goingBack ? $"This computer has issued {_existing}, and its history shows nothing recorded as submitted at or above {entered}. Going back is allowed on your word alone — if any of those files did go to the payer, this file comes back rejected." :
            string.Empty;

        // IsChecked is nullable, so only a real true counts as confirmation.
        SaveButton.IsEnabled = entered is not null && !refusesRollback && ConfirmBox.IsChecked == true;
    }

    int? Parse()
    {
        // No sign, spaces or decimals.
        if (!int.TryParse(NumberBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            || n < 1)                         // zero is never a valid control number
            return null;
        return n;
    }

    void OnSave(object? sender, RoutedEventArgs e)
    {
        // A null parse leaves the window open with LastSubmitted unset.
        LastSubmitted = Parse();
        if (LastSubmitted is null)
            return;

        Close(true);
    }

    void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
