using System;

namespace BatchBilling.Mapper.Rates;

/// <summary>
/// Rounding a per-unit rate for comparison against a billed rate and for the replica's own totals.
/// The exact decimals are kept in the breakdown for the audit trail.
/// </summary>
internal static class RateMath
{
    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 rather than the banker's 2.34.
    /// </summary>
    public static decimal Round2(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
