using BatchBilling.Mapper.Ingest;

namespace BatchBilling.App.Session;

/// <summary>
/// Chooses the month of a span decision: the line's provider month,
/// across months, or one month with an attestation; null for no decision
/// yet.
/// </summary>
/// <param name="months">The billing-month spans the decision is about.</param>
/// <param name="undated">The undated rows standing outside those months.</param>
public delegate MonthSplit? MultiMonthDecision(
    IReadOnlyList<BillingMonthSpan> months, IReadOnlyList<int> undated);
