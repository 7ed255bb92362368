namespace BatchBilling.Mapper.Envelope;

/// <summary>Durable record of the batches produced, and what became of each.</summary>
public interface IBatchHistoryStore
{
    /// <summary>Where the history persists, worded for an operator.</summary>
    string Location { get; }
    IReadOnlyList<BatchRecord> All { get; }
    BatchRecord Add(BatchRecord batch);
    /// <summary>False when no batch has that id.</summary>
    bool SetStatus(string id, BatchStatus status, string? note = null);
    bool Remove(string id);
    void MarkSynced(IEnumerable<string> ids);
    IReadOnlyList<BatchRecord> Unsynced();
}
