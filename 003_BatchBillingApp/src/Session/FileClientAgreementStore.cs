/*
 * Holds client agreements per provider and client, read from the file once when the store is built
 * and then served from memory. Every Save or Remove writes the whole set back through a temporary
 * file, so the file always matches what is in memory. Because the file is read only in the
 * constructor, a change made afterwards by another process is not seen until a new store is
 * created.
 */
using System.IO;
using System.Text.Json;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.App.Session;

/// <summary>
/// A JSON file under the Common application data folder, so every account on the machine
/// reads the same agreements. A missing or unreadable file reads as no agreements.
/// </summary>
public sealed class FileClientAgreementStore : IClientAgreementStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;
    /// <summary>
    /// Keys are upper-cased "provider|client" strings, so lookups ignore case even though the
    /// dictionary's comparer is ordinal.
    /// </summary>
    private Dictionary<string, ClientAgreement> _entries;

    public FileClientAgreementStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BatchBilling", "client-agreements.json");
        _entries = Read();
    }

    public string Location => _path;

    /// <summary>
    /// Matches the provider without regard to case and returns a new map keyed by ClientId, which
    /// is ordinal and case-sensitive.
    /// </summary>
    public IReadOnlyDictionary<string, ClientAgreement> For(string providerId)
        => _entries.Values
                   .Where(a => string.Equals(a.ProviderId, providerId, StringComparison.OrdinalIgnoreCase))
                   .ToDictionary(a => a.ClientId, a => a, StringComparer.Ordinal);

    public void Save(ClientAgreement agreement)
    {
        // Replaces any entry whose provider and client match ignoring case, so saving ("P1","c7")
        // overwrites ("p1","C7").
        _entries[Key(agreement.ProviderId, agreement.ClientId)] = agreement;
        Write();
    }

    public bool Remove(string providerId, string clientId)
    {
        // When nothing matches, the method returns false and leaves the file untouched.
        if (!_entries.Remove(Key(providerId, clientId)))
            return false;

        Write();
        return true;
    }

    /// <summary>
    /// For example, Key("prov", "abc") gives "PROV|ABC".
    /// </summary>
    private static string Key(string providerId, string clientId)
        => $"{providerId}|{clientId}".ToUpperInvariant();

    private Dictionary<string, ClientAgreement> Read()
    {
        try
        {
            if (!File.Exists(_path))
                return new Dictionary<string, ClientAgreement>(StringComparer.Ordinal);

            var list = JsonSerializer.Deserialize<List<ClientAgreement>>(File.ReadAllText(_path), Options)
                       ?? [];
            // A duplicate key in the file keeps the last entry with that key.
            var entries = new Dictionary<string, ClientAgreement>(StringComparer.Ordinal);
            foreach (var a in list)
                entries[Key(a.ProviderId, a.ClientId)] = a;
            return entries;
        }
        catch (Exception)
        {
            // Any read or parse failure starts from an empty set, so the next Save or Remove
            // replaces the file with only what is in memory.
            return new Dictionary<string, ClientAgreement>(StringComparer.Ordinal);
        }
    }

    private void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        // Sorting by ClientId keeps the order of the file stable from one write to the next.
        File.WriteAllText(temp, JsonSerializer.Serialize(
            _entries.Values.OrderBy(a => a.ClientId).ToList(), Options));
        // Writing to a temporary file and then moving it over the real one keeps a half-written
        // file from taking the place of the last complete one.
        File.Move(temp, _path, overwrite: true);
    }
}
