using BatchBilling.Mapper.Ingest;

namespace BatchBilling.App.Session;

/// <summary>
/// What an add (or the listing that precedes one) produced. Deliberately not the session's own shape:
/// the interface binds to this, and nothing above it should learn that the memory is two parallel
/// lists rather than one.
/// </summary>
public sealed record AddOutcome(int Added, decimal Total, IReadOnlyList<SkippedDay> Skipped, string Problem = null)
{
    /// <summary>Nothing got in, and this is why. Never a thrown exception.</summary>
    public static AddOutcome No(string why) => new(0, 0m, System.Array.Empty<SkippedDay>(), Problem: why);

    /// <summary>True only when something was added. A pure refusal adds nothing to show.</summary>
    public bool Applied => Added > 0;
}
