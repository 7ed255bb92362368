using BatchBilling.Mapper.Validate;

namespace BatchBilling.App;

/// <summary>
/// One month a person can choose to send in, as it shows in the drop-down.
/// </summary>
public sealed record MonthChoice(BillingMonth Month)
{
    /// <summary>What the drop-down shows for this month.</summary>
    public override string ToString() => Month.Label;
}
