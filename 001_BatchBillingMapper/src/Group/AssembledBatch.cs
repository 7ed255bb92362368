using BatchBilling.Mapper.Model;

namespace BatchBilling.Mapper.Group;

/// <summary>
/// The assembled hierarchy for one payer's submission: subscribers, each carrying
/// its nested claims. Convenience totals are computed views, never stored state.
/// </summary>
public sealed record AssembledBatch
{
    public required IReadOnlyList<Subscriber> Subscribers { get; init; }

    /// <summary>
    /// Each read walks every subscriber and claim again; with no subscribers all three totals are
    /// zero.
    /// </summary>
    public int ClaimCount => Subscribers.Sum(s => s.Claims.Count);
    public int LineCount => Subscribers.Sum(s => s.Claims.Sum(c => c.Lines.Count));
    public decimal Total => Subscribers.Sum(s => s.Claims.Sum(c => c.TotalCharge));
}
