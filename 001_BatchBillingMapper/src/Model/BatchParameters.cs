using BatchBilling.Mapper.Envelope;

namespace BatchBilling.Mapper.Model;

/// <summary>Mapper-owned batch settings — start date, number of billing days, control numbers,
/// and whether to mark the file test.</summary>
public sealed record BatchParameters
{
    public required DateOnly StartDate { get; init; }

    /// <summary>
    /// Nothing here validates the count. Zero or negative values are accepted unchanged.
    /// </summary>
    public required int BillingDays { get; init; }

    public required ControlNumbers ControlNumbers { get; init; }

    public required DateTime GeneratedUtc { get; init; }

    public bool IsTest { get; init; }
}
