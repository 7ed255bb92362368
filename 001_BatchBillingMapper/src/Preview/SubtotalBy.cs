namespace BatchBilling.Mapper.Preview;

/// <summary>How the preview groups its lines for subtotals.</summary>
public enum SubtotalBy
{
    None,
    Client,
    Claim,
    Month,
}
