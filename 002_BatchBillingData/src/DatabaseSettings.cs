using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace BatchBilling.Data;

/// <summary>
/// Where the practice's data lives and how to reach it.
///
/// SQLite is the default and the only option that needs nothing installed: a <c>.db</c> file on the
/// shared folder, which a second terminal opens unchanged. SQL Server exists for a practice
/// where more than one person needs to write at once, and it is chosen here rather than written
/// into the code, so moving is an administrator's decision and not a developer's.
/// </summary>
public sealed class DatabaseSettings
{
    public DatabaseProvider Provider { get; set; }

    /// <summary>Where the SQLite file is. Left empty, the shared folder's <c>data/billing.db</c> is used.</summary>
    public string? FilePath { get; set; }

    /// <summary>
    /// The encrypted location. The old plaintext name is read once and renamed by
    /// <c>DatabaseMigration</c>; new installs only ever create this one.
    /// </summary>
    public static string DefaultFile => Resolve(File.Exists(EncryptedFile), File.Exists(LegacyFile));

    /// <summary>Which file to open, given what is actually on disk.</summary>
    /// <remarks>
    /// A plaintext file left behind by an interrupted migration does not outrank the encrypted one: opening
    /// the pair would silently start a new database rather than refusing it, which is the loss the migration
    /// exists to prevent. Extracted so that this rule is tested directly rather than restated in a test.
    /// </remarks>
    internal static string Resolve(bool encryptedExists, bool legacyExists)
        => !encryptedExists && legacyExists ? LegacyFile : EncryptedFile;

    /// <summary>
    /// The encrypted file sits under data/ and the legacy one directly in the shared folder, so
    /// both can exist side by side.
    /// </summary>
    public static string EncryptedFile => AppPaths.InData("billing.db");
    public static string LegacyFile => AppPaths.InShared("batchbilling.db");
    /// <summary>
    /// A blank or whitespace FilePath counts as unset. DefaultFile checks the disk on every call,
    /// so the result can change once a migration finishes.
    /// </summary>
    public string SqliteFile => string.IsNullOrWhiteSpace(FilePath) ? DefaultFile : FilePath;

    /// <summary>
    /// Any provider other than SqlServer gets the SQLite string.
    /// </summary>
    public string ConnectionString => Provider switch
    {
        DatabaseProvider.SqlServer => SqlServerConnectionString,
        _ => SqliteConnectionString
    };

    /// <summary>Something short for the Settings screen to show, without exposing secrets.</summary>
    public string Describe() => Provider switch
    {
        DatabaseProvider.SqlServer => "server  " + Server + ", database " + Database,
        _ => "file  " + SqliteFile
    };

    /// <summary>Incomplete settings are better discovered when saved than when the first query fails.</summary>
    public string? WhatIsMissing()
    {
        if (Provider == DatabaseProvider.Sqlite)
        {
            // SQLite needs nothing more, because an empty FilePath falls back to DefaultFile.
            return null;
        }

        if (string.IsNullOrWhiteSpace(Server))
        {
            return "The server name is needed.";
        }

        if (string.IsNullOrWhiteSpace(Database))
        {
            return "The database name is needed.";
        }

        // The password is not checked, so an empty one is passed through to the server.
        if (string.IsNullOrWhiteSpace(UserId))
        {
            return "The login is needed.";
        }

        return null;
    }

    /// <summary>
    /// ReadWriteCreate creates the file on first open, so a mistyped FilePath starts a new empty
    /// database instead of failing.
    /// </summary>
    private string SqliteConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = SqliteFile,
        Mode = SqliteOpenMode.ReadWriteCreate,
        Cache = SqliteCacheMode.Shared
    }.ToString();

    /// <summary>
    /// Null fields become empty strings so the builder accepts them. ConnectTimeout is in seconds,
    /// so an unreachable server fails after about 10 seconds, and Encrypt requires TLS.
    /// </summary>
    private string SqlServerConnectionString => new SqlConnectionStringBuilder
    {
        DataSource = Server ?? string.Empty,
        InitialCatalog = Database ?? string.Empty,
        UserID = UserId ?? string.Empty,
        Password = Password ?? string.Empty,
        ConnectTimeout = 10,
        Encrypt = true
    }.ToString();

    public string? Server { get; set; }
    public string? Database { get; set; }
    public string? UserId { get; set; }

    public string? Password { get; set; }

    /// <summary>
    /// Accepted for a server with a certificate the workstation does not hold, because some hospital
    /// networks have one - it names SQL Server.
    ///
    /// This is recorded but deliberately has no effect: the <c>database.json</c> it lives in sits in
    /// plaintext in a world-readable folder, so a file that also determines how the connection is
    /// made can not be shown to a workstation before the data layer opens and is therefore never
    /// applied automatically. Turning it on is an edit to the data-layer code, not to this file.
    /// The settings screen does not offer it for that reason.
    /// </summary>
    public bool TrustServerCertificate { get; set; }
}
