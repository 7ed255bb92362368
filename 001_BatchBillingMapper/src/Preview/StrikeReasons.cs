using BatchBilling.Mapper.Model;

namespace BatchBilling.Mapper.Preview;

/// <summary>The reasons a struck day can carry, in the order the strike menu lists them — a
/// deliberately small, fixed vocabulary rather than free-form text.</summary>
public static class StrikeReasons
{
    /// <summary><see cref="StrikeReason.Hospital"/> and <see cref="StrikeReason.Leave"/> are the
    /// unavailable outcomes; the other reasons are ordinary "did not bill this day" cases.</summary>
    public static bool IsUnavailable(StrikeReason reason) =>
        reason is StrikeReason.Hospital or StrikeReason.Leave;

    /// <summary>
    /// NotServed has no arm of its own. The discard arm covers it, and also any cast value outside
    /// the named reasons, so an unknown reason still gets a label and never throws.
    /// </summary>
    public static string Label(StrikeReason reason) => reason switch
    {
        StrikeReason.NotThisBatch => "Not billed in this batch",
        StrikeReason.Hospital => "Hospital",
        StrikeReason.Leave => "Leave",
        StrikeReason.Other => "Other",
        _ => "Not served",
    };

    /// <summary>Every reason, in a stable order.</summary>
    public static readonly IReadOnlyList<StrikeReason> All =
    [
        StrikeReason.NotServed,
        StrikeReason.NotThisBatch,
        StrikeReason.Hospital,
        StrikeReason.Leave,
        StrikeReason.Other,
    ];
}

/// <summary>One struck-out day: which row, and why.</summary>
public sealed record StruckDay(RowRecord Row, StrikeReason Reason);
