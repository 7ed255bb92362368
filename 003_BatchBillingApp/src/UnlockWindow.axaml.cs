using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BatchBilling.Data.Security;

namespace BatchBilling.App;

/// <summary>
/// The front door on a locked PC: type the passphrase, and Batch Billing opens. Can also appear in the middle of a
/// session (<c>reLock</c>) when the application has locked itself after being left alone - <see cref="WantsToClose"/>
/// tells the shell whether the person let go of it or just closed it.
/// </summary>
public partial class UnlockWindow : Window, ILockExempt
{
    private readonly VaultGate _gate;
    private readonly bool _reLock;

    public bool Unlocked { get; private set; }
    public bool WantsToClose { get; private set; }

    public UnlockWindow(VaultGate gate, bool reLock = false)
    {
        InitializeComponent();
        _gate = gate;
        _reLock = reLock;

        if (reLock)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Topmost = true;
            Explanation.Text =
                "Batch Billing was left for a while, so it locked itself. Nothing was closed and nothing you had " +
                "typed has been lost — enter the passphrase to carry on exactly where you left off.";
            CloseButton.Content = "Close Batch Billing";
        }

        // Focus waits for Opened, when the box is on screen and can take it.
        Opened += (_, _) => Passphrase.Focus();
    }

    /// <summary>
    /// The route is taken from which panel is visible, so there is no separate flag to keep in
    /// step.
    /// </summary>
    private bool OnRecovery => RecoveryPanel.IsVisible;

    private void OnSwitchRoute(object? sender, RoutedEventArgs e)
    {
        var recovery = !OnRecovery;
        PassphrasePanel.IsVisible = !recovery;
        RecoveryPanel.IsVisible = recovery;
        SwitchButton.Content = recovery ? "Use the passphrase instead"
                                        : "I do not have the passphrase";
        // Cleared so a message about the other route does not linger.
        Problem.Text = string.Empty;

        if (recovery)
            RecoveryCodeBox.Focus();
        else
            Passphrase.Focus();
    }

    // Enter in either box is the Unlock button.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnUnlock(sender!, e);
    }

    private async void OnUnlock(object? sender, RoutedEventArgs e)
    {
        // Disabled so a second click cannot start a second unlock while one is running; the
        // finally block turns it back on even if the unlock throws.
        UnlockButton.IsEnabled = false;
        Problem.Text = "Working...";

        try
        {
            // Run the unlock off the UI thread so this window stays responsive while it works.
            var recovery = OnRecovery;
            var typed = recovery ? RecoveryCodeBox.Text : Passphrase.Text;
            // The route and text are read here, on the UI thread, before Task.Run, because
            // controls must not be touched from the worker; switching route while it works does
            // not change which unlock runs.
            VaultResult result = await System.Threading.Tasks.Task.Run(() => recovery
                ? _gate.UnlockWithRecoveryCode(typed ?? string.Empty)
                : _gate.UnlockWithPassphrase(typed ?? string.Empty));

            if (result.Ok)
            {
                // Set before Close so whoever handles the window closing already sees the result.
                Unlocked = true;
                Close();
                return;
            }
            Problem.Text = Explain(result.Outcome);
        }
        finally
        {
            UnlockButton.IsEnabled = true;
        }
    }

    // Each outcome gets its own message, because what to do next differs from one to the other.
    private string Explain(UnlockOutcome outcome)
    {
        return outcome switch
        {
            UnlockOutcome.NotEnrolled =>
                "This computer's records have not been set up yet. Close this and start Batch Billing again.",
            UnlockOutcome.Unreadable =>
                "The file that holds the key could not be read. If it has been deleted or replaced, the " +
                "recovery code is the only way in.",
            UnlockOutcome.NoSuchRoute => OnRecovery
                ? "No recovery code was set up on this computer. Use the passphrase."
                : "No passphrase was set up on this computer.",
            _ => OnRecovery
                ? "That code did not open it. Check what you wrote down when this computer was set up."
                : "That did not open it. Check the passphrase, and mind the caps lock.",
        };
    }

    private async void OnClose(object? sender, RoutedEventArgs e)
    {
        // On a first start there is nothing open to lose, so Close closes without asking and
        // WantsToClose stays false.
        if (_reLock)
        {
            // Already locked - closing here closes the whole application, so ask first.
            var confirm = await Dialogs.ShowAsync(this,
                "Close Batch Billing? Anything you had typed and not saved will be lost.",
                "Batch Billing", DialogButtons.YesNo, DialogIcon.Warning, DialogResult.No, evenWhenLocked: true);
            // Anything but Yes, including cancelling the dialog, leaves the window open and
            // WantsToClose false.
            if (confirm != DialogResult.Yes) return;
            // Set before Close so the shell can tell closing the application apart from a plain
            // close.
            WantsToClose = true;
        }
        Close();
    }
}
