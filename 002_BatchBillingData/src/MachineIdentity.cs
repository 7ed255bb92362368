using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BatchBilling.Data;

/// <summary>
/// An identifier for THIS machine, for things that must not follow a copied file.
///
/// Not a secret, and that is worth stating: anyone who can read this machine
/// can read it. It ties stored data to the machine; it does not protect it.
/// </summary>
public static class MachineIdentity
{
    /// <summary>Read once. It does not change between restarts.</summary>
    public static string Value => Cached.Value;

    /// <summary>
    /// Thread-safe Lazy runs Read once per process. An exception it throws is cached too, so a
    /// failed lookup keeps failing until restart.
    /// </summary>
    static readonly Lazy<string> Cached = new(Read, isThreadSafe: true);

    const int CommandTimeoutMilliseconds = 10_000;

    static string Read()
    {
        // Linux and macOS only; any other system gets a clear refusal below.
        if (OperatingSystem.IsLinux())
        {
            // The first readable, non-empty file wins, so /etc/machine-id takes precedence
            // whenever both exist.
            foreach (var candidate in LinuxCandidates)
            {
                var value = TryReadFile(candidate);
                if (value is not null) return value;
            }
            // Throwing here rather than returning a placeholder keeps every unidentified machine
            // from sharing one value.
            throw new PlatformNotSupportedException(
                "This machine has neither /etc/machine-id nor /var/lib/dbus/machine-id, so there " +
                "is nothing stable to tie a stored secret to. Run systemd-machine-id-setup, or set " +
                "the connection again on a machine that has one.");
        }

        if (OperatingSystem.IsMacOS())
        {
            return ReadPlatformUuid()
                ?? throw new PlatformNotSupportedException(
                    "IOPlatformUUID could not be read from ioreg, so there is nothing stable to " +
                    "tie a stored secret to.");
        }

        // Name the place, not just the failure.
        throw new PlatformNotSupportedException(
            $"No machine identifier is defined for {RuntimeInformation.OSDescription.Trim()}.");
    }

    /// <summary>
    /// /etc first, and /var/lib/dbus as the fallback.
    /// </summary>
    static readonly string[] LinuxCandidates = { "/etc/machine-id", "/var/lib/dbus/machine-id" };

    static string? TryReadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Trimming drops the trailing newline these files usually end with, so the same
            // machine always yields the same string.
            var value = File.ReadAllText(path).Trim();

            // An empty file is not an identity, it is a missing one that has not
            // been noticed.
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The platform UUID as ioreg reports it, without taking a dependency to do it.
    ///
    /// Its absolute path is used rather than relying on PATH. Null when the
    /// command cannot be run or its output holds no usable value.
    /// </summary>
    static string? ReadPlatformUuid()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "/usr/sbin/ioreg",
                Arguments = "-rd1 -c IOPlatformExpertDevice",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };

            using var process = Process.Start(psi);
            if (process is null) return null;

            // Standard output is read to the end before waiting, so a full pipe cannot stall the
            // child process. Standard error is redirected but never read.
            var output = process.StandardOutput.ReadToEnd();
            // The timeout only bounds the wait after output ends, and its result is ignored:
            // whatever was read is parsed either way.
            process.WaitForExit(CommandTimeoutMilliseconds);

            var line = output
                .Split('\n')
                .FirstOrDefault(l => l.Contains("IOPlatformUUID", StringComparison.Ordinal));
            if (line is null) return null;

            // The line looks like "IOPlatformUUID" = "value". The last quoted piece is the value,
            // and if only the key came back the check below rejects it.
            var quoted = line.Split('"', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim();
            return string.IsNullOrEmpty(quoted) || quoted.Contains("IOPlatformUUID", StringComparison.Ordinal)
                ? null
                : quoted;
        }
        catch (Exception)
        {
            // Any failure to start or parse the command reads as no identifier, and the caller
            // turns that into a refusal.
            return null;
        }
    }
}
