using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BatchBilling.App.Registration;
using BatchBilling.App.Support;
using BatchBilling.App.Update;
using BatchBilling.Data;
using BatchBilling.Data.Security;

namespace BatchBilling.App;

public class App : Application
{
    /// <summary>
    /// Written before the window system is even up, so a start that dies early leaves a trace.
    /// </summary>
    private static readonly string LogPath = AppPaths.InLogs("startup.log");

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    IClassicDesktopStyleApplicationLifetime? _desktop;

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        _desktop = desktop;

        // Installed before anything with a window is created, so nothing can fail without a trace.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Report(args.ExceptionObject as Exception, fatal: true);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Report(args.Exception, fatal: false);
            // Marking the exception observed keeps an unobserved task failure from being escalated
            // by the runtime; it is logged and shown as non-fatal instead.
            args.SetObserved();
        };

        // The app starts with explicit shutdown so that closing Setup, Enroll or Unlock windows
        // never ends it by accident; each Closed handler decides instead, and OpenMain switches to
        // main-window close.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Marks where this version's trail begins, then keeps watch on the UI thread.
        SupportLog.StartSession(UpdateService.CurrentVersion.ToString(3));
        var watchdog = WatchForHangs(desktop);
        // The watchdog may be null when it failed to start, so every stop goes through a null
        // check. It is stopped on all three shutdown paths because any of them may come first.
        desktop.ShutdownRequested += (_, _) => watchdog?.Stop();
        Dispatcher.UIThread.ShutdownStarted += (_, _) => watchdog?.Stop();
        desktop.Exit += (_, _) =>
        {
            watchdog?.Stop();
            SupportLog.Write("Batch Billing closed");
        };

        try
        {
            Route(desktop);
        }
        catch (Exception ex)
        {
            // A failure while routing leaves only the Problem window: closing it ends the app with exit
            // code 1, or the app ends at once when none could be shown.
            Report(ex, fatal: true);
            if (desktop.Windows.OfType<ProblemWindow>().LastOrDefault() is { } problem)
                problem.Closed += (_, _) => desktop.Shutdown(1);
            else
                desktop.Shutdown(1);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Goes straight to unlocking when a registration is stored, otherwise to setup first.</summary>
    private void Route(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var store = new RegistrationStore();
        if (store.Load() is not null)
        {
            Unlock(desktop, store);
            return;
        }

        // Closing Setup without an account has nothing to continue with, so it ends the app.
        var setup = new SetupWindow(store, new EnrollmentClient());
        setup.Closed += (_, _) =>
        {
            // Enrolled is read only after the window has closed; anything other than a completed
            // enrollment ends the app.
            if (setup.Enrolled) Unlock(desktop, store);
            else desktop.Shutdown();
        };
        desktop.MainWindow = setup;
        Screens.ShowTracked(setup);
    }

    /// <summary>Enrolls the database on first opening, confirms the password on every other, then the window.</summary>
    private void Unlock(IClassicDesktopStyleApplicationLifetime desktop, RegistrationStore store)
    {
        // Without an enrolled identity there is nothing to enroll a database under, and letting this fall
        // through to an ordinary unlock would hand back a key that opens nothing - so the app ends instead.
        var stored = store.Load();
        // The registration is loaded again rather than passed in, because Setup may just have
        // written it.
        if (stored is null)
        {
            desktop.Shutdown();
            return;
        }

        // The vault gate is bound to the registered client id, so vault enrollment and unlock are
        // both done under that identity.
        var gate = new VaultGate(new VaultStore(), stored.Registration.ClientId);
        if (!gate.IsEnrolled)
        {
            var enroll = new EnrollVaultWindow(gate);
            enroll.Closed += (_, _) =>
            {
                if (enroll.Enrolled) AfterUnlock(desktop, store, gate);
                else desktop.Shutdown();
            };
            desktop.MainWindow = enroll;
            Screens.ShowTracked(enroll);
            return;
        }

        var unlock = new UnlockWindow(gate, reLock: false);
        unlock.Closed += (_, _) =>
        {
            if (unlock.Unlocked) AfterUnlock(desktop, store, gate);
            else desktop.Shutdown();
        };
        desktop.MainWindow = unlock;
        Screens.ShowTracked(unlock);
    }

    /// <summary>
    /// Encrypts anything still stored in the clear, takes old pre-encryption backups off the disk, and only
    /// then opens the program. Doing this after the window is up would mean a record could be read -
    /// and acted on - while it is still in the clear.
    /// </summary>
    private void AfterUnlock(IClassicDesktopStyleApplicationLifetime desktop, RegistrationStore store, VaultGate gate)
    {
        var migration = new DatabaseMigration();
        var key = gate.Key;

        // A null key means the gate holds nothing to encrypt with, so migration is skipped and the
        // old backups are still scrubbed below.
        if (key is not null && migration.IsNeeded())
        {
            var outcome = migration.Run(key, DateTimeOffset.UtcNow);
            SupportLog.Write("Database migration: " + outcome.Result +
                (outcome.Problem is null ? string.Empty : " - " + outcome.Problem));

            // A database that could not be changed is still a working database, so this only warns.
            if (outcome.Result is MigrationResult.Failed or MigrationResult.Refused)
                _ = Dialogs.WarnAsync(null,
                    "Your records could not be encrypted this time, and they have NOT been changed - " +
                    "Batch Billing will carry on working exactly as it did. " + outcome.Problem,
                    "Batch Billing");
        }

        // Scrubbing runs whether or not migration ran or succeeded, and the same clock is passed
        // so the age test is made against the current time.
        var scrubbed = migration.ForgetOldBackups(DateTimeOffset.UtcNow);
        if (scrubbed > 0) SupportLog.Write($"Scrubbed {scrubbed} pre-encryption backup(s) older than a fortnight.");

        OpenMain(desktop, store, gate);
    }

    private static void OpenMain(IClassicDesktopStyleApplicationLifetime desktop, RegistrationStore store, VaultGate? gate = null)
    {
        var main = new MainWindow(store, gate);
        // Only now does closing the main window end the app; earlier screens rely on the explicit
        // shutdown mode.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        desktop.MainWindow = main;
        Screens.ShowTracked(main);
    }

    /// <summary>Starts the hang watchdog, or returns null if it could not be started - which must never
    /// stop the application itself from coming up.</summary>
    private static HangWatchdog? WatchForHangs(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            // Only counts as a hang while a window of this program is visible.
            var watchdog = new HangWatchdog(
                post => Dispatcher.UIThread.Post(post, DispatcherPriority.Normal),
                () => desktop.Windows.Any(w => w.IsVisible));
            watchdog.Start();
            return watchdog;
        }
        catch (Exception ex)
        {
            SupportLog.Failure("starting the hang watchdog", ex);
            return null;
        }
    }

    public static void ReportStartupFailure(Exception ex) => Report(ex, fatal: true);

    private static void Report(Exception? ex, bool fatal)
    {
        // Unhandled exception objects that are not Exception arrive here as null and are dropped.
        if (ex is null) return;

        var details = new StringBuilder()
            .AppendLine($"[{DateTimeOffset.Now:u}] {(fatal ? "FATAL" : "ERROR")}")
            .AppendLine(ex.ToString())
            .AppendLine()
            .ToString();

        // Into the rolling support log as well.
        SupportLog.Failure(fatal ? "fatal" : "unhandled", ex);

        // wroteTo stays null if the log could not be written, so the message then names no file
        // rather than one that does not exist.
        string? wroteTo = null;
        try
        {
            string? dir = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.AppendAllText(LogPath, details);
            wroteTo = LogPath;
        }
        catch (Exception) { }

        // A handler's failure raised through reflection says only that; the failure's own message is shown.
        Show((ex is System.Reflection.TargetInvocationException { InnerException: not null } ? ex.GetBaseException() : ex).Message,
            fatal, wroteTo);
    }

    /// <summary>
    /// The window is the friendly way to say it, but if Avalonia is what has fallen over then it cannot be
    /// trusted to draw one - and if this is not the UI thread it cannot be touched at all. In either case
    /// the user still has to be told something went wrong.
    /// </summary>
    private static void Show(string message, bool fatal, string? logPath)
    {
        try
        {
            // With no application the window system never came up, and nothing posted would ever run.
            if (Application.Current is null)
            {
                Fallback(message, fatal, logPath);
                return;
            }
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Off the UI thread the window is posted to the UI thread; if posting throws, the
                // native message is used instead.
                Dispatcher.UIThread.Post(() => Present(message, fatal, logPath));
                return;
            }

            Present(message, fatal, logPath);
        }
        catch (Exception)
        {
            Fallback(message, fatal, logPath);
        }
    }

    private static void Present(string message, bool fatal, string? logPath)
    {
        try
        {
            Screens.ShowTracked(new ProblemWindow(message, fatal, logPath));
        }
        catch (Exception)
        {
            Fallback(message, fatal, logPath);
        }
    }

    private static void Fallback(string message, bool fatal, string? logPath)
    {
        NativeMessage.Show(fatal ? "Batch Billing could not start" : "Batch Billing",
            "Batch Billing hit a problem" + (fatal ? " and had to stop" : "") + ".\n\n" + message +
            (logPath is null ? "" : "\n\nThe details are in:\n" + logPath));
    }
}
