namespace BatchBilling.Data.Security;

/// <summary>
/// The vault as a file: one JSON document per database, sitting next to the
/// data rather than inside it.
///
/// <para>A *sidecar*, deliberately. The alternative — a table inside the
/// encrypted database — has a chicken-and-egg problem that kills exactly the
/// cases this feature exists to serve: you cannot open the table to learn how to
/// open the database. Related material behind one door means losing the door
/// loses everything at once, which is the opposite of what unattended operation
/// needs. A file also survives a full database restore untouched, which is the
/// doc's stated reason for keeping keys <em>out</em> of the dump in the first
/// place ("a leaked backup is not automatically a leaked key").</para>
///
/// <para>It is still inside the vault, in the structural sense: nothing in it
/// can do anything without the data it pairs with, and an enrolled deployment
/// that loses it loses its protection. <strong>Losing the <em>database</em> is
/// recoverable; losing the vault is not</strong> — that asymmetry is why the
/// vault wants its own backup and why nothing here auto-migrates near it. The
/// backup path that stamps an install marker onto a dump does not touch this
/// file, and neither does anything else: there is no "export database" code in
/// this tree to forget, because there was never going to be one for keys.</para>
/// </summary>
public sealed class VaultStore
{
    private readonly string _path;

    /// <summary>
    /// With no path given, the default is a file named keyvault.json in the application's vault
    /// directory.
    /// </summary>
    public VaultStore(string? path = null)
        => _path = path ?? AppPaths.InVault("keyvault.json");

    public string Path => _path;

    public bool Exists => File.Exists(_path);

    public VaultFile? Read()
    {
        try
        {
            // A missing file returns null without throwing. ReadFailure later separates this case
            // from a damaged file by checking Exists.
            return Exists ? KeyVault.Deserialize(File.ReadAllText(_path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Surfaced as "not readable" by the caller, exactly as a malformed
            // file is — the next retry, once the condition clears, works.
            return null;
        }
    }

    /// <summary>Write to a sibling file and move it over: a crash mid-write must
    /// never leave a half-written vault, because a half-written vault looks, to
    /// its consumer, exactly like lost keys.</summary>
    public void Write(VaultFile vault)
    {
        AppPaths.EnsureDirectory(System.IO.Path.GetDirectoryName(_path) ?? string.Empty);

        // The staging file sits beside the target so the move stays on the same volume. A leftover
        // .new file from a crash is overwritten by the next write.
        string staging = _path + ".new";
        File.WriteAllText(staging, KeyVault.Serialize(vault));
        // Overwrite replaces the previous vault in one move, so a reader sees either the old file
        // or the new one.
        File.Move(staging, _path, overwrite: true);
    }
}
