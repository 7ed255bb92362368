using BatchBilling.Mapper.Validate;
using ClosedXML.Excel;

namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// One billing month's share of a workbook: how many rows, clients and units it holds, what they
/// charge, and the first and last dates in it.
/// </summary>
public sealed record BillingMonthSpan(
    BillingMonth Month,
    int Rows,
    int Clients,
    int Units,
    decimal Charge,
    DateOnly First,
    DateOnly Last)
{
    /// <summary>
    /// The label comes from the month itself, so every span of the same month reads the same.
    /// </summary>
    public string Label => Month.Label;
}
