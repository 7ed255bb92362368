using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchBilling.Data;

/// <summary>
/// Reads and writes <c>database.json</c>.
///
/// Lives under the shared folder because it describes the data, which everyone shares. The password
/// is not kept in the clear: on this platform it is sealed with DPAPI, which allows no one else to
/// open it. Where that is unavailable the value stays in the clear.
/// </summary>
public sealed class DatabaseSettingsStore
{
    public DatabaseSettingsStore(string? path = null)
    {
        // By default the file sits in the shared folder, next to the legacy database.
        _path = path ?? AppPaths.InShared("database.json");
    }

    private readonly string _path;

    public string FilePath => _path;

    /// <summary>The current settings, or an empty SQLite setup when none have been saved.</summary>
    public DatabaseSettings Load()
    {
        // A missing file gives default settings; only a file that is present but unreadable
        // throws.
        if (!File.Exists(_path))
        {
            return new DatabaseSettings();
        }

        try
        {
            // A file holding the JSON literal null deserialises to null and is treated as empty
            // settings.
            StoredSettings stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(_path), Format)
                                    ?? new StoredSettings();

            var settings = new DatabaseSettings
            {
                Provider = stored.Provider,
                FilePath = stored.FilePath,
                Server = stored.Server,
                Database = stored.Database,
                UserId = stored.UserId,
                TrustServerCertificate = stored.TrustServerCertificate,
                Password = SecretProtection.Unprotect(stored.ProtectedPassword) ?? stored.Password
            };

            // Re-save a legacy plaintext password so it is sealed for the rest of the account.
            if (!string.IsNullOrEmpty(stored.Password))
            {
                // This runs inside the try, so a failed re-save, for example on a read-only share,
                // is reported as an unreadable settings file.
                Save(settings);
            }

            // A sealed password takes precedence over a plaintext one when both are stored.
            return settings;
        }
        catch (Exception ex)
        {
            // A settings file that cannot be read would otherwise reset the data pointer invisibly,
            // and the first visible symptom would be an empty batch history. Say so instead, and do
            // not let a bill be generated until the connection is known.
            throw new InvalidOperationException(
                $"The database settings at {_path} could not be read ({ex.Message}). Do not generate " +
                "a batch until this is restored or the connection is set again in Settings.");
        }
    }

    /// <summary>
    /// JSON with camelCase names and string enums, written indented so an administrator can open
    /// the file and see what it will do before trusting it.
    /// </summary>
    private static readonly JsonSerializerOptions Format = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Writes the file, replacing any earlier one.</summary>
    public void Save(DatabaseSettings settings)
    {
        // A bare file name has no directory part, so nothing is created and the current directory
        // is used.
        string? directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Write to a temporary file and move it over the old one, because the settings file is
        // read by every terminal and a half-written file is indistinguishable from a broken one.
        var stored = new StoredSettings
                     {
                         Provider = settings.Provider,
                         FilePath = settings.FilePath,
                         Server = settings.Server,
                         Database = settings.Database,
                         UserId = settings.UserId,
                         TrustServerCertificate = settings.TrustServerCertificate,
                         ProtectedPassword = SecretProtection.Protect(settings.Password),
                         Password = null
                     };

        // The temporary file sits next to the target, so the move is a rename on the same volume.
        // A .tmp left behind by a failed write is overwritten on the next save.
        string temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(stored, Format));
        // overwrite is needed because the target normally exists; without it every save after the
        // first would throw.
        File.Move(temporary, _path, overwrite: true);
    }

    /// <summary>
    /// The on-disk shape, kept apart from DatabaseSettings so the plaintext password field can be
    /// read but never written back.
    /// </summary>
    private sealed class StoredSettings
    {
        public DatabaseProvider Provider { get; set; }
        public string? FilePath { get; set; }
        public string? Server { get; set; }
        public string? Database { get; set; }
        public string? UserId { get; set; }
        public bool TrustServerCertificate { get; set; }
        public string? ProtectedPassword { get; set; }
        /// <summary>
        /// Only read from older files; Save always sets it to null, and WhenWritingNull leaves it
        /// out of the JSON.
        /// </summary>
        public string? Password { get; set; }
    }
}
