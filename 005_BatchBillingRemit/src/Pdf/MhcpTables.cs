/*
 * Bundles the row lists built from parsed remittance data, one read-only list per table, including
 * the lines that were not recognised.
 */
using BatchBilling.Remit.Tables;

namespace BatchBilling.Remit.Pdf;

public sealed record MhcpTables(
    IReadOnlyList<Row> ServiceLines,
    IReadOnlyList<Row> Claims,
    IReadOnlyList<Row> PatientTotals,
    IReadOnlyList<Row> MonthlyPayments,
    IReadOnlyList<Row> MultipleRates,
    IReadOnlyList<Row> Adjustments,
    IReadOnlyList<Row> Payments,
    IReadOnlyList<Row> UnparsedLines);
