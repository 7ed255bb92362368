using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Group;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Preview;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.App.Session;

/// <summary>
/// A finished batch as the operator sees it: the file on disk plus the one recorder copy
/// and the surfaced skip file the run actually wrote.
/// The two problem fields are NOT derived from the paths, and that is the whole point:
/// on a successful write the path is a real file and the problem is <c>null</c>; on a
/// failed write the path is the INTENDED location and the problem carries the reason.
/// A billing run that wrote everything except its own copy is
/// not a warning — the copy is the recorder's proof, and "generated" while it is missing
/// is a recorder risk.
/// </summary>
public sealed record GeneratedFile(
    BillingMonth Month,
    string Path,
    ControlNumbers Numbers,
    AssembledBatch Batch,
    IReadOnlyList<StruckDay> StruckRows,
    string? CopyPath,
    string? CopyProblem,
    string? NotBilledPath,
    string? NotBilledProblem,
    int NotBilledCount,
    // The run's own line changes, so the close step can show what a person changed.
    IReadOnlyList<RowChange> Changes,
    string? ChangesPath,
    string? ChangesProblem)
{
    /// <summary>Lines a human's pencil changed.</summary>
    public int EditedLines => Changes.Count(c => c.Kind == RowChangeKind.Edited);

    /// <summary>Lines only a person could have added.</summary>
    public int AddedLines => Changes.Count(c => c.Kind == RowChangeKind.Added);
}
