namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// What the history remembers about a batch the biller produced, plus what the biller
/// later decided about it. Every value is copied from the assembled batch once, and the record
/// is then replaced as a whole rather than changed in place.
/// </summary>
public sealed record BatchRecord
{
    /// <summary>The batch's stable id, which the biller's later decisions are stored against.</summary>
    public required string Id { get; init; }
    /// <summary>
    /// Compared case-insensitively with PayerId to decide which history a batch belongs to, so "p1"
    /// and "P1" share one numbering.
    /// </summary>
    public required string ProviderId { get; init; }
    public required string PayerId { get; init; }
    /// <summary>
    /// Unique within one provider and payer scope; the history lookups key on it.
    /// </summary>
    public required int ControlNumber { get; init; }
    public required string FileName { get; init; }
    public string Path { get; init; } = "";
    public required DateTimeOffset GeneratedUtc { get; init; }
    public bool IsTest { get; init; }

    // How much the batch covered when it was produced.
    public int Clients { get; init; }
    /// <summary>
    /// These counts are copied once from the assembled batch and do not follow later edits;
    /// EditedLines and AddedLines track those.
    /// </summary>
    public int Claims { get; init; }
    public int Lines { get; init; }
    public decimal Total { get; init; }

    // How many lines of this batch were edited or added after it was produced.
    public int EditedLines { get; init; }
    public int AddedLines { get; init; }

    /// <summary>True once any line of the batch was edited or added.</summary>
    public bool IsChanged => EditedLines > 0 || AddedLines > 0;

    /// <summary>
    /// A new batch starts Produced, so it does not count as spent and does not raise the next free
    /// control number until marked Submitted or Accepted.
    /// </summary>
    public BatchStatus Status { get; init; } = BatchStatus.Produced;
    public DateTimeOffset? StatusChangedUtc { get; init; }
    public string Note { get; init; } = "";

    /// <summary>
    /// The batch's procedure summary: one entry per distinct procedure code and modifier set
    /// (see <see cref="BatchProcedures"/>), ordered by <c>ProcedureCode</c> then <c>Modifiers</c>.
    /// Empty when no summary was stored.
    /// </summary>
    public IReadOnlyList<BatchProcedure> Procedures { get; init; } = System.Array.Empty<BatchProcedure>();

    /// <summary>
    /// The roster member who produced or last edited this batch, by id. Null when nobody was
    /// selected.
    /// </summary>
    public int? ProducedByPersonId { get; init; }

    /// <summary>When the batch was last synced, if it has been.</summary>
    public DateTimeOffset? SyncedUtc { get; init; }

    /// <summary>
    /// Whether the biller has marked this batch <i>Submitted</i> or <i>Accepted</i>.
    /// </summary>
    public bool IsSpent => Status is BatchStatus.Submitted or BatchStatus.Accepted;
}
