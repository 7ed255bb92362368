using System.Globalization;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BatchBilling.App.Registration;
using BatchBilling.App.Session;
using BatchBilling.App.Support;
using BatchBilling.App.Update;
using BatchBilling.Data;
using BatchBilling.Licensing;

namespace BatchBilling.App;

/// <summary>The Help and File menus, the registration banner, sign-in, updates and the window's size.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The least height the preview's chrome keeps above the grid before it scrolls; it also serves as
    /// the problems grid's least height and the narrowest a filter box or Field column gets.
    /// </summary>
    private const double MinimumPreviewChrome = 120;

    private static string RunningVersion => UpdateService.CurrentVersion.ToString(3);

    /// <summary>Re-reads the stored registration, and says on the banner and the Generate gate what it allows.</summary>
    private void ReloadEntitlement()
    {
        // The high-water clock moves forward first, so a clock set back cannot revive an expired registration.
        _store.MarkSeen(DateTimeOffset.UtcNow);
        _entitlement = Entitlement.For(_store.Load());
        var until = _entitlement.ExpiresUtc?.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.CurrentCulture);

        (RegistrationText.Text, RegistrationDetail.Text, LicenseButton.Content) = _entitlement.State switch
        {
            EntitlementState.Valid => ($"Registered until {until}.", "Claim files can be generated on this computer.", "Manage license"),
            EntitlementState.Expired => ($"The registration ran out on {until}.",
                "Renew it in Core to generate claim files again. Everything else still works.", "Renew license"),
            EntitlementState.Revoked => ("This installation's registration has been withdrawn.",
                "If it was moved or set up again elsewhere, enter a new setup code to continue here.", "Manage license"),
            _ => ("This computer is not set up.",
                "Enter the setup code from Core. Until then, claim files cannot be generated.", "Set up this computer..."),
        };
        RegistrationBanner.Background = _entitlement.State == EntitlementState.Valid ? BannerBrush : NoticeBrush;

        UpdateGateState();
    }

    /// <summary>The status bar and the Help menu follow the stored operator session.</summary>
    private void ShowOperator()
    {
        var signedIn = _operators.Load();
        OperatorText.Text = signedIn is null ? "Not signed in" : "Signed in as " + signedIn.Name;
        MenuSignIn.IsVisible = signedIn is null;
        MenuSignOut.IsVisible = signedIn is not null;
    }

    /// <summary>Holds the update for the next click of the update button, which now says it installs it.</summary>
    private Task OfferAsync(UpdateInfo update)
    {
        _availableUpdate = update;
        UpdateButton.Content = "Install version " + update.Version;
        return Task.CompletedTask;
    }

    /// <summary>Downloads, checks and starts the installer, then closes so it can replace the program's files.</summary>
    private async Task InstallUpdateAsync(UpdateInfo update)
    {
        try
        {
            await new UpdateService(null).InstallAsync(update, new Progress<string>(step => StatusText.Text = step));
        }
        catch (Exception error)
        {
            // The offer stays, so the next click tries again.
            SupportLog.Failure("installing version " + update.Version, error);
            StatusText.Text = "Version " + update.Version + " could not be installed: " + error.Message;
            return;
        }

        Close();
    }

    private async void OnEnterSetupCode(object? sender, RoutedEventArgs e)
    {
        var setup = new SetupWindow(_store, new EnrollmentClient());
        await setup.ShowTracked(this);
        // The window stores what Core issued in place of the old registration.
        if (!setup.Enrolled) return;

        ReloadEntitlement();
        StatusText.Text = "This computer is set up.";
    }

    private void OnManageLicense(object? sender, RoutedEventArgs e)
    {
        if (_store.Load() is not { } stored)
        {
            OnEnterSetupCode(sender, e);
            return;
        }

        try
        {
            Shell.Open(stored.Registration.BaseUrl);
        }
        catch (Exception error)
        {
            SupportLog.Failure("opening Core", error);
            StatusText.Text = $"Core could not be opened ({error.Message}). Its address is {stored.Registration.BaseUrl}.";
        }
    }

    private async void OnSignIn(object? sender, RoutedEventArgs e)
    {
        // The sign-in goes through this installation's registration, so there has to be one.
        if (_store.Load() is not { } stored)
        {
            StatusText.Text = "Set this computer up with a setup code before signing in.";
            return;
        }

        var window = new SignInWindow();
        if (!await window.ShowTracked<bool>(this)) return;

        StatusText.Text = "Signing in...";
        var (session, problem) = await new SignInClient().SignInAsync(stored, window.Email, window.Password);
        if (session is null)
        {
            StatusText.Text = "Not signed in. " + problem;
            return;
        }

        _operators.Save(session);
        ShowOperator();
        StatusText.Text = "Signed in as " + session.Name + ".";
    }

    private void OnSignOut(object? sender, RoutedEventArgs e)
    {
        _operators.SignOut();
        ShowOperator();
        StatusText.Text = "Signed out.";
    }

    private void OnOpenLogs(object? sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Logs);
            Shell.Open(AppPaths.Logs);
        }
        catch (Exception error)
        {
            StatusText.Text = $"The logs could not be opened ({error.Message}). They are in {AppPaths.Logs}.";
        }
    }

    /// <summary>
    /// Puts every log into one zip beside the logs folder, shows it, and starts a new mail for the user
    /// to attach it to: a mail link cannot carry an attachment itself.
    /// </summary>
    private void OnEmailSupport(object? sender, RoutedEventArgs e)
    {
        var zip = AppPaths.InShared($"Batch Billing logs {DateTime.Now:yyyy-MM-dd HHmmss}.zip");
        try
        {
            if (!GatherLogs(zip))
            {
                StatusText.Text = "There are no logs to send yet.";
                return;
            }

            StatusText.Text = "The logs are in " + zip + ". Attach it to the new mail.";
            Shell.Reveal(zip);
            Shell.Open("mailto:?subject=" + Uri.EscapeDataString("Batch Billing " + RunningVersion + " logs") +
                       "&body=" + Uri.EscapeDataString("The logs are attached (" + Path.GetFileName(zip) + ")."));
        }
        catch (Exception error)
        {
            SupportLog.Failure("gathering the logs for support", error);
            StatusText.Text = File.Exists(zip)
                ? $"The logs are in {zip}, but the mail could not be started ({error.Message}). Attach the file to a mail to support."
                : $"The logs could not be gathered ({error.Message}). They are in {AppPaths.Logs}.";
        }
    }

    /// <summary>Puts every log file into one zip at <paramref name="zip"/>; false when there are no logs.</summary>
    internal static bool GatherLogs(string zip)
    {
        var logs = Directory.Exists(AppPaths.Logs) ? Directory.GetFiles(AppPaths.Logs) : [];
        if (logs.Length == 0) return false;

        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var log in logs)
        {
            // Shared for writing, since this and other terminals may be writing the log now.
            using var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var entry = archive.CreateEntry(Path.GetFileName(log)).Open();
            source.CopyTo(entry);
        }
        return true;
    }

    private WhatsNewFacts WhatsNew() => new(RunningVersion, ReleaseNotes.Shipped(), _availableUpdate?.Version);

    private async void OnWhatsNew(object? sender, RoutedEventArgs e) =>
        await new WhatsNewWindow(WhatsNew()).ShowTracked(this);

    private async void OnAbout(object? sender, RoutedEventArgs e)
    {
        var providers = _store.Load()?.ProviderList ?? [];
        var mapPath = AppSettings.Load().MapPath;
        var facts = new AboutFacts(
            RunningVersion,
            _availableUpdate is { } update ? $"Version {update.Version} is available." : null,
            RegistrationText.Text ?? string.Empty,
            RegistrationDetail.Text ?? string.Empty,
            providers.Count == 0 ? null : string.Join(", ", providers.Select(p => p.Name)),
            providers.Count == 0 ? null : string.Join(", ", providers.Select(p => p.SubmitterId)),
            _records.Settings.Describe(),
            string.IsNullOrWhiteSpace(mapPath) ? "the standard map" : Path.GetFileName(mapPath),
            string.IsNullOrWhiteSpace(OutputBox.Text) ? "next to the billing data" : OutputBox.Text,
            DiskEncryptionProbe.For(AppPaths.SharedData));
        await new AboutWindow(facts, WhatsNew()).ShowTracked(this);
    }

    /// <summary>
    /// Called from the constructor: once the window is open, says the disk is not encrypted, if it is
    /// not, the first time only. About keeps saying it.
    /// </summary>
    private void WarnAboutDiskOnce() => Opened += OnOpenedWarnAboutDisk;

    private async void OnOpenedWarnAboutDisk(object? sender, EventArgs e)
    {
        Opened -= OnOpenedWarnAboutDisk;
        var settings = AppSettings.Load();
        if (settings.DiskWarningShownUtc is not null || !DiskEncryptionNotice.ShouldWarn(DiskEncryptionProbe.For(AppPaths.SharedData)))
            return;

        // Recorded before it shows, so closing the program over the notice still counts as shown.
        settings.DiskWarningShownUtc = DateTimeOffset.UtcNow;
        settings.Save();
        await Dialogs.ShowAsync(this, DiskEncryptionNotice.Warning(_records.Settings.Describe()), "Batch Billing",
            DialogButtons.OK, DialogIcon.Warning);
    }

    private void OnMenuExit(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Each menu item that repeats a button is enabled, explained and worded as the button is.</summary>
    private void OnMenuOpening(object? sender, RoutedEventArgs e)
    {
        MenuMirror.From(MenuImport, ImportButton);
        MenuMirror.From(MenuGenerate, GenerateButton);
        MenuMirror.From(MenuOpenFolder, OpenFolderButton);
        MenuMirror.From(MenuUpdate, UpdateButton, takeContent: true);
    }

    /// <summary>Opens at the size the window last closed at, where it still fits, or else at a share of the screen.</summary>
    private void ApplyWindowSize()
    {
        if ((Screens.ScreenFromWindow(this) ?? Screens.Primary) is not { } screen) return;

        var area = screen.WorkingArea;
        var settings = AppSettings.Load();
        var size = WindowSizing.Restore(settings.WindowWidth, settings.WindowHeight, area.Width / screen.Scaling, area.Height / screen.Scaling)
                   ?? WindowSizing.Default(area.Width / screen.Scaling, area.Height / screen.Scaling);
        Width = size.Width;
        Height = size.Height;
        // Centred again, since the window was placed at its first size.
        Position = new PixelPoint(area.X + (int)((area.Width - size.Width * screen.Scaling) / 2),
                                  area.Y + (int)((area.Height - size.Height * screen.Scaling) / 2));
    }

    /// <summary>Keeps the last normal size; a maximised or minimised window is not remembered.</summary>
    private void RememberWindowSize()
    {
        if (_lastNormalSize is not { } size) return;

        var settings = AppSettings.Load();
        settings.WindowWidth = size.Width;
        settings.WindowHeight = size.Height;
        settings.Save();
    }

    /// <summary>
    /// The chrome above the preview grid scrolls rather than squeezing the grid below its least
    /// height, but never gets shorter than <see cref="MinimumPreviewChrome"/>.
    /// </summary>
    private void CapPreviewChrome(double areaHeight)
    {
        PreviewChrome.MaxHeight = Math.Max(MinimumPreviewChrome, areaHeight - PreviewGrid.MinHeight);
    }
}
