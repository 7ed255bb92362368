using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace BatchBilling.App.Update;

/// <summary>The feed's description of the release it is offering.</summary>
public sealed class UpdateInfo
{
  public string? Version { get; set; }
  public string? File { get; set; }
  public string? Sha256 { get; set; }
  public DateTime? Released { get; set; }
}

/// <summary>The answer to "is there something newer?", without any throwing.</summary>
public sealed record UpdateCheck(UpdateCheckOutcome Outcome, UpdateInfo? Update = null, string? Error = null)
{
  /// <summary>
  /// Both conditions are needed, since a record can be built with Available as the outcome and
  /// still carry no release.
  /// </summary>
  public bool IsAvailable => Outcome == UpdateCheckOutcome.Available && Update is not null;

  public static UpdateCheck UpToDate() => new(UpdateCheckOutcome.UpToDate);

  public static UpdateCheck Available(UpdateInfo update) => new(UpdateCheckOutcome.Available, update);

  public static UpdateCheck Failed(string error) => new(UpdateCheckOutcome.Failed, Error: error);
}

/// <summary>
/// Keeps the installed program current against a static file on our own host, so it works with
/// no Microsoft or GitHub account and no service running on the user's machine.
///
/// latest.json is the whole interface:
///
/// {
///   "version":  "1.2.0",
///   "file":     "BatchBilling-Setup.exe",     // relative to this folder
///   "sha256":   "...",                        // checked before anything runs
///   "released": "2026-06-01T12:00:00Z"
/// }
///
/// Someone with nothing but FTP can publish an update. And the client depends on System.Text.Json
/// alone.
/// </summary>
public sealed class UpdateService
{
  /// <summary>The feed folder; BATCHBILLING_UPDATE_FEED points it elsewhere, such as a feed on this machine.</summary>
  private static string FeedUrl => Environment.GetEnvironmentVariable("BATCHBILLING_UPDATE_FEED") is { Length: > 0 } feed
    ? feed.TrimEnd('/') + "/"
    : "https://update.example/batchbilling/";

  /// <summary>The argument the relaunched program is started with after an update.</summary>
  public const string UpdatedArgument = "--updated";

  /// <summary>
  /// Handed to the Setup this program starts. Inno Setup reads /SILENT as show-the-progress
  /// with no questions, and /CLOSEAPPLICATIONS lets it close the programs using its files.
  /// </summary>
  private const string SilentArguments = "/SILENT /CLOSEAPPLICATIONS";

  private readonly HttpClient _http;

  public UpdateService(HttpClient? http = null)
  {
    // Ten minutes covers downloading a whole installer on a slow line; the same client also serves
    // the small feed request.
    _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
  }

  /// <summary>The folder under %PROGRAMDATA% that the update notes and log go into.</summary>
  private static string DataFolder => Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BatchBilling");

  /// <summary>
  /// Where the version an update was started for is recorded, until the program next takes it.
  /// </summary>
  internal static string PendingUpdatePath => Path.Combine(DataFolder, "update-pending.txt");

  /// <summary>Where the helper process reports what it did, since it runs without a console.</summary>
  private static string RelaunchLogPath => Path.Combine(DataFolder, "update-relaunch.log");

  public static Version CurrentVersion =>
    System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

  /// <summary>
  /// Asks the feed for the current release.
  ///
  /// Everything that can go wrong is converted into the returned outcome instead of being
  /// thrown, so a page can call this without needing a catch around every caller.
  /// </summary>
  public async Task<UpdateCheck> CheckAsync(CancellationToken ct = default)
  {
    try
    {
      // A body that is valid JSON but names no version deserializes with Version null and is
      // caught below, not thrown.
      var update = await _http.GetFromJsonAsync<UpdateInfo>(FeedUrl + "latest.json", ct);

      if (update?.Version is null)
      {
        return UpdateCheck.Failed("The update service did not say which version is current.");
      }

      // Version.TryParse needs at least two parts, so "1" alone is reported as unusable while
      // "1.2" is accepted.
      if (!Version.TryParse(update.Version, out var latest))
      {
        return UpdateCheck.Failed($"The update service reported an unusable version, '{update.Version}'.");
      }

      // A release is identified by its three-number version, so the fourth place is left out
      // of the comparison on both sides.
      var current = Normalized(CurrentVersion);

      // Only a strictly newer feed version counts, so a feed that is behind the installed build
      // reports up to date rather than offering a downgrade.
      return Normalized(latest) > current
        ? UpdateCheck.Available(update)
        : UpdateCheck.UpToDate();
    }
    catch (Exception ex)
    {
      // Network errors, bad JSON, timeouts and cancellation all end up here as a failed outcome
      // with the exception's message.
      return UpdateCheck.Failed(ex.Message);
    }
  }

  /// <summary>
  /// Build is -1 when a version has only two parts, so it is taken as 0 and "1.2" normalizes to
  /// 1.2.0.
  /// </summary>
  private static Version Normalized(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

  /// <summary>
  /// Downloads the installer, refuses to run it unless it is the one we published, and starts it.
  ///
  /// Returns once the installer is running. The caller then closes this program, which is the
  /// only thing that lets the installer do its job, because it cannot replace files that are in
  /// use. Inno Setup is told to close the running copy itself if it is still open.
  /// </summary>
  public async Task InstallAsync(UpdateInfo update, IProgress<string>? progress = null, CancellationToken ct = default)
  {
    var file = string.IsNullOrWhiteSpace(update.File) ? "BatchBilling-Setup.exe" : update.File;
    // Only the last path segment is used locally, so a feed value like "sub/Setup.exe" downloads
    // from that subfolder but is saved straight into the temp folder.
    var fileName = Path.GetFileName(file);

    if (string.IsNullOrWhiteSpace(fileName))
    {
      throw new InvalidOperationException(
        $"The update service named an unusable installer file, '{file}', so nothing has been downloaded.");
    }

    var target = Path.Combine(Path.GetTempPath(), fileName);

    progress?.Report($"Downloading version {update.Version}...");
    // The whole installer is held in memory so the same bytes that were hashed are the ones
    // written to disk.
    var bytes = await _http.GetByteArrayAsync(FeedUrl + file, ct);

    progress?.Report("Checking the download...");

    // A mismatch means the download is damaged or not ours, and running it would be the one
    // thing worse than not updating at all.
    var actual = Convert.ToHexString(SHA256.HashData(bytes));

    // Nothing to compare against means the download cannot be checked, so it is not run either.
    if (string.IsNullOrWhiteSpace(update.Sha256))
    {
      throw new InvalidOperationException(
        "The update service did not publish a checksum for the installer, so it has not been run.");
    }

    // ToHexString gives upper case, so the comparison ignores case and surrounding whitespace in
    // the published value.
    if (!string.Equals(actual, update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
    {
      throw new InvalidOperationException(
        "The downloaded installer does not match its published checksum, so it has not been run. " +
        "Try again, and if it happens twice, tell us before installing anything.");
    }

    // The file is written only after the checksum passes, so a rejected download never lands on
    // disk.
    await File.WriteAllBytesAsync(target, bytes, ct);

    progress?.Report("Starting the installer...");

    // Recorded before Setup starts, so the program that runs afterwards knows it was an update.
    WritePendingUpdate(update.Version);
    // The helper starts before Setup so it is already polling when the installer process appears.
    StartRelauncher(target);

    Process.Start(new ProcessStartInfo
    {
      FileName = target,
      Arguments = SilentArguments,
      UseShellExecute = true,
    });
  }

  /// <summary>
  /// Returns, then forgets, the version an update was started for, so the program can say it
  /// has been updated.
  /// </summary>
  public string? TakePendingUpdate()
  {
    try
    {
      if (!File.Exists(PendingUpdatePath))
      {
        return null;
      }

      var version = File.ReadAllText(PendingUpdatePath).Trim();

      // Deleted on read so the announcement is made once, even if this is called again in the same
      // run.
      File.Delete(PendingUpdatePath);

      return string.IsNullOrWhiteSpace(version) ? null : version;
    }
    catch (Exception)
    {
      // Nothing here is worth reporting: without the note there is simply nothing to announce.
      return null;
    }
  }

  /// <summary>
  /// Records which release Setup is about to install so that the program, however it was started,
  /// can say so.
  /// </summary>
  private static void WritePendingUpdate(string version)
  {
    // A null version from the feed simply writes no note.
    if (string.IsNullOrWhiteSpace(version))
    {
      return;
    }

    try
    {
      Directory.CreateDirectory(DataFolder);

      File.WriteAllText(PendingUpdatePath, version);
    }
    catch (Exception)
    {
      // Losing the note costs a missing announcement. It must not cost the update itself.
    }
  }

  /// <summary>
  /// Starts a detached, hidden helper that waits for the installer to appear and to finish, and
  /// then starts this program again unless it is already running.
  ///
  /// If the installer never appears, for example because the UAC prompt was cancelled, there is
  /// nothing to wait for, and after two minutes this gives up quietly.
  /// </summary>
  private static void StartRelauncher(string installerPath)
  {
    // ProcessPath can be null in some hosting cases, and then no automatic restart is attempted.
    var app = Environment.ProcessPath;

    if (string.IsNullOrWhiteSpace(app))
    {
      return;
    }

    // Get-Process matches by name without extension, so both names are stripped of it here.
    var setupName = Path.GetFileNameWithoutExtension(installerPath);
    var selfName = Path.GetFileNameWithoutExtension(app);

    // The helper logs into this folder, so make sure it exists.
    try
    {
      Directory.CreateDirectory(DataFolder);
    }
    catch (Exception)
    {
      // A folder that could not be created must not stop the update, which needs none of this.
    }

    // By process name rather than pid, polling rather than blocking so that giving up cannot
    // wait forever, and logged so that what actually happened can be looked up.
    var script = string.Join("; ", new[]
    {
      $"$log = '{Quote(RelaunchLogPath)}'",
      $"$app = '{Quote(app)}'",
      $"$setup = '{Quote(setupName)}'",
      $"$self = '{Quote(selfName)}'",
      "function Note($m) { try { Add-Content -Path $log -Value ((Get-Date).ToString('s') + '  ' + $m) } catch { } }",
      "Note ('waiting for ' + $setup)",
      "$deadline = (Get-Date).AddMinutes(2)",
      "while (-not (Get-Process -Name $setup -ErrorAction SilentlyContinue) -and (Get-Date) -lt $deadline) { Start-Sleep -Milliseconds 500 }",
      "if (Get-Process -Name $setup -ErrorAction SilentlyContinue) { Note 'setup is running' } else { Note 'setup never appeared - the UAC prompt was probably declined' }",
      "while (Get-Process -Name $setup -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 500 }",
      "Start-Sleep -Seconds 3",
      "if (Get-Process -Name $self -ErrorAction SilentlyContinue) { Note 'already running - the installer reopened it, nothing to do'; exit }",
      "try { Start-Process -FilePath $app -ArgumentList '--updated'; Note ('started ' + $app) } catch { Note ('could not start ' + $app + ' - ' + $_.Exception.Message) }",
    });

    try
    {
      // The script is passed inside double quotes, so every value in it is put in single-quoted
      // PowerShell strings through Quote rather than interpolated raw.
      Process.Start(new ProcessStartInfo
      {
        FileName = "powershell.exe",
        Arguments = $"-NoProfile -NonInteractive -WindowStyle Hidden -Command \"{script}\"",
        UseShellExecute = false,
        CreateNoWindow = true,
      });
    }
    catch (Exception)
    {
      // If even this cannot start we have lost nothing more than a nicer restart; the update
      // still happened and the user can open the app by hand.
    }
  }

  /// <summary>
  /// For PowerShell's own string rules, where every kind of single quote, typographic ones
  /// included, ends a single-quoted string.
  /// </summary>
  private static string Quote(string value) => value
    .Replace("'", "''")
    .Replace("\u2018", "\u2018\u2018")
    .Replace("\u2019", "\u2019\u2019")
    .Replace("\u201A", "\u201A\u201A")
    .Replace("\u201B", "\u201B\u201B");
}
