using System.IO;
using System.Runtime.InteropServices;
using BatchBilling.Data;

namespace BatchBilling.App.Support;

/// <summary>
/// The trail support reads: one line per event in support.log under AppPaths.Logs, rolled over to
/// support.1.log ... support.3.log once it passes a megabyte. Writing never throws: a log that cannot
/// be written must not take the program down with it.
/// </summary>
public static class SupportLog
{
    private const long MaxBytes = 1_000_000;
    private const int Kept = 3;
    private static readonly object Gate = new();

    private static string FilePath => AppPaths.InLogs("support.log");

    /// <summary>Marks where one run's lines begin; every terminal writes to the same shared log.</summary>
    public static void StartSession(string version) =>
        Write($"--- Batch Billing {version} started on {Environment.MachineName} ({RuntimeInformation.OSDescription}) ---");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.Logs);
                Roll();
                using var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(stream);
                writer.WriteLine($"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {message}");
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>What was being done when it failed, and the whole exception.</summary>
    public static void Failure(string what, Exception error) => Write($"FAILED {what}: {error}");

    private static void Roll()
    {
        var current = new FileInfo(FilePath);
        if (!current.Exists || current.Length < MaxBytes) return;

        // The oldest goes; each other moves one along.
        File.Delete(AppPaths.InLogs($"support.{Kept}.log"));
        for (var i = Kept - 1; i >= 1; i--)
        {
            var older = AppPaths.InLogs($"support.{i}.log");
            if (File.Exists(older)) File.Move(older, AppPaths.InLogs($"support.{i + 1}.log"));
        }
        File.Move(FilePath, AppPaths.InLogs("support.1.log"));
    }
}
