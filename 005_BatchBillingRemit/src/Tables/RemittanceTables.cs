/*
 * Bundles eight read-only row lists, one per remittance table, into one record passed around as a
 * single value.
 */
using System.Collections.Generic;

namespace BatchBilling.Remit.Tables;

/// <summary>
/// Parameter order fixes the constructor and deconstruction order; since every list has the same
/// type, reordering compiles but silently swaps tables.
/// </summary>
public sealed record RemittanceTables(
    IReadOnlyList<Row> ServiceLines,
    IReadOnlyList<Row> Claims,
    IReadOnlyList<Row> PatientTotals,
    IReadOnlyList<Row> MonthlyPayments,
    IReadOnlyList<Row> MultipleRates,
    IReadOnlyList<Row> Adjustments,
    IReadOnlyList<Row> Payments,
    IReadOnlyList<Row> ProviderAdjustments
);
