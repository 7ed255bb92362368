using BatchBilling.Data;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.App.Session;

/// <summary>
/// The preselection of the column map that reads the input format.
///
/// The chooser preselects the standard map, `import-map.standard.json`, and a user
/// picks another when their layout needs one of its own.
///
/// It is one default map in the app-data maps folder, seeded once from the sample
/// the package ships next to the binaries; the sample stays where it is.
/// </summary>
public static class StandardMap
{
    /// <summary>The shipped default's file name, as it appears in the chooser's own list.</summary>
    public const string FileName = "import-map.standard.json";

    /// <summary>
    /// The default as the package shipped it beside the binaries, in the samples folder.
    /// Null when it is not there.
    /// </summary>
    public static string? Shipped()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "samples", FileName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>The folder the saved maps live in, created on demand. Null where it cannot be made.</summary>
    public static string? Folder()
    {
        try
        {
            AppPaths.EnsureDirectory(AppPaths.Maps);
            return AppPaths.Maps;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The one default map for this data folder — seeded from the shipped sample on the
    /// first call. Falls back to the shipped sample when the folder is not available,
    /// and is null when neither is.
    /// </summary>
    public static string? Ensure() => Ensure(Shipped(), Folder());

    /// <summary>
    /// Whether <paramref name="path"/> is the default: the shipped sample's own path,
    /// or a file byte for byte identical with it.
    /// </summary>
    public static bool IsStandard(string? path) => IsStandard(path, Shipped());

    internal static string? Ensure(string? shipped, string? folder)
    {
        // Without a maps folder the shipped sample is used in place, or null when there is none.
        if (folder is null) return shipped;

        var target = Path.Combine(folder, FileName);
        // An existing copy is returned as it is and never refreshed from the sample, so a user's
        // edits to it survive.
        if (File.Exists(target)) return target;
        if (shipped is null) return null;

        try
        {
            // Copy does not overwrite, so a file that appears after the check makes this throw and
            // fall back to the sample.
            File.Copy(shipped, target);
            return target;
        }
        catch (Exception)
        {
            // Where the copy fails, the shipped sample is read in place.
            return shipped;
        }
    }

    internal static bool IsStandard(string? path, string? shipped)
    {
        // A blank path or a missing sample is never the default.
        if (string.IsNullOrWhiteSpace(path) || shipped is null) return false;
        try
        {
            // Only the text of the two paths is compared, ignoring case. Another spelling of the
            // same file falls through to the byte check.
            if (string.Equals(path, shipped, StringComparison.OrdinalIgnoreCase)) return true;
            return File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(File.ReadAllBytes(shipped));
        }
        catch (Exception)
        {
            // Unreadable files count as not standard rather than throwing.
            return false;
        }
    }
}
