using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BatchBilling.Data;
using BatchBilling.Data.Security;

namespace BatchBilling.App;

/// <summary>
/// Two steps rather than one, because there is no way back in without the second thing it
/// produces, so it must be shown clearly, offered to be copied and printed, and then cannot be
/// brought back unchanged.
/// </summary>
public partial class EnrollVaultWindow : Window
{
    private readonly VaultGate _gate;
    private string? _recoveryCode;

    /// <summary>True once a passphrase has been accepted and the code acknowledged.</summary>
    public bool Enrolled { get; private set; }

    public EnrollVaultWindow(VaultGate gate)
    {
        InitializeComponent();
        _gate = gate;
    }

    /// <summary>
    /// The current step is read from which panel is visible, so OnNext and the panels cannot
    /// disagree.
    /// </summary>
    private bool OnRecoveryStep => RecoveryStep.IsVisible;

    private void OnPassphraseChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        var problem = PassphraseProblem;
        var passphrase = Passphrase.Text ?? string.Empty;
        var confirmation = Confirm.Text ?? string.Empty;

        // Tell someone about a mismatch only once they can see it could still become one — a
        // complaint about two fields nobody has written in yet is just noise.
        if (passphrase.Length > 0 && passphrase.Length < 8)
        {
            // The length check runs first, so a seven-character entry reports length even if
            // Confirm differs.
            problem.Text = "A little longer, please — at least eight characters.";
            NextButton.IsEnabled = false;
            return;
        }
        if (confirmation.Length > 0 && passphrase != confirmation)
        {
            problem.Text = "The two do not match.";
            NextButton.IsEnabled = false;
            return;
        }

        problem.Text = string.Empty;
        // Both conditions are needed: "abcdefgh" in both boxes enables Continue, but "abcdefg" in
        // both does not.
        NextButton.IsEnabled = passphrase.Length >= 8 && passphrase == confirmation;
    }

    private void OnTypedCodeChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        // Before enrolment _recoveryCode is null, so nothing typed can match.
        var matches = _recoveryCode is not null
            && RecoveryCode.Normalize(TypedCode.Text) == RecoveryCode.Normalize(_recoveryCode);

        // Flag a wrong code only once something has been typed — an empty box is not wrong, it
        // is just not finished.
        RecoveryProblem.Text = string.IsNullOrWhiteSpace(TypedCode.Text) || matches
            ? string.Empty
            : "That is not the code above. Check what you wrote down.";
        NextButton.IsEnabled = matches;
    }

    private async void OnCopyCode(object? sender, RoutedEventArgs e)
    {
        // Clipboard can be null when the platform offers none, and then Copy does nothing.
        if (_recoveryCode is null || Clipboard is null) return;
        await Clipboard.SetTextAsync(_recoveryCode);
        CopyNote.Text = "Copied. Paste it somewhere safe, then type it below from what you wrote.";
    }

    private async void OnPrintCode(object? sender, RoutedEventArgs e)
    {
        if (_recoveryCode is null) return;
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Batch Billing recovery code.txt");

            await File.WriteAllTextAsync(path,
                "BATCH BILLING RECOVERY CODE" + Environment.NewLine + Environment.NewLine
                + "PRINT THIS AND THEN DELETE THIS FILE. It is not protected, and a copy of it left " +
                  "on this computer defeats the point of having one." + Environment.NewLine + Environment.NewLine
                + _recoveryCode + Environment.NewLine + Environment.NewLine
                + "This is the only way back into Batch Billing's records if the passphrase is " +
                  "forgotten. DalroTro does not have a copy and cannot recover them without it." + Environment.NewLine);

            // Opens the saved file so the user can print it from the default viewer.
            Shell.Open(path);
            CopyNote.Text = "Saved to your desktop. Print it, then delete the file.";
        }
        catch (Exception ex)
        {
            // A write or open failure is shown beside the buttons and leaves the step unchanged.
            CopyNote.Text = $"That could not be saved. {ex.Message}";
        }
    }

    private async void OnNext(object? sender, RoutedEventArgs e)
    {
        if (!OnRecoveryStep)
        {
            // Enrolment happens here, on leaving the passphrase step. After this the code exists
            // only in _recoveryCode and on screen.
            var result = _gate.Enroll(Passphrase.Text ?? string.Empty, DateTimeOffset.UtcNow);
            // On failure the window stays on the passphrase step, so the user can try again.
            if (!result.Ok || result.RecoveryCode is null)
            {
                Status.Text = "This computer's records could not be protected. Nothing has been changed.";
                return;
            }

            _recoveryCode = result.RecoveryCode;
            CodeText.Text = _recoveryCode;

            PassphraseStep.IsVisible = false;
            RecoveryStep.IsVisible = true;
            BackButton.IsVisible = false;
            NextButton.Content = "Finish";
            // Finish stays disabled until OnTypedCodeChanged sees a matching code.
            NextButton.IsEnabled = false;
            Status.Text = string.Empty;
            return;
        }

        // Checked again here, not just in the text handler, so Finish never completes with a code
        // that differs. Normalize on both sides makes capitals, hyphens and spaces irrelevant, as
        // the window tells the user.
        if (RecoveryCode.Normalize(TypedCode.Text) != RecoveryCode.Normalize(_recoveryCode!)) return;

        Enrolled = true;

        // Say what they are now holding: the code above is the only way back in.
        await Dialogs.InfoAsync(this,
            "Your records are now encrypted. Keep the recovery code somewhere away from this " +
            "computer — it is the only way back in if the passphrase is forgotten.",
            "Batch Billing");

        Close();
    }

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        PassphraseStep.IsVisible = true;
        RecoveryStep.IsVisible = false;
        BackButton.IsVisible = false;
        NextButton.Content = "Continue";
        // Re-evaluates Continue from whatever the fields still hold. The handler never reads its
        // event args, so null is passed.
        OnPassphraseChanged(sender, null!);
    }
}
