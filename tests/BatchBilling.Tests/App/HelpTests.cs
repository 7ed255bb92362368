/*
 * Headless Avalonia tests of the main window's Help features: update checks, registration
 * check-ins, sign-in and sign-out, the logs zip, the About and What's new dialogs, and the idle
 * lock. Each UI test opens a MainWindow through Open or Show, with a registration store in a
 * per-test temp folder. Loopback serves canned HTTP answers on a local port, and the update feed
 * variable or the registration's Core address points at it. The tests click controls and poll with
 * Until until the status text settles. The program-wide files the tests touch are restored by
 * KeptFiles in Dispose, along with the feed variable, every opened window and the temp folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BatchBilling.App;
using BatchBilling.App.Registration;
using BatchBilling.App.Session;
using BatchBilling.App.Support;
using BatchBilling.Data;
using BatchBilling.Data.Security;
using BatchBilling.Licensing;
using Microsoft.Data.Sqlite;
using Xunit;

using static BatchBilling.Tests.App.Ui;

namespace BatchBilling.Tests.App;

/// <summary>The Help menu, the registration banner, sign-in, updates and the idle lock, behind the licence.</summary>
public sealed class HelpTests : IDisposable
{
    /// <summary>
    /// Environment variable that the update service reads for its feed address; tests point it at a
    /// Loopback.
    /// </summary>
    private const string Feed = "BATCHBILLING_UPDATE_FEED";

    /// <summary>Where InstallAsync records the version it started Setup for.</summary>
    private static readonly string Pending = BatchBilling.App.Update.UpdateService.PendingUpdatePath;

    // The operator session, the database settings and the window settings live in the program's own
    // folders; each test puts them back as they were.
    private readonly KeptFiles _kept = new(new OperatorSessionStore().FilePath, new DatabaseSettingsStore().FilePath,
        KeptFiles.AppSettingsFile, Pending);
    /// <summary>
    /// Read when the test class is built, before any test changes it, so Dispose puts back the
    /// machine's own value; a null removes the variable.
    /// </summary>
    private readonly string? _feed = Environment.GetEnvironmentVariable(Feed);
    /// <summary>
    /// Per-test folder for registrations, the logs zip, the database and the vault; it is deleted
    /// with everything in it on Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bb-help-").FullName;
    private readonly List<Window> _windows = new();

    public void Dispose()
    {
        // Closed here, pass or fail, so no window stays watched by the next test's lock.
        foreach (var window in _windows) window.Close();
        Environment.SetEnvironmentVariable(Feed, _feed);
        _kept.Dispose();
        // Clears pooled SQLite connections so none still holds the test database when its folder
        // is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [AvaloniaFact]
    public void Check_for_updates_offers_the_feeds_version_refuses_a_download_that_fails_its_checksum_and_reports_no_feed()
    {
        // latest.json offers 9.9.0 with a checksum, and any other path, the download, returns a
        // body that cannot match it.
        using var feed = new Loopback((path, _) => path.EndsWith("latest.json")
            ? (200, """{"version":"9.9.0","file":"BatchBilling-Setup.exe","sha256":"00"}""") : (200, "not the installer"));
        Environment.SetEnvironmentVariable(Feed, feed.Url);
        // An update Setup was started for is announced once, at the next start.
        Directory.CreateDirectory(Path.GetDirectoryName(Pending)!);
        // The pending file makes the first window announce 1.5.0; the next window does not repeat
        // it.
        File.WriteAllText(Pending, "1.5.0");
        Assert.Equal("Batch Billing was updated to 1.5.0.", Text(Open(), "StatusText"));

        // Without a registration the check-in stops at "not set up" and goes nowhere.
        var window = Open();
        Assert.DoesNotContain("updated", Text(window, "StatusText"));
        var button = window.FindControl<Button>("UpdateButton")!;
        Click(button);
        // The button turning back on shows that the check has finished; its caption then offers
        // the install.
        Until(() => Text(window, "StatusText").StartsWith("Version 9.9.0 is available") && button.IsEnabled);
        Assert.Equal("Install version 9.9.0", button.Content);

        Click(button);
        Until(() => Text(window, "StatusText").Contains("could not be installed") && button.IsEnabled);
        Assert.Contains("does not match its published checksum", Text(window, "StatusText"));
        // A refused download leaves the program running instead of closing the window.
        Assert.True(window.IsVisible);

        // A feed version with two parts is compared as x.y.0.
        using var shortFeed = new Loopback((_, _) => (200, """{"version":"9.9"}"""));
        Environment.SetEnvironmentVariable(Feed, shortFeed.Url);
        window = Open();
        Click(window.FindControl<Button>("UpdateButton")!);
        // The status shows the version as the feed wrote it, two parts.
        Until(() => Text(window, "StatusText").StartsWith("Version 9.9 is available"));

        // The placeholder address does not resolve: the program says the service could not be reached.
        Environment.SetEnvironmentVariable(Feed, null);
        window = Open();
        Click(window.FindControl<Button>("UpdateButton")!);
        Until(() => Text(window, "StatusText").StartsWith("The update service could not be reached: "));
    }

    [AvaloniaFact]
    public void A_check_in_keeps_the_registration_through_an_outage_and_withdraws_it_when_Core_refuses_the_credentials()
    {
        var refuse = false;
        // Apart from latest.json, every request gets 503 until refuse is set, then 400 with
        // invalid_client.
        using var core = new Loopback((path, _) => path.EndsWith("latest.json") ? (200, """{"version":"0.1.0"}""")
            : refuse ? (400, """{"error":"invalid_client"}""") : (503, ""));
        Environment.SetEnvironmentVariable(Feed, core.Url);
        // The registration's Core is the same Loopback, so the check-in's token request reaches
        // this handler.
        var window = Open(Registered(core.Url));
        var generate = window.FindControl<Button>("GenerateButton")!;
        Assert.StartsWith("The registration ran out on", Text(window, "RegistrationText"));

        Click(window.FindControl<Button>("UpdateButton")!);
        // On a 503 the registration text is unchanged: an outage keeps the registration.
        Until(() => Text(window, "StatusText").Contains("could not be confirmed"));
        Assert.StartsWith("The registration ran out on", Text(window, "RegistrationText"));

        // The handler captures refuse, so setting it changes the answer to the next request.
        refuse = true;
        Click(window.FindControl<Button>("UpdateButton")!);
        Until(() => Text(window, "StatusText").Contains("no longer accepted"));
        Assert.Equal("This installation's registration has been withdrawn.", Text(window, "RegistrationText"));
        Assert.Equal("Renew the registration in Core to produce new claim files.", ToolTip.GetTip(generate));
        // Once withdrawn, Generate is turned off and its tooltip says why.
        Assert.False(generate.IsEnabled);
    }

    [AvaloniaFact]
    public void Sign_in_refused_leaves_no_session_a_session_saved_shows_the_operator_and_Sign_out_removes_it()
    {
        var operators = new OperatorSessionStore();
        // Removes any saved session so the test starts signed out.
        File.Delete(operators.FilePath);
        // The identity server's access token names the person (sub) and their name.
        var claims = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"sub":"42","name":"Pat Lee"}""")).TrimEnd('=');
        // Only a form body containing password=right gets tokens; anything else gets
        // invalid_grant.
        using var core = new Loopback((_, form) => form.Contains("password=right")
            ? (200, $$"""{"access_token":"h.{{claims}}.s","refresh_token":"r1"}""") : (400, """{"error":"invalid_grant"}"""));
        var window = Open(Registered(core.Url));

        SignIn(window, "wrong");
        Until(() => Text(window, "StatusText").StartsWith("Not signed in. That e-mail and password were not accepted."));
        Assert.Null(operators.Load());
        Assert.Equal("Not signed in", Text(window, "OperatorText"));

        SignIn(window, "right");
        Until(() => Text(window, "OperatorText") == "Signed in as Pat Lee");
        // The saved PersonId comes from the token's sub claim, 42.
        Assert.Equal(42, operators.Load()!.PersonId);
        Assert.False(window.FindControl<MenuItem>("MenuSignIn")!.IsVisible);

        Click(window.FindControl<MenuItem>("MenuSignOut")!);
        // Sign-out clears the store at once, so no Until is needed.
        Assert.Null(operators.Load());
        Assert.Equal("Not signed in", Text(window, "OperatorText"));
        Assert.True(window.FindControl<MenuItem>("MenuSignIn")!.IsVisible);
    }

    [Fact]
    public void The_logs_zip_holds_every_log_file()
    {
        // Ensures support.log exists and holds a known line.
        SupportLog.Write("a line for support");
        var zip = Path.Combine(_dir, "logs.zip");

        Assert.True(MainWindow.GatherLogs(zip));

        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        // Compared sorted, so the zip's entry order does not matter, only that it holds every file
        // in the logs folder.
        Assert.Equal(Directory.GetFiles(AppPaths.Logs).Select(Path.GetFileName).Order(), archive.Entries.Select(e => e.Name).Order());
        using var support = new StreamReader(archive.GetEntry("support.log")!.Open());
        Assert.Contains("a line for support", support.ReadToEnd());
    }

    [AvaloniaFact]
    public void About_and_Whats_new_open_with_the_running_version()
    {
        var version = typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
        var window = Open();
        Click(Menu(window, "_About Batch Billing..."));
        var about = Until(() => Owned(window).OfType<AboutWindow>().FirstOrDefault());
        Assert.Equal("Version " + version, about.FindControl<TextBlock>("VersionText")!.Text);
        // Open without a store leaves no saved registration, so About reports the computer as not
        // set up.
        Assert.Contains("This computer is not set up.", about.FindControl<TextBlock>("DetailText")!.Text);
        about.Close();

        Click(Menu(window, "_What's new..."));
        // Owned searches nested owned windows as well, so the dialog is found wherever the menu
        // opened it.
        var news = Until(() => Owned(window).OfType<WhatsNewWindow>().FirstOrDefault());
        Assert.StartsWith($"This copy is version {version}.", news.FindControl<TextBlock>("SubtitleText")!.Text);
        // The notes shipped beside the program, under the running version's heading.
        var shown = news.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains($"Version {version}", shown);
        Assert.Contains(shown, t => t?.StartsWith("•  Import and check reads this month's workbook") == true);
        // Closed here: the test waits for the menu's handler, which waits for its dialog.
        news.Close();
    }

    [AvaloniaFact]
    public void An_idle_lock_covers_the_windows_and_the_unlock_reopens_the_register_where_it_was()
    {
        // The records in a database of this test's, sealed by a vault enrolled here as the first start does.
        new DatabaseSettingsStore().Save(new DatabaseSettings { FilePath = Path.Combine(_dir, "data", "billing.db") });
        // Enrolling with a passphrase leaves the gate holding a key for the records, so locking
        // and unlocking can be checked.
        var gate = new VaultGate(new VaultStore(Path.Combine(_dir, "vault", "keyvault.json")), "install-1");
        Assert.True(gate.Enroll("correct horse", DateTimeOffset.UtcNow).Ok);
        var window = Show(new MainWindow(Registered("http://127.0.0.1:9/"), gate));
        Click(Menu(window, "_Clients and agreements..."));
        var register = Until(() => Owned(window).OfType<RegisterWindow>().FirstOrDefault());
        // Tab 2 is chosen so the test can check that the reopened register comes back on that tab.
        register.FindControl<TabControl>("Tabs")!.SelectedIndex = 2;

        // Sixteen minutes without a key or the mouse: the timer's next tick locks.
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        // Replacing _idle with a policy whose last activity was sixteen minutes ago makes the lock
        // due without waiting for real time.
        typeof(MainWindow).GetField("_idle", Private)!.SetValue(window, new IdleLockPolicy(DateTimeOffset.UtcNow.AddMinutes(-16)));
        // Calls the timer's handler directly; the returned task is dropped, and Until waits for
        // the unlock window instead.
        _ = typeof(MainWindow).GetMethod("LockIfIdleAsync", Private)!.Invoke(window, null);
        var unlock = Until(() => Owned(window).OfType<UnlockWindow>().FirstOrDefault());
        Assert.True(WindowCover.IsCovered(window));
        Assert.True(WindowCover.IsCovered(register));
        // Locking also closes the gate, not just covering the windows.
        Assert.False(gate.IsUnlocked);

        // Closed from its title bar while locked, then the passphrase.
        register.Close();
        unlock.FindControl<SecretBox>("Passphrase")!.Text = "correct horse";
        Click(unlock.FindControl<Button>("UnlockButton")!);
        // r != register skips the closed instance, so only a fresh window opened after unlocking
        // passes.
        var reopened = Until(() => Owned(window).OfType<RegisterWindow>().FirstOrDefault(r => r != register));
        Assert.Equal(2, reopened.FindControl<TabControl>("Tabs")!.SelectedIndex);
        Assert.False(WindowCover.IsCovered(window));
        Assert.True(gate.IsUnlocked);
    }

    private MainWindow Open(RegistrationStore? store = null)
    {
        // The default store names the same file as Registered, so a test that saved a registration
        // first sees it.
        return Show(new MainWindow(store ?? new RegistrationStore(Path.Combine(_dir, "registration.dat"))));
    }

    /// <summary>Shown as App.OpenMain shows it, with the lock's cover and watch.</summary>
    private MainWindow Show(MainWindow window)
    {
        // Recorded before it is shown, so Dispose closes it even if showing throws.
        _windows.Add(window);
        window.ShowTracked();
        return window;
    }

    /// <summary>A registration that ran out yesterday (the tests stay behind the licence), saved as SetupWindow saves an
    /// enrolment, whose Core is <paramref name="core"/>.</summary>
    private RegistrationStore Registered(string core)
    {
        var store = new RegistrationStore(Path.Combine(_dir, "registration.dat"));
        var now = DateTimeOffset.UtcNow;
        store.Save(new StoredRegistration
        {
            Registration = new Registration("install-1", core, core + "connect/token", now.AddDays(-1), now.AddYears(-1), now.AddDays(-2)),
            Provider = new ProviderPayload { Name = "Helping Hands", SubmitterId = "SUB1", TaxId = "411234567" }.ToBillingProvider(),
            ClientSecret = "secret",
        });
        return store;
    }

    private static void SignIn(Window window, string password)
    {
        Click(window.FindControl<MenuItem>("MenuSignIn")!);
        var dialog = Until(() => Owned(window).OfType<SignInWindow>().FirstOrDefault());
        // Relies on the dialog's first TextBox being the e-mail address and its second the
        // password.
        var boxes = dialog.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "pat@example.org";
        boxes[1].Text = password;
        Click(dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Sign in"));
    }

    private static string Text(Window window, string name) => window.FindControl<TextBlock>(name)!.Text ?? string.Empty;

    /// <summary>
    /// Depth-first: each owned window comes before the windows it owns in turn.
    /// </summary>
    private static IEnumerable<Window> Owned(Window window) => window.OwnedWindows.SelectMany(w => Owned(w).Prepend(w));

    /// <summary>An HTTP server on 127.0.0.1 answering each request from its path and body.</summary>
    private sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new();

        public Loopback(Func<string, string, (int Status, string Body)> answer)
        {
            // Port 0 makes the system pick a free port; the probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serves one request at a time in the background until Dispose closes the listener and
            // GetContextAsync throws, which ends the loop.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // The handler gets the path and the whole request body, such as the token
                    // request's form.
                    var (status, body) = answer(context.Request.Url!.AbsolutePath, await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    // Closing the response sends it, so the client's request completes.
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }
}
