using System.Data.Common;
using System.Runtime.InteropServices;
using BatchBilling.Data.Security;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

namespace BatchBilling.Data;

/// <summary>
/// Opens connections to whichever database the administrator chose.
///
/// SQLite is the default: a <c>.db</c> file lives on the shared folder, a second computer
/// opens the same file, and the volume setup already guarantees the lock can be taken. SQL Server
/// is available without writing any code — one connection string — for a practice where more than
/// one person needs to write at once.
///
/// Everything above this layer asks for a <see cref="DbConnection"/> and names its columns in a way
/// both providers accept, so the repositories stay provider-free.
/// </summary>
public sealed class Connections
{
    private readonly DatabaseSettings _settings;
    private readonly Func<DataEncryptionKey?> _key;

    static Connections()
    {
        // SQLCipher is the system's libsqlcipher.so.0 (Debian's libsqlcipher0), loaded in place of
        // the plain sqlite3 library the provider asks for; it reads plaintext files as well. Where
        // it cannot be loaded the default library is used, and that one ignores PRAGMA key. SQLCipher
        // does not check a key at open time, so any mistake about the key shows up at the first read.
        NativeLibrary.SetDllImportResolver(typeof(SQLitePCL.SQLite3Provider_sqlite3).Assembly, (name, _, _) =>
            name == "sqlite3" && NativeLibrary.TryLoad("libsqlcipher.so.0", out IntPtr cipher) ? cipher : IntPtr.Zero);
        SQLitePCL.Batteries_V2.Init();
    }

    /// <param name="key">
    /// The data encryption key for the SQLite file, produced from the vault password. Kept as a
    /// function rather than a value so it is read when a connection is opened, not captured at
    /// the moment the data layer was wired up - the vault password arrives after the program
    /// starts.
    /// </param>
    public Connections(DatabaseSettings settings, Func<DataEncryptionKey?>? key = null)
    {
        _settings = settings;
        // With no key supplied, the function returns null and the file opens as plain SQLite.
        _key = key ?? (() => null);
    }

    public DatabaseProvider Provider => _settings.Provider;

    public bool IsSqlite => _settings.Provider == DatabaseProvider.Sqlite;

    /// <summary>The database being used, for the Settings screen and for error messages.</summary>
    public DatabaseSettings Settings => _settings;

    /// <summary>Opens a connection, creating the containing directory first for SQLite.</summary>
    public DbConnection Open()
    {
        if (IsSqlite)
        {
            // Creates the folder for the database file only when it is missing, with a clear
            // message about the installer when it cannot be created.
            AppPaths.EnsureDirectory(Path.GetDirectoryName(_settings.SqliteFile) ?? string.Empty);
        }

        DbConnection connection = IsSqlite
            ? new SqliteConnection(_settings.ConnectionString)
            : new SqlConnection(_settings.ConnectionString);

        connection.Open();

        if (connection is SqliteConnection)
        {
            DataEncryptionKey? key = _key();
            // The header is checked before the key is applied. A file that does not exist yet
            // counts as not plaintext, so a new database is encrypted from its first write.
            if (key != null && !IsPlaintextDatabase(_settings.SqliteFile))
            {
                // The key is a raw 32-byte value as a SQLCipher hex literal, so SQLCipher does not
                // run the password through PBKDF2 a second time.
                Execute(connection, "PRAGMA key = \"x'" + key.ToSqlCipherHex() + "'\";");
            }

            // WAL lets the billing software read while the importer writes, which is the ordinary
            // one-person-one-time-taking-a-file case.
            Execute(connection, "PRAGMA journal_mode = WAL;");

            // How long a statement waits when another process holds the write lock before giving a
            // SQLITE_BUSY. This must be set on EVERY connection, which is why it lives here rather
            // than in the schema step: it applies to other processes of this program sharing the same
            // database (e.g. one importing while another edits), each of which opens its own
            // connection. All writes in this app are bounded single statements, so a 5-second bound
            // turns a fast failure under contention into a bounded wait.
            Execute(connection, "PRAGMA busy_timeout = 5000;");
        }

        return connection;
    }

    /// <summary>
    /// Whether the file begins with the standard 16-byte plaintext SQLite header.
    /// </summary>
    /// <remarks>
    /// A SQLCipher database has no recognisable header, so PRAGMA key on a plaintext file is the
    /// wrong operation - it makes every page unreadable. A database left plaintext because the
    /// vault was not open when it was created stays plaintext until it is deliberately
    /// re-protected; leaving it there silently is acceptable, and using a no-op key here is not.
    /// </remarks>
    public static bool IsPlaintextDatabase(string path)
    {
        ReadOnlySpan<byte> magic = "SQLite format 3\0"u8;
        try
        {
            if (!File.Exists(path))
            {
                // A missing file is reported as not plaintext, so the key is applied when it is
                // created.
                return false;
            }

            using FileStream stream = File.OpenRead(path);
            byte[] buffer = new byte[magic.Length];
            // Read can return fewer bytes than asked for. A file shorter than 16 bytes, including
            // an empty one, counts as not plaintext.
            return stream.Read(buffer) == magic.Length && magic.SequenceEqual(buffer);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file also counts as not plaintext; the open that follows reports the
            // real error.
            return false;
        }
    }

    /// <summary>
    /// Opens and closes one connection, reporting failure as a readable message rather than an exception.
    /// </summary>
    /// <remarks>
    /// For an administrator checking a server before trusting it with the practice's data.
    ///
    /// A failure to open the database is also how the application notices that it has been handed the
    /// wrong vault password: the data encryption key is derived from the password and applied as the
    /// first statement of the connection, so a wrong password produces a file that will not open.
    /// </remarks>
    public string? TryOpen()
    {
        // For SQLite this is always null, so only server settings can stop the open here.
        string? missing = _settings.WhatIsMissing();
        if (missing != null)
        {
            return missing;
        }

        try
        {
            using DbConnection _ = Open();
            return null;
        }
        catch (Exception ex)
        {
            // Only the message is returned; the exception and its stack trace are dropped.
            return ex.Message;
        }
    }

    /// <summary>A named parameter, using the prefix the open connection's own provider expects.</summary>
    public static DbParameter Parameter(DbCommand command, string name, object? value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        // A null Value would make the provider treat the parameter as not supplied, so null
        // becomes DBNull and is stored as SQL NULL.
        parameter.Value = value ?? DBNull.Value;
        return parameter;
    }

    /// <summary>
    /// Used to switch SQLite into WAL before anything can hold a write transaction.
    /// </summary>
    internal static void Execute(DbConnection connection, string sql)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
