using System.Text.Json;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.App.Session;

/// <summary>
/// The record in ProgramData, so that every user on the machine shares the same
/// account of what has been produced.
/// </summary>
public sealed class FileBatchHistoryStore : IBatchHistoryStore
{
  private readonly string _path;
  private List<BatchRecord> _batches;
  private bool _readFailed;

  private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

  public FileBatchHistoryStore(string? path = null)
  {
    // With no path given, the record goes under the machine-wide application data folder. This is
    // the shared location every user reads.
    _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
      "BatchBilling", "batches.json");
    // The record is read once at construction. Changes made by another process afterwards are not
    // seen, and the next Save overwrites them.
    _batches = Read();
  }

  /// <summary>Where the record lives, so the window can say so.</summary>
  public string FilePath => _path;

  public string Location => _path;

  public IReadOnlyList<BatchRecord> All => _batches;

  public BatchRecord Add(BatchRecord batch)
  {
    _batches.Add(batch);
    Save();
    return batch;
  }

  public bool SetStatus(string id, BatchStatus status, string? note)
  {
    var index = _batches.FindIndex(b => b.Id == id);
    if (index < 0) return false;

    // The record is replaced as a whole with a new copy. Clearing SyncedUtc puts the batch back
    // into Unsynced.
    _batches[index] = _batches[index] with
    {
      Status = status,
      StatusChangedUtc = DateTimeOffset.UtcNow,
      Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),

      // The office peer is told again, because what it knew is no longer true.
      SyncedUtc = null
    };
    Save();
    return true;
  }

  public bool Remove(string id)
  {
    // Every record with this id is removed, not just the first. The file is saved only if
    // something was actually removed.
    var removed = _batches.RemoveAll(b => b.Id == id) > 0;
    if (removed) Save();
    return removed;
  }

  public void MarkSynced(IEnumerable<string> ids)
  {
    var set = ids.ToHashSet(StringComparer.Ordinal);
    // An empty id list returns before touching the file.
    if (set.Count == 0) return;

    var now = DateTimeOffset.UtcNow;
    var changed = false;
    for (var i = 0; i < _batches.Count; i++)
    {
      if (!set.Contains(_batches[i].Id)) continue;
      _batches[i] = _batches[i] with { SyncedUtc = now };
      changed = true;
    }
    if (changed) Save();
  }

  public IReadOnlyList<BatchRecord> Unsynced() =>
    _batches.Where(b => b.SyncedUtc is null).OrderBy(b => b.GeneratedUtc).ToList();

  private List<BatchRecord> Read()
  {
    try
    {
      if (!File.Exists(_path)) return [];
      return JsonSerializer.Deserialize<List<BatchRecord>>(File.ReadAllText(_path)) ?? [];
    }
    catch (Exception)
    {
      // A record that cannot be read is kept aside at the next Save rather than refusing to
      // start: the files it named are still on the disk.
      _readFailed = true;
      return [];
    }
  }

  private void Save()
  {
    var folder = Path.GetDirectoryName(_path);
    if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

    if (_readFailed && File.Exists(_path))
      File.Copy(_path, _path + ".unreadable-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff"), overwrite: false);
    _readFailed = false;

    // Written whole, so a crash part-way through cannot leave half a record.
    var temporary = _path + ".tmp";
    File.WriteAllText(temporary, JsonSerializer.Serialize(_batches, Format));
    // The temporary file replaces the record in a single move, so a reader sees either the old
    // record or the new one, never a partial one.
    File.Move(temporary, _path, overwrite: true);
  }
}
