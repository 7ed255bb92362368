using System.Collections.Generic;
using System.Linq;

namespace BatchBilling.Mapper.Rates;

/// <summary>
/// The full result of computing a rate: the staffing plus fringe lines, the gross-up to a
/// direct-care-cost subtotal, and the regional wages / budget neutrality / CoLA steps. Nearly every
/// cell of the rate sheets is one of these numbers, so the sheet writer writes a field of this
/// "everything else" rather than a formula.
///
/// <see cref="Lines"/> is an ordered list of every numeric cell laid down, in framework order, so a
/// validation report or the editing UI can show each line without hard-coding the layout.
/// </summary>
public sealed record RateBreakdown
{
    /// <summary>The framework that produced this, recorded for the audit trail.</summary>
    public required string FrameworkKey { get; init; }
    /// <summary>
    /// The constants version in force when this was computed, from the framework's constants.
    /// </summary>
    public required string FrameworkVersion { get; init; }

    /// <summary>Every numeric line, cell-located and labelled, in the order the sheet lays them.</summary>
    public IReadOnlyList<RateLine> Lines { get; init; } = System.Array.Empty<RateLine>();

    // The named intermediate values the UI and validation report explicitly.

    public decimal DirectStaffing { get; init; }
    public decimal RemoteStaffing { get; init; }
    /// <summary>
    /// The combined taxes, workers' comp and other-benefits rate that multiplies direct staffing.
    /// </summary>
    public decimal EmployeeRelatedPercent { get; init; }
    public decimal EmployeeRelated { get; init; }
    public decimal TransportationAnnual { get; init; }
    public decimal TransportationDaily { get; init; }
    public decimal ProgramSupportDaily { get; init; }
    /// <summary>
    /// Sum of general and administrative, program support, and utilization and absence percentages
    /// that drives the gross-up.
    /// </summary>
    public decimal ProgramRelatedPercent { get; init; }
    /// <summary>
    /// Equals the raw subtotal when the program-related percent is 1 or more.
    /// </summary>
    public decimal GrossedUpSubtotal { get; init; }

    /// <summary>
    /// Empty rather than null when no county is given.
    /// </summary>
    public string CountyName { get; init; } = "";
    /// <summary>
    /// Null when the county matches no wage region; the regional, neutrality and CoLA fields are
    /// then null or empty.
    /// </summary>
    public WageRegion? Region { get; init; }
    public decimal? RegionalVarianceAmount { get; init; }

    /// <summary>The total before Budget Neutrality (framework P38); null for a client without it.</summary>
    public decimal? DailyRateBeforeNeutrality { get; init; }
    /// <summary>
    /// Defaults to 1 so an unset factor leaves the rate unchanged.
    /// </summary>
    public decimal BudgetNeutralityFactor { get; init; } = 1m;

    /// <summary>The total after Budget Neutrality (framework Q38) - the per-unit cost before CoLA; null for a client without it.</summary>
    public decimal? FinalUnitRate { get; init; }

    /// <summary>Each CoLA step, in order, carrying forward (framework K39..K43 / Q39..Q43 / U39..U43).</summary>
    public IReadOnlyList<ColaStep> ColaSteps { get; init; } = System.Array.Empty<ColaStep>();

    /// <summary>The total after every CoLA step (framework K43 / Q43 / U43) - the locked unit rate; null for a client without CoLA.</summary>
    public decimal? PostColaTotal { get; init; }

    /// <summary>The line at <paramref name="cell"/>, or null when this rate has no such line (a client that omits it).</summary>
    public RateLine? Line(string cell) =>
        Lines.FirstOrDefault(l => string.Equals(l.Cell, cell, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>The amount at <paramref name="cell"/>, or 0 when this rate has no such line - so a client that omits an optional line (for example program-related operating at $B$30) still reads a value.</summary>
    public decimal Amount(string cell) => Line(cell)?.Amount ?? 0m;
}
