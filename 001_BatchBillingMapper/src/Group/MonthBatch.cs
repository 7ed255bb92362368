/*
 * Pairs one billing month with its assembled batch, labelled by that month.
 */
using BatchBilling.Mapper.Validate;

namespace BatchBilling.Mapper.Group;

public sealed record MonthBatch(BillingMonth Month, AssembledBatch Batch)
{
    /// <summary>
    /// The label is read from Month on each access; nothing is stored.
    /// </summary>
    public string Label => Month.Label;
}
