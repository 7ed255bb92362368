namespace BatchBilling.Data;

/// <summary>
/// Whether the database file is reachable *while it is locked*.
///
/// <see cref="Unknown"/> is neither of the other two — it is "we could not find
/// out". It is kept separate because the two readings of it mean opposite things:
/// an operator confirming "Power disconnected" must get a box that reads
/// <em>refusal</em>, and only a positive answer may unlock it.
/// </summary>
public enum DiskProtection
{
    /// <summary>Detection was inconclusive — ask the operator.</summary>
    Unknown,

    /// <summary>A complete whole-volume encryption layer is in front of the file.</summary>
    On,

    /// <summary>No such layer detected: the file is raw on disk.</summary>
    Off,
}
