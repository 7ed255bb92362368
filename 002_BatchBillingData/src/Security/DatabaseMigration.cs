/*
 * Turns a plaintext SQLite file into a key-encrypted copy with sqlcipher_export. Run first
 * finishes any interrupted run and clears leftovers. It then checks that there is work to do and
 * room on the disk, writes a backup and a marker file, and exports into a work file. Only after
 * Verify passes does it move the work file to the final name, scrub the plain file and delete the
 * marker. The marker therefore exists exactly while a move without a finished scrub is possible.
 * ForgetOldBackups separately scrubs backups older than fourteen days.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace BatchBilling.Data.Security;

/// <summary>
/// Bytes carries the plaintext file's size and Backup the backup path, when the run got that far.
/// DidSomething is true only for Migrated.
/// </summary>
public sealed record MigrationOutcome(MigrationResult Result, string? Problem = null, string? Backup = null, long Bytes = 0)
{
    public bool DidSomething => Result == MigrationResult.Migrated;
}

public sealed class DatabaseMigration
{
    /// <summary>
    /// Backups whose last write time is at least this old are scrubbed by ForgetOldBackups.
    /// </summary>
    public static readonly TimeSpan KeepBackupsFor = TimeSpan.FromDays(14);

    /// <summary>
    /// A 100 MB plain file needs 220 MB free, counting the work file plus slack, before Run
    /// proceeds.
    /// </summary>
    private const double SpaceMultiplier = 2.2;

    private readonly string _plaintext;
    private readonly string _encrypted;
    private readonly string _backupFolder;

    public DatabaseMigration(string? plaintext = null, string? encrypted = null, string? backupFolder = null)
    {
        _plaintext = plaintext ?? DatabaseSettings.LegacyFile;
        _encrypted = encrypted ?? DatabaseSettings.EncryptedFile;
        _backupFolder = backupFolder ?? Path.Combine(AppPaths.SharedData, "pre-encrypt-backup");
    }

    /// <summary>
    /// This is the export target. It takes the final name only after Verify passes, so a partial
    /// export never looks like a finished database.
    /// </summary>
    private string WorkFile => _encrypted + ".new";

    /// <summary>
    /// The marker is written before the export and deleted after the scrub. Only its existence is
    /// checked, never its content.
    /// </summary>
    private string Marker => _encrypted + ".migrating";

    public bool IsNeeded()
    {
        return !File.Exists(_encrypted) && Connections.IsPlaintextDatabase(_plaintext);
    }

    public MigrationOutcome Run(DataEncryptionKey key, DateTimeOffset now)
    {
        // A marker beside an encrypted file means an earlier run moved the copy into place but
        // did not scrub the plain file, so that step is finished before the marker is removed.
        if (File.Exists(Marker) && File.Exists(_encrypted))
        {
            // Clearing the SQLite pools closes pooled connections, so none of them still holds the
            // plain file open while it is scrubbed.
            Release();
            try
            {
                if (File.Exists(_plaintext))
                {
                    PlaintextScratch.Scrub(_plaintext);
                }
            }
            catch (Exception error)
            {
                // This returns before Discard, so the marker stays and the next run retries the
                // scrub.
                return new MigrationOutcome(MigrationResult.Failed, error.Message);
            }
        }

        // Discard removes a work file and marker left by a run that stopped before the move. It
        // also removes the marker once the branch above has completed the scrub.
        Discard();

        // An encrypted file that already exists means the migration is done; the marker case was
        // handled above.
        if (File.Exists(_encrypted))
        {
            return new MigrationOutcome(MigrationResult.NothingToDo);
        }

        if (!File.Exists(_plaintext))
        {
            return new MigrationOutcome(MigrationResult.NothingToDo);
        }

        if (!Connections.IsPlaintextDatabase(_plaintext))
        {
            return new MigrationOutcome(
                MigrationResult.Refused,
                _plaintext + " is not a readable SQLite database, so it was left exactly as it is. Nothing has been changed.");
        }

        long size = new FileInfo(_plaintext).Length;
        string? room = Room(size);
        if (room is not null)
        {
            return new MigrationOutcome(MigrationResult.Refused, room);
        }

        string? backup = null;
        try
        {
            // The backup comes first, so every failure message after this point can name a copy of
            // the untouched original.
            backup = Backup(now);
            AppPaths.EnsureDirectory(Path.GetDirectoryName(_encrypted) ?? string.Empty);
            File.WriteAllText(Marker, now.ToString("O", CultureInfo.InvariantCulture));

            Export(key);

            string? problem = Verify(key);
            if (problem is not null)
            {
                // A failed check deletes the work file and marker. The plain file is left as it
                // was.
                Discard();
                return new MigrationOutcome(MigrationResult.Failed, problem, backup, size);
            }

            // Pools are cleared so the connections Verify opened on the work file do not block the
            // move.
            Release();
            File.Move(WorkFile, _encrypted);
            // This order matters. A stop after the move but before the marker is deleted is caught
            // by the recovery branch at the top of Run.
            PlaintextScratch.Scrub(_plaintext);
            Forget(Marker);

            return new MigrationOutcome(MigrationResult.Migrated, null, backup, size);
        }
        catch (Exception error)
        {
            Discard();
            return new MigrationOutcome(
                MigrationResult.Failed,
                error.Message + " Your database has NOT been changed" + (backup is null ? "." : ", and a copy of it is in " + backup + "."),
                backup,
                size);
        }
    }

    private string Backup(DateTimeOffset now)
    {
        AppPaths.EnsureDirectory(_backupFolder);
        // The name is the plain file's stem, a dash, the second-resolution timestamp and the
        // original extension. Because overwrite is true, two runs in the same second share one
        // backup file.
        string name = Path.GetFileNameWithoutExtension(_plaintext) + "-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + Path.GetExtension(_plaintext);
        string path = Path.Combine(_backupFolder, name);
        File.Copy(_plaintext, path, overwrite: true);
        return path;
    }

    private void Export(DataEncryptionKey key)
    {
        DatabaseSettings source = new()
        {
            Provider = DatabaseProvider.Sqlite,
            FilePath = _plaintext,
        };

        using DbConnection connection = new Connections(source).Open();
        // The key is given as a raw x'…' hex literal, which SQLCipher uses as the key bytes
        // directly instead of deriving one from a passphrase. Single quotes in the path are
        // doubled by Escape.
        Connections.Execute(connection, $"ATTACH DATABASE '{Escape(WorkFile)}' AS encrypted KEY \"x'{key.ToSqlCipherHex()}'\";");
        try
        {
            Connections.Execute(connection, "SELECT sqlcipher_export('encrypted');");
            string version = Scalar(connection, "PRAGMA user_version;");
            // The source's user_version is copied across explicitly, so the encrypted copy reports
            // the same schema version number.
            Connections.Execute(connection, "PRAGMA encrypted.user_version = " + version + ";");
        }
        finally
        {
            // The work file is detached even if the export throws, so the connection stops
            // referencing it before Discard deletes it.
            Connections.Execute(connection, "DETACH DATABASE encrypted;");
        }
    }

    /// <summary>
    /// This returns null when the copy passes, or a message on the first problem. The copy must
    /// report "ok" from integrity_check, then every user table in the plain file must have the same
    /// COUNT(*) in the copy. Tables are listed from the plain file only.
    /// </summary>
    private string? Verify(DataEncryptionKey key)
    {
        DatabaseSettings encrypted = new()
        {
            Provider = DatabaseProvider.Sqlite,
            FilePath = WorkFile,
        };

        using DbConnection connection = new Connections(encrypted, () => key).Open();
        string integrity = Scalar(connection, "PRAGMA integrity_check;");
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
        {
            return "The encrypted copy did not pass its integrity check (" + integrity + ").";
        }

        using DbConnection plain = new Connections(new DatabaseSettings { Provider = DatabaseProvider.Sqlite, FilePath = _plaintext }).Open();
        foreach (string table in Tables(plain))
        {
            string was = Scalar(plain, "SELECT COUNT(*) FROM " + QuoteName(table) + ";");
            string now = Scalar(connection, "SELECT COUNT(*) FROM " + QuoteName(table) + ";");
            if (was != now)
            {
                return $"The encrypted copy has {now} rows in {table} where the original has {was}.";
            }
        }

        return null;
    }

    private static IReadOnlyList<string> Tables(DbConnection connection)
    {
        using DbCommand command = connection.CreateCommand();
        // This excludes SQLite's internal tables such as sqlite_sequence, whose counts are not
        // compared.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';";
        List<string> names = [];
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    private static string Scalar(DbConnection connection, string sql)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // A null scalar becomes an empty string rather than null.
        return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private string? Room(long size)
    {
        try
        {
            // The check returns null when free space cannot be determined, whether there is no
            // path root or the call throws an IO, access or argument error. In those cases the
            // check lets the migration proceed. Space is measured on the drive that will hold the
            // encrypted file.
            long needed = (long)(size * SpaceMultiplier);
            string? root = Path.GetPathRoot(Path.GetFullPath(_encrypted));
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }

            long free = new DriveInfo(root).AvailableFreeSpace;
            if (free >= needed)
            {
                return null;
            }

            return $"Encrypting needs about {Megabytes(needed)} of free space and there is {Megabytes(free)}. Nothing has been changed. Free some space and try again.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// For example, 1572864 bytes becomes "1.5 MB".
    /// </summary>
    private static string Megabytes(long bytes) => (bytes / 1024.0 / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB";

    private void Discard()
    {
        Release();
        Forget(WorkFile);
        Forget(Marker);
    }

    private static void Release()
    {
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// IO and access errors on delete are ignored. A file that remains is retried by the next
    /// Discard.
    /// </summary>
    private static void Forget(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Only files that are actually gone after the scrub are counted. An IO or access error stops
    /// the loop and returns the count reached so far.
    /// </summary>
    public int ForgetOldBackups(DateTimeOffset now)
    {
        if (!Directory.Exists(_backupFolder))
        {
            return 0;
        }

        int forgotten = 0;
        try
        {
            foreach (string file in Directory.GetFiles(_backupFolder))
            {
                if (now - File.GetLastWriteTimeUtc(file) < KeepBackupsFor)
                {
                    continue;
                }

                PlaintextScratch.Scrub(file);
                if (!File.Exists(file))
                {
                    forgotten++;
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }

        return forgotten;
    }

    private static string Escape(string path)
    {
        return path.Replace("'", "''");
    }

    /// <summary>
    /// Inner double quotes are doubled, so the name my"t becomes "my""t".
    /// </summary>
    private static string QuoteName(string name)
    {
        return "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
