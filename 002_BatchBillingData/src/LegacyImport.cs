using System.Text.Json;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.Data;

/// <summary>The outcome of bringing the old JSON history over, for one table.</summary>
public sealed record ImportResult(int Sequences, int Batches, string? Problem)
{
    public bool DidSomething => Sequences > 0 || Batches > 0;
}

/// <summary>
/// The one-time move from the old history files to the database.
///
/// Why it exists at all: sequence numbers and the batch history lived in JSON
/// files, and a database would not see them — so after the move, new claims
/// would restart from 1 while historical batches and control numbers are
/// untouched, duplicating across batches. This is what stops that.
///
/// It never overwrites: a table that already holds rows is left alone, so it is
/// safe to run again, and cannot clobber newer history with older.
/// </summary>
public static class LegacyImport
{
    /// <summary>Where the old app kept them.</summary>
    public static string DefaultControlNumbersFile => Beside("control-numbers.json");
    public static string DefaultBatchesFile => Beside("batches.json");

    // Next to the shared app files.
    static string Beside(string name) => AppPaths.InShared(name);

    /// <summary>
    /// Bring the JSON over, where none is already there.
    ///
    /// The target can be either KIND of database: the stores work through the
    /// given connections, whichever engine they point at.
    /// </summary>
    public static ImportResult Run(
        Connections connections,
        string? controlNumbersFile = null,
        string? batchesFile = null)
    {
        var numbersFile = controlNumbersFile ?? DefaultControlNumbersFile;
        // Either path can be overridden, so a caller or test can point the import at files other
        // than the shared app folder.
        var batchesPath = batchesFile ?? DefaultBatchesFile;

        // Any failure, from reading either file to writing a row, is caught below and returned as
        // a Problem with zero counts, even if some rows were already written before it.
        try
        {
            var controlNumbers = new DbControlNumberStore(connections);
            var history = new DbBatchHistoryStore(connections);

            var sequences = 0;
            var batchCount = 0;

            if (File.Exists(numbersFile))
            {
                // Each sender and receiver pair is decided on its own, so a database holding some
                // pairs still receives the ones it lacks.
                foreach (var (identity, numbers) in ReadNumbers(numbersFile))
                {
                    // Never overwrite: the target may already have rows, and
                    // those are the newer data.
                    if (controlNumbers.Read(identity) is not null) continue;
                    controlNumbers.Write(identity, numbers);
                    sequences++;
                }
            }

            // Only when the history is empty. Adding to a non-empty history would
            // double-count every batch in the lifetime total, which is worse than
            // importing nothing.
            if (File.Exists(batchesPath) && history.IsEmpty())
            {
                // Batches are added in file order with no duplicate check; the IsEmpty guard above
                // is the only protection against counting one twice.
                foreach (var record in ReadBatches(batchesPath))
                {
                    history.Add(record);
                    batchCount++;
                }
            }

            return new ImportResult(sequences, batchCount, null);
        }
        catch (Exception e)
        {
            // Report and stop.
            return new ImportResult(0, 0, e.Message);
        }
    }

    // The old control-number file is a JSON map keyed "sender|receiver". Entries
    // whose key does not split into exactly two parts are skipped.
    static IEnumerable<(SubmissionIdentity, ControlNumbers)> ReadNumbers(string path)
    {
        // The whole file is parsed before anything is yielded, so malformed JSON throws before any
        // row for this table is written.
        var raw = JsonSerializer.Deserialize<Dictionary<string, LegacyEntry>>(File.ReadAllText(path));
        if (raw is null) yield break;

        foreach (var (key, entry) in raw)
        {
            var parts = key.Split('|');
            // A key with no bar, or with more than one, cannot name both a sender and a receiver.
            if (parts.Length != 2) continue;

            yield return (
                new SubmissionIdentity(parts[0], parts[1]),
                new ControlNumbers
                {
                    Interchange = entry.Interchange,
                    FunctionalGroup = entry.FunctionalGroup,
                    TransactionSet = entry.TransactionSet,
                });
        }
    }

    static IEnumerable<BatchRecord> ReadBatches(string path) =>
        JsonSerializer.Deserialize<List<BatchRecord>>(File.ReadAllText(path)) ?? new List<BatchRecord>();

    /// <summary>The shape of one entry in the old control-number file.</summary>
    sealed record LegacyEntry(int Interchange, int FunctionalGroup, int TransactionSet, DateTimeOffset IssuedUtc);
}
