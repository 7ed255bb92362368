using System.Globalization;

namespace BatchBilling.Data;

/// <summary>
/// How a decimal amount is carried in a column — the explicit decision for each
/// engine, which is safer than relying on what each one happens to render.
///
///   - SQL Server receives the decimal itself.
///   - SQLite receives exact two-decimal TEXT, formatted with InvariantCulture,
///     so decimal's own textual form survives the round trip untouched and reads
///     back through Decimal.Parse(..., InvariantCulture) as the identical decimal.
/// </summary>
public static class Money
{
    /// <summary>The canonical text form: two decimal places, invariant.</summary>
    public static string ToText(decimal amount) =>
        amount.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Read whatever the column came back as and return the decimal.
    ///
    /// Accepts decimal (SQL Server), text (our SQLite schema), and double (SQLite
    /// REAL, for rows written outside this library). Null reads as zero.
    /// </summary>
    public static decimal FromDb(object? value) => value switch
    {
        null or DBNull => 0m,
        decimal d => d,
        double d => (decimal)d,
        string s => decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture),
        _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
    };

    // ---- provider-specific values ------------------------------------------------------
    //
    // For SQLite these return invariant text; for SQL Server the managed value itself.

    /// <summary>The amount as a parameter value for the given engine.</summary>
    public static object ToDb(decimal amount, bool sqlite) => sqlite ? ToText(amount) : amount;

    /// <summary>The rate as invariant text, at its own precision.</summary>
    public static string RateToText(decimal rate) =>
        rate.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike amounts, a rate keeps its own scale, so 0.0725m is stored as "0.0725" rather than
    /// being rounded to two places.
    /// </summary>
    public static object RateToDb(decimal rate, bool sqlite) => sqlite ? RateToText(rate) : rate;

    /// <summary>
    /// A timestamp as round-trip ("O") invariant text.
    /// </summary>
    public static string StampToText(DateTimeOffset when) =>
        when.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// A timestamp as a parameter value for the given engine.
    /// </summary>
    public static object StampToDb(DateTimeOffset when, bool sqlite) =>
        sqlite ? StampToText(when) : when;

    /// <summary>
    /// A missing timestamp becomes a null parameter value for either engine. The caller decides how
    /// that maps to a database null.
    /// </summary>
    public static object? StampToDb(DateTimeOffset? when, bool sqlite) =>
        when is { } v ? StampToDb(v, sqlite) : null;

    /// <summary>
    /// Either engine, back to the instant it stored. Null reads as the default value.
    /// </summary>
    public static DateTimeOffset StampFromDb(object? value) => value switch
    {
        null or DBNull => default,
        DateTimeOffset o => o,
        DateTime dt => new DateTimeOffset(dt, TimeSpan.Zero),
        string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind),
        _ => throw new InvalidOperationException($"{value} is not a timestamp."),
    };

    /// <summary>
    /// Unlike StampFromDb, a null column stays null here instead of becoming
    /// default(DateTimeOffset).
    /// </summary>
    public static DateTimeOffset? StampOrNull(object? value) =>
        value is null or DBNull ? null : StampFromDb(value);
}

/// <summary>
/// Per-run buffer for rendered documents, kept under the system temp folder and
/// overwritten with zeros before it is removed.
/// </summary>
public sealed class PlaintextScratch
{
    readonly string _root;
    readonly List<string> _written = new();

    /// <summary>
    /// Without a root, every instance shares one folder under the temp path, which is why Sweep can
    /// find what an earlier run left there.
    /// </summary>
    public PlaintextScratch(string? root = null) =>
        _root = root ?? Path.Combine(Path.GetTempPath(), "BatchBilling-scratch");

    /// <summary>The folder that holds our scratch. Exposed so a test
    /// need not spell it independently.</summary>
    public string Root => _root;

    /// <summary>
    /// What a previous run left behind. `Dispose` scrubs its own run only, and a process that died —
    /// a crash, a kill — never reached it, so this is the hygiene the write-side cannot deliver.
    /// </summary>
    public void Sweep()
    {
        if (!Directory.Exists(_root)) return;
        // Files are scrubbed first, so their contents are zeroed before the folders holding them
        // are deleted.
        foreach (var file in SafeFiles(_root)) Scrub(file);
        foreach (var dir in SafeDirectories(_root))
        { try { Directory.Delete(dir, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best-effort: sweep may race another run or antivirus */ } }
    }

    /// <summary>
    /// Write content to its OWN per-call subfolder, which is why the FILE NAME can stay
    /// the friendly name without two writes of the same name colliding.
    /// </summary>
    public string Write(string fileName, byte[] content)
    {
        // A fresh GUID folder per call lets two writes of "invoice.pdf" sit side by side without
        // overwriting each other.
        var dir = Path.Combine(_root, Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(dir);
        var full = Path.Combine(dir, SafeName(fileName));
        File.WriteAllBytes(full, content);
        // Each path is remembered so Dispose can scrub it. A file whose write failed is never
        // recorded.
        _written.Add(full);
        return full;
    }

    /// <summary>
    /// Scrub every file this instance wrote, and remove its per-call subfolder.
    /// </summary>
    public void Dispose()
    {
        foreach (var path in _written)
        {
            Scrub(path);
            // The per-call subfolder goes too — the friendly name is all that was in it.
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (dir is not null && Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best-effort scrub: failure leaves content but doesn't throw */ }
        }
        // Clearing makes a second Dispose a no-op instead of a second pass over paths that are
        // already gone.
        _written.Clear();
    }

    /// <summary>
    /// Overwrite-then-delete one file. Best-effort by contract — the dispose path must never
    /// throw over a file it could not scrub.
    /// </summary>
    public static void Scrub(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            // An empty file has nothing to overwrite, so it is just deleted.
            var length = new FileInfo(path).Length;
            if (length > 0)
            {
                // FileShare.None makes the overwrite fail, and the file stay, while another
                // process holds it open rather than zeroing it under that process.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
                // The buffer is capped at 64 KiB, so a 200 KB file is zeroed in chunks of 65,536,
                // 65,536, 65,536 and 3,392 bytes.
                var zeros = new byte[Math.Min(length, 64 * 1024)];
                for (long written = 0; written < length;)
                {
                    var n = (int)Math.Min(zeros.Length, length - written);
                    stream.Write(zeros, 0, n);
                    written += n;
                }
                // Flushing to disk makes the zeros reach storage before the delete, not just sit
                // in the OS cache.
                stream.Flush(flushToDisk: true);
            }
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best-effort scrub/sweep: a file we cannot remove is left for the next sweep */ }
    }

    // Listings that come back empty instead of throwing when the folder cannot be
    // read, so an unreadable entry does not abort the sweep.
    static IEnumerable<string> SafeFiles(string folder)
    {
        // Recursive, so files inside every per-call subfolder are reached.
        try { return Directory.GetFiles(folder, "*", SearchOption.AllDirectories); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    static IEnumerable<string> SafeDirectories(string folder)
    {
        try { return Directory.GetDirectories(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    // Stripped of path components and path-unsafe characters — a friendly name is
    // display text and must never become a traversal.
    static string SafeName(string fileName)
    {
        var name = Path.GetFileName(fileName);
        // A name that is empty or only a folder once path parts are stripped still gets a usable
        // file name.
        if (string.IsNullOrWhiteSpace(name)) return "agreement.pdf";
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
