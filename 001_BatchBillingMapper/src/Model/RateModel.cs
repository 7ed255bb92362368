using BatchBilling.Mapper.Rates;

namespace BatchBilling.Mapper.Model;

/// <summary>
/// A persisted rate analysis: the full inputs a provider entered, plus
/// enough metadata to store, list, and recall it.
/// </summary>
public sealed record RateModel
{
    /// <summary>External key the analysis belongs to (the provider id).</summary>
    public required string ProviderId { get; init; }

    /// <summary>Stable identifier for this particular analysis.</summary>
    public required string ModelId { get; init; }

    /// <summary>The client the analysis was made for.</summary>
    public required string ClientId { get; init; }

    /// <summary>Optional human-readable label for scenario comparison.</summary>
    public string? Name { get; init; }

    /// <summary>The methodology the rate was built with.</summary>
    public required string FrameworkKey { get; init; }

    /// <summary>The version of that methodology at the time of the analysis.</summary>
    public required string FrameworkVersion { get; init; }

    /// <summary>Every editable value the analysis started from.</summary>
    public RateInputs Inputs { get; init; } = new();

    /// <summary>The staffing pattern the rate was built from.</summary>
    public StaffingPattern Staffing { get; init; } = new();

    /// <summary>Soft-delete flag; a deleted model is hidden but not physically removed.</summary>
    public bool IsActive { get; init; } = true;

    /// <summary>When this analysis was last changed.</summary>
    public DateTimeOffset UpdatedUtc { get; init; }

    /// <summary>
    /// Recomputes the rate from the stored inputs, so the figure is always
    /// derived from the real inputs rather than trusted from a supplied number.
    /// </summary>
    public RateBreakdown Build() => RateFrameworks.Build(Inputs with { Staffing = Staffing.Averages });
}
