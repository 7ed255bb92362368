using System.IO;

namespace BatchBilling.Data;

/// <summary>
/// Where the program writes its files.
///
/// Two places, and the split is the whole point: what the billing office has to share is not
/// what each operator happens to like, so it lives where every terminal can reach it, and what
/// belongs to one person on one computer stays with that person.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// This name is used for the shared folder, for the per-user folder under ApplicationData and,
    /// in lower case, for the Linux shared folder, so changing it moves all of them.
    /// </summary>
    private const string FolderName = "BatchBilling";

    /// <summary>
    /// The share the billing office has to be able to see: the database, the setup, the payee
    /// maps. It lives somewhere every computer in the practice can open, because "who produced
    /// which file" is a question asked of all of them rather than of one person.
    /// </summary>
    public static string SharedData { get; } = ResolveShared();

    /// <summary>The payee maps that belong to the billing office rather than to any one provider.</summary>
    public static string Maps { get; } = Path.Combine(SharedData, "maps");
    /// <summary>
    /// Logs and dumps live with the shared data, so every terminal writes to one place.
    /// </summary>
    public static string Logs { get; } = Path.Combine(SharedData, "logs");
    public static string Dumps { get; } = Path.Combine(SharedData, "dumps");

    /// <summary>What belongs to one person on one computer, and is nobody else's business.</summary>
    public static string UserData { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName);

    /// <summary>
    /// These helpers only combine paths and never create a folder, so a caller that writes must
    /// call EnsureDirectory or EnsureShared first.
    /// </summary>
    public static string InShared(string fileName) => Path.Combine(SharedData, fileName);
    public static string InConfig(string fileName) => Path.Combine(Config, fileName);
    public static string InVault(string fileName) => Path.Combine(Vault, fileName);
    public static string InData(string fileName) => Path.Combine(Data, fileName);
    public static string InUser(string fileName) => Path.Combine(UserData, fileName);
    public static string InMaps(string fileName) => Path.Combine(Maps, fileName);
    public static string InLogs(string fileName) => Path.Combine(Logs, fileName);
    public static string InDumps(string fileName) => Path.Combine(Dumps, fileName);
    /// <summary>
    /// Static initialisers run in textual order, so SharedData is already set when these run.
    /// Moving them above SharedData would pass null to Path.Combine, which throws.
    /// </summary>
    public static string Config { get; } = Path.Combine(SharedData, "config");
    public static string Vault { get; } = Path.Combine(SharedData, "vault");
    public static string Data { get; } = Path.Combine(SharedData, "data");

    /// <summary>Creates the folder shared by everyone, and only if it does not already exist.</summary>
    public static void EnsureShared()
    {
        EnsureDirectory(SharedData);
    }

    /// <summary>Creates a directory only if it does not already exist.</summary>
    /// <remarks>
    /// Also guards the operator writing to place it cannot write to: the shared folder is created
    /// by the Windows installer and grants write access to everyone who uses this computer. If it
    /// is missing and can not be created, the reason is the installer has not run there, and that
    /// is said plainly, rather than letting a later write fail with
    /// <c>UnauthorizedAccessException</c> while trying to create a database or the audit log.
    /// </remarks>
    public static void EnsureDirectory(string path)
    {
        // An empty path, such as the directory of a bare file name, means the current directory,
        // so nothing is created.
        if (string.IsNullOrEmpty(path) || Directory.Exists(path))
        {
            return;
        }

        try
        {
            // CreateDirectory also creates missing parents, and does nothing if another terminal
            // created the folder a moment earlier.
            Directory.CreateDirectory(path);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            throw new InvalidOperationException(
                $"The folder {path} does not exist and could not be created ({ex.Message}). It is " +
                "created by the installer and shared by everyone who uses this computer, so an " +
                "administrator needs to create it once.", ex);
        }
    }

    /// <summary>
    /// The shared folder sits somewhere every computer in the practice can open.
    /// On Windows that is <c>C:\ProgramData</c>, which even the standard user can read but not write.
    /// </summary>
    private static string ResolveShared()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FolderName);
        }

        if (OperatingSystem.IsMacOS())
        {
            // Fixed path with the capitalised name; only the Linux path is lowercased.
            return "/Library/Application Support/BatchBilling";
        }

        // CommonApplicationData on Unix is /usr/share, which a standard account cannot write.
        return OperatingSystem.IsLinux()
            ? "/var/lib/" + FolderName.ToLowerInvariant()
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FolderName);
    }
}
