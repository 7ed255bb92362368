/*
 * Tests the startup path in headless Avalonia. It covers the setup window's enrolment against a
 * local HttpListener that refuses every request, and against a port nothing listens on. It also
 * covers the startup-failure report and the vault's enrol and unlock windows. The helpers at the
 * end type into boxes and click buttons, then pump the UI dispatcher until a condition holds.
 * Other helpers collect the windows an action shows, pick a free loopback port and put log files
 * back. Every test checks both what the window shows and what was or was not stored.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BatchBilling.App;
using BatchBilling.App.Registration;
using BatchBilling.Data;
using BatchBilling.Data.Security;

namespace BatchBilling.Tests.App;

/// <summary>The start: Setup against a refusing Core and no Core at all, the startup report, the vault screens.</summary>
public class StartTests
{
    [AvaloniaFact]
    public void Setup_shows_a_refusal_and_an_unreachable_Core_and_stores_nothing()
    {
        var dir = Directory.CreateTempSubdirectory("bb-setup-").FullName;
        var store = new RegistrationStore(Path.Combine(dir, "registration.dat"));
        // Answers as the Core stand-in does: every enrolment is refused with 400.
        var port = FreePort();
        using var core = new HttpListener();
        core.Prefixes.Add($"http://127.0.0.1:{port}/");
        core.Start();
        var asked = new List<string>();
        // The background loop runs while the listener listens. For each request it records the
        // method, path and body, then answers 400 with a JSON string body.
        _ = Task.Run(async () =>
        {
            while (core.IsListening)
            {
                var context = await core.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                    asked.Add(context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath + " " + await reader.ReadToEndAsync());
                var body = Encoding.UTF8.GetBytes("\"That setup code is not known.\"");
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        var window = new SetupWindow(store, new EnrollmentClient());
        window.Show();
        var address = window.FindControl<TextBox>("AddressBox")!;
        var problem = window.FindControl<TextBlock>("Problem")!;
        window.FindControl<TextBox>("CodeBox")!.Text = "ABCD-1234";

        // An address without a scheme is refused locally before any request is sent. This is why
        // the listener later sees exactly one request.
        address.Text = "core.example.org";
        Click(window, "SetUpButton");
        Assert.StartsWith("Enter Core's address in full", problem.Text);

        address.Text = $"http://127.0.0.1:{port}";
        Click(window, "SetUpButton");
        // The enrolment runs off the UI thread, so the test waits until the problem text moves
        // past the Working... message.
        Until(() => problem.Text != "Working...");
        Assert.Equal("That setup code was not accepted. Check it, or ask for a new one to be issued.", problem.Text);
        Assert.StartsWith("POST /api/batchbilling/enroll ", asked.Single());
        Assert.Contains("ABCD-1234", asked.Single());

        // The second free port has no listener behind it, so the connection fails and the window
        // reports the address as unreachable.
        var nobody = FreePort();
        address.Text = $"http://127.0.0.1:{nobody}";
        Click(window, "SetUpButton");
        Until(() => problem.Text != "Working...");
        Assert.Equal($"Could not reach http://127.0.0.1:{nobody}. Check the address and this computer's connection.", problem.Text);

        // After a refusal and a failed connection, the window stays open, not enrolled, and no
        // registration file exists.
        Assert.False(window.Enrolled);
        Assert.True(window.IsVisible);
        Assert.False(File.Exists(store.FilePath));
        Assert.Null(store.Load());
        window.Close();
    }

    [AvaloniaFact]
    public void A_start_failure_writes_startup_log_and_opens_the_Problem_window()
    {
        // The log is the program's own, in the shared folder: what was there is put back.
        var log = AppPaths.InLogs("startup.log");
        var support = AppPaths.InLogs("support.log");
        // Both logs live in the program's shared logs folder, so their bytes are saved first. A
        // null means the file did not exist, and the finally block deletes it again.
        var before = File.Exists(log) ? File.ReadAllBytes(log) : null;
        var supportBefore = File.Exists(support) ? File.ReadAllBytes(support) : null;
        try
        {
            // The IOException is wrapped in a TargetInvocationException, yet both the log and the
            // Problem window show the inner message.
            var opened = Opened(() => BatchBilling.App.App.ReportStartupFailure(
                new System.Reflection.TargetInvocationException(new IOException("The records folder is missing."))));

            Assert.Contains("The records folder is missing.", File.ReadAllText(log));
            var problem = Assert.IsType<ProblemWindow>(Assert.Single(opened));
            var texts = problem.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("Batch Billing hit a problem and had to stop", texts);
            Assert.Contains("The records folder is missing.", texts);
            Assert.Contains("The details are in " + log, texts);
            problem.Close();
        }
        finally
        {
            Restore(log, before);
            Restore(support, supportBefore);
        }
    }

    [AvaloniaFact]
    public void EnrollVault_enrols_a_passphrase_and_shows_the_recovery_code_it_opens_with()
    {
        var vault = new VaultStore(Path.Combine(Directory.CreateTempSubdirectory("bb-vault-").FullName, "keyvault.json"));
        var window = new EnrollVaultWindow(new VaultGate(vault, "client-1"));
        window.Show();
        var passphrase = window.FindControl<TextBox>("Passphrase")!;
        var confirm = window.FindControl<TextBox>("Confirm")!;
        var next = window.FindControl<Button>("NextButton")!;
        var problem = window.FindControl<TextBlock>("PassphraseProblem")!;

        // Each Type pumps the dispatcher, so the passphrase hint and the Next button state are
        // already updated when they are asserted.
        Type(passphrase, "short");
        Assert.StartsWith("A little longer", problem.Text);
        Type(passphrase, "correct horse battery");
        Type(confirm, "correct horse batterx");
        Assert.Equal("The two do not match.", problem.Text);
        Assert.False(next.IsEnabled);
        Type(confirm, "correct horse battery");
        Assert.True(next.IsEnabled);

        // Next enrols the vault file and moves to the recovery step, which shows the recovery code
        // to copy.
        Click(window, "NextButton");
        Assert.True(vault.Exists);
        Assert.True(window.FindControl<Control>("RecoveryStep")!.IsVisible);
        var code = window.FindControl<SelectableTextBlock>("CodeText")!.Text!;
        Assert.False(string.IsNullOrWhiteSpace(code));

        var typed = window.FindControl<TextBox>("TypedCode")!;
        Type(typed, "not-the-code");
        Assert.False(next.IsEnabled);
        // The code is typed back in lower case and still accepted, so the typed check ignores
        // case.
        Type(typed, code.ToLowerInvariant());
        var opened = Opened(() => Click(window, "NextButton"));
        Assert.True(window.Enrolled);
        // Finish says what the code is for; closing that note closes the window.
        Assert.Single(opened).Close();
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.IsVisible);

        // New gates over the same vault file unlock with either secret. This shows the enrolment
        // was written to disk and did not live only in the window.
        Assert.True(new VaultGate(vault, "client-1").UnlockWithRecoveryCode(code).Ok);
        Assert.True(new VaultGate(vault, "client-1").UnlockWithPassphrase("correct horse battery").Ok);
    }

    [AvaloniaFact]
    public void Unlock_opens_with_the_passphrase_and_with_the_recovery_code_and_refuses_a_wrong_one()
    {
        var vault = new VaultStore(Path.Combine(Directory.CreateTempSubdirectory("bb-unlock-").FullName, "keyvault.json"));
        // Enrolling directly through VaultGate gives the recovery code used in the later attempts.
        var code = new VaultGate(vault, "client-1").Enroll("correct horse battery", DateTimeOffset.UtcNow).RecoveryCode!;

        (UnlockWindow, VaultGate) Try(string secret, bool recovery)
        {
            // Each attempt uses a new gate and window, so Key starts null and a failure cannot
            // reuse an earlier unlock.
            var gate = new VaultGate(vault, "client-1");
            var window = new UnlockWindow(gate);
            window.Show();
            // SwitchButton changes the window to recovery-code entry, and the secret then goes
            // into RecoveryCodeBox instead of Passphrase.
            if (recovery) Click(window, "SwitchButton");
            window.FindControl<TextBox>(recovery ? "RecoveryCodeBox" : "Passphrase")!.Text = secret;
            Click(window, "UnlockButton");
            // The Unlock button is re-enabled when the attempt finishes, so waiting for it covers
            // both success and failure.
            Until(() => window.FindControl<Button>("UnlockButton")!.IsEnabled);
            return (window, gate);
        }

        var (wrong, locked) = Try("correct horse batterx", recovery: false);
        Assert.False(wrong.Unlocked);
        Assert.Null(locked.Key);
        Assert.True(wrong.IsVisible);
        Assert.StartsWith("That did not open it.", wrong.FindControl<TextBlock>("Problem")!.Text);
        wrong.Close();

        var (badCode, _) = Try("AAAA-BBBB-CCCC-DDDD", recovery: true);
        Assert.False(badCode.Unlocked);
        Assert.StartsWith("That code did not open it.", badCode.FindControl<TextBlock>("Problem")!.Text);
        badCode.Close();

        foreach (var recovery in new[] { false, true })
        {
            // An empty secret gets the same refusal as a wrong one in each mode, and the gate
            // stays locked.
            var (empty, shut) = Try("", recovery);
            Assert.False(empty.Unlocked);
            Assert.Null(shut.Key);
            Assert.True(empty.IsVisible);
            Assert.StartsWith(recovery ? "That code did not open it." : "That did not open it.", empty.FindControl<TextBlock>("Problem")!.Text);
            empty.Close();
        }

        foreach (var (secret, recovery) in new[] { ("correct horse battery", false), (code, true) })
        {
            var (window, gate) = Try(secret, recovery);
            Assert.True(window.Unlocked);
            // A successful unlock hides the window and leaves the key on the gate.
            Assert.False(window.IsVisible);
            Assert.NotNull(gate.Key);
        }
    }

    private static void Type(TextBox box, string text)
    {
        box.Text = text;
        // Pumping the dispatcher lets the handlers reacting to the new text run before the caller
        // asserts.
        Dispatcher.UIThread.RunJobs();
    }

    private static void Click(Window window, string name) => Ui.Click(window.FindControl<Button>(name)!);

    /// <summary>Runs the UI thread's work until <paramref name="done"/> (the client and the vault work off it).</summary>
    private static void Until(Func<bool> done) => Ui.Until(done, seconds: 60);

    /// <summary>The windows <paramref name="act"/> shows.</summary>
    private static List<Window> Opened(Action act)
    {
        var shown = new List<Window>();
        // A class handler on IsVisible catches every Window that becomes visible. Disposing the
        // subscription stops the collecting, and running the queued jobs inside it also catches
        // windows shown by posted work.
        using (Visual.IsVisibleProperty.Changed.AddClassHandler<Window>((w, _) => { if (w.IsVisible) shown.Add(w); }))
        {
            act();
            Dispatcher.UIThread.RunJobs();
        }
        return shown;
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose a free loopback port. The probe is stopped
        // before returning, so the port is free but not reserved.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static void Restore(string path, byte[]? content)
    {
        // A null content means the file did not exist before, so it is deleted; otherwise its
        // saved bytes are written back.
        if (content is null) File.Delete(path);
        else File.WriteAllBytes(path, content);
    }
}
