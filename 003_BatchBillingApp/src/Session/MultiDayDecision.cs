using BatchBilling.Mapper.Ingest;

namespace BatchBilling.App.Session;

/// <summary>
/// Chooses the day of a span decision: the line's provider day, or across
/// days; null for no decision yet.
/// </summary>
/// <param name="spans">The day spans the decision is about.</param>
/// <param name="refusals">The day-split refusals queued for the call.</param>
public delegate DaySplit? MultiDayDecision(
    IReadOnlyList<MultiDayRow> spans,
    IReadOnlyList<DaySplitRefusal> refusals);
