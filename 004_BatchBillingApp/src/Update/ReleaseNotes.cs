using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchBilling.App.Update;

/// <summary>
/// One release as it appears in what's-new: the version, the day it went out,
/// and what changed.
/// </summary>
public sealed record ReleaseNoteEntry(
    string Version,
    DateOnly? Released,
    IReadOnlyList<string> Changes);

/// <summary>
/// The release notes shipped beside the app: a JSON list in
/// release-notes.json — editable without a reinstall.
///
/// The reader is tolerant: a missing or malformed file ends the same way — an
/// empty log — so what's-new degrades to its copy and never breaks the
/// update itself.
/// </summary>
public sealed class ReleaseNotes
{
    /// <summary>The notes file's name, read from beside the app.</summary>
    public const string FileName = "release-notes.json";

    /// <summary>Nothing on disk and nothing to report: no release entries, no drafts.</summary>
    public static ReleaseNotes Empty { get; } = new([], []);

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,   // "version" reads the same as "Version"
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private ReleaseNotes(
        IReadOnlyList<ReleaseNoteEntry> entries, IReadOnlyList<string> unreleased)
    {
        Entries    = entries;
        Unreleased = unreleased;
    }

    /// <summary>
    /// Released versions, newest first. Empty for an unreadable file.
    /// </summary>
    public IReadOnlyList<ReleaseNoteEntry> Entries { get; }

    /// <summary>
    /// Notes on work not yet shipped — for an update prompt that wants to say
    /// what is COMING, not what landed.
    /// </summary>
    public IReadOnlyList<string> Unreleased { get; }

    /// <summary>
    /// Nothing released and nothing to report — blank lines and an unreadable
    /// file both land here.
    /// </summary>
    public bool IsEmpty => Entries.Count == 0 && Unreleased.Count == 0;

    /// <summary>
    /// THIS app's release notes — release-notes.json in its own folder.
    /// Anything unreadable is an empty log, never an error.
    /// </summary>
    public static ReleaseNotes Shipped() =>
        Load(Path.Combine(AppContext.BaseDirectory, FileName));

    public static ReleaseNotes Load(string path)
    {
        try
        {
            // Any read failure, such as a locked or unreadable file, gives the empty log, the same
            // result as a missing file.
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : Empty;
        }
        catch (Exception)
        {
            return Empty;
        }
    }

    /// <summary>
    /// Parses the document. Entries that don't carry a readable version are
    /// dropped, and entries with no lines that mean anything drop out — an
    /// empty bullet is not a release.
    /// </summary>
    public static ReleaseNotes Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Empty;

        Document? document;
        try
        {
            // A leading byte-order mark or whitespace is stripped before parsing, so a file saved
            // with one still reads.
            document = JsonSerializer.Deserialize<Document>(json.TrimStart('\uFEFF', ' ', '\r', '\n', '\t'), Options);
        }
        catch (JsonException)
        {
            return Empty;
        }
        // A JSON literal null deserializes to null rather than throwing, so it is handled
        // separately.
        if (document is null) return Empty;

        var released = new List<ReleaseNoteEntry>();
        foreach (var entry in document.Released ?? [])
        {
            var changes = Sentences(entry?.Changes);
            // Entries with no version, a version that won't parse, or only blank change lines are
            // skipped rather than failing the whole file.
            if (entry?.Version is null || !TryThreeParts(entry.Version, out _) || changes.Count == 0)
                continue;

            released.Add(new ReleaseNoteEntry(entry.Version.Trim(), Day(entry.Released), changes));
        }
        // Sorted newest first by numeric version, whatever the file order. For example, 1.0.10
        // ranks above 1.0.9, where a text sort would not.
        released.Sort((left, right) => ComparableVersion(right.Version).CompareTo(ComparableVersion(left.Version)));

        return new ReleaseNotes(released, Sentences(document.Unreleased));
    }

    /// <summary>
    /// The entry for one version, or null when that version's changelog isn't
    /// recorded (a build that slipped the version bump).
    /// </summary>
    public ReleaseNoteEntry? For(string? version) =>
        version is not null && TryThreeParts(version, out var wanted)
            ? Entries.FirstOrDefault(e => ComparableVersion(e.Version) == wanted)
            : null;

    public ReleaseNoteEntry? For(Version version) => For(version.ToString(3));

    /// <summary>
    /// Everything after the running version, newest first — the updater uses
    /// this to say what the next version is BRINGING rather than describing
    /// the one already installed. A build that is ahead of every entry — local
    /// development — yields nothing, so the prompt falls back to its copy
    /// instead of inventing notes.
    /// </summary>
    public IReadOnlyList<ReleaseNoteEntry> Since(Version running)
    {
        var current = ThreeParts(running);
        // Strictly newer only; the running version's own entry is excluded. A four-part running
        // number is cut to three parts first.
        return Entries.Where(e => ComparableVersion(e.Version) > current).ToList();
    }

    private static List<string> Sentences(List<string>? lines) =>
        (lines ?? [])
        .Where(line => !string.IsNullOrWhiteSpace(line))
        .Select(line => line.Trim())
        .ToList();

    private static DateOnly? Day(string? value) =>
        DateOnly.TryParse(
            value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day
            : null;

    private static bool TryThreeParts(string value, out Version version)
    {
        if (System.Version.TryParse(value.Trim(), out var parsed))
        {
            version = ThreeParts(parsed);
            return true;
        }

        // The out value is 0.0.0 on failure, which matches the ranking ComparableVersion gives
        // unreadable versions.
        version = new Version(0, 0, 0);
        return false;
    }

    // "1.0.34" and "1.0.34.0" (the assembly's own four-part number) both
    // become 1.0.34, so they compare equal here.
    private static Version ThreeParts(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0));

    // "1.0" parses with Build == -1; ThreeParts makes it 1.0.0. A version that
    // cannot be read simply ranks below every real release.
    private static Version ComparableVersion(string version) =>
        TryThreeParts(version, out var parsed) ? parsed : new Version(0, 0, 0);

    /// <summary>
    /// The document shape: unreleased notes and a released list, newest first
    /// by convention (the order is fixed again on parse, so a hand edit that
    /// breaks it cannot reorder what's-new).
    /// </summary>
    private sealed class Document
    {
        public List<string>? Unreleased { get; init; }
        public List<Entry>?  Released   { get; init; }
    }

    private sealed class Entry
    {
        public string?       Version  { get; init; }
        [JsonPropertyName("released")]
        public string?       Released { get; init; }
        public List<string>? Changes { get; init; }
    }
}
