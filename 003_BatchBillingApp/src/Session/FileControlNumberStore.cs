/*
 * Keeps the last interchange, functional group and transaction set control numbers for each
 * provider and payer pair. They are loaded into memory once in the constructor, and each Write
 * saves the whole map through a temporary file. A missing file means no history yet, but an
 * unreadable one makes the constructor throw, so no store exists and no numbering can go ahead.
 */
using System.IO;
using System.Text.Json;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.App.Session;

/// <summary>
/// A one-machine ledger: a JSON file under the Common application data folder, replaced
/// through a temporary file on each write. An unreadable file stops the store rather than
/// starting the numbers over.
/// </summary>
public sealed class FileControlNumberStore : IControlNumberStore
{
    private readonly string _path;
    /// <summary>
    /// Keyed by "ProviderId|PayerId" with ordinal, case-sensitive comparison, unlike the agreement
    /// store.
    /// </summary>
    private Dictionary<string, Entry> _entries;

    public FileControlNumberStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BatchBilling", "control-numbers.json");
        _entries = Read();
    }

    public string FilePath => _path;
    public string Location => _path;

    /// <summary>
    /// Returns a new ControlNumbers built from the stored entry, or null for a pair that has never
    /// been written.
    /// </summary>
    public ControlNumbers? Read(SubmissionIdentity identity)
    {
        if (!_entries.TryGetValue(Key(identity), out var entry))
            return null;

        return new ControlNumbers
        {
            Interchange = entry.Interchange,
            FunctionalGroup = entry.FunctionalGroup,
            TransactionSet = entry.TransactionSet,
        };
    }

    public void Write(SubmissionIdentity identity, ControlNumbers numbers)
    {
        // Replaces any earlier entry for the pair and records the time of this write with it.
        _entries[Key(identity)] = new Entry(
            numbers.Interchange, numbers.FunctionalGroup, numbers.TransactionSet, DateTimeOffset.UtcNow);

        var directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, and the file then goes in the current directory.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var snapshot = JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true });
        var temp = _path + ".tmp";
        File.WriteAllText(temp, snapshot);
        File.Move(temp, _path, overwrite: true);
    }

    private Dictionary<string, Entry> Read()
    {
        if (!File.Exists(_path))
            return new Dictionary<string, Entry>(StringComparer.Ordinal);

        try
        {
            // A file containing JSON null also reads as an empty history.
            return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path))
                   ?? new Dictionary<string, Entry>(StringComparer.Ordinal);
        }
        catch (Exception)
        {
            // Throwing here, in the constructor, stops the store from being created at all, rather
            // than letting the numbers start again from scratch.
            throw new InvalidOperationException(
                $"The control number history at {_path} could not be read. Do not generate a batch until it is restored or the last submitted number is confirmed.");
        }
    }

    /// <summary>
    /// For example, provider "P1" and payer "PAYER1" give "P1|PAYER1".
    /// </summary>
    private static string Key(SubmissionIdentity identity)
        => identity.ProviderId + "|" + identity.PayerId;

    private sealed record Entry(int Interchange, int FunctionalGroup, int TransactionSet, DateTimeOffset IssuedUtc);
}
