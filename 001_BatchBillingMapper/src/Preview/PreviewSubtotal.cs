namespace BatchBilling.Mapper.Preview;

/// <summary>
/// Subtotals over the screen's total — by month, client, or claim — never over the selection: a total that moved as the coordinator ticked
/// checkboxes would stop reconciling with the workbook's own <c>Sum</c>, and every re-check would start to doubt it.
/// </summary>
public sealed record PreviewSubtotal(string Key, string Label, int Lines, int Units, decimal Charge, int StruckOut, decimal StruckCharge);

/// <summary>
/// Totals are computed from whatever lines are passed in; Included and struck-out lines are summed
/// separately, so ticking a selection never changes a group's figures.
/// </summary>
public static class PreviewSubtotals
{
    /// <summary>The subtotals for <paramref name="lines"/>, one per group, in the order a coordinator reads a list — months in order, otherwise first occurrence.</summary>
    public static IReadOnlyList<PreviewSubtotal> By(SubtotalBy by, IEnumerable<PreviewLine> lines)
    {
        // Returns an empty list, not null, so callers can bind it directly.
        if (by == SubtotalBy.None)
        {
            return [];
        }

        // Materialized once because the month count and the grouping each enumerate the lines; a
        // lazy source would otherwise be run twice.
        IReadOnlyCollection<PreviewLine> all = lines as IReadOnlyCollection<PreviewLine> ?? [.. lines];
        // Counted over all lines rather than per group, so every claim label on a multi-month
        // sheet carries its month, even for claims that fall in only one.
        int months = all.Select(l => l.Month.Key).Distinct(StringComparer.Ordinal).Count();

        IEnumerable<IGrouping<string, PreviewLine>> groups = all.GroupBy(l => KeyOf(by, l), StringComparer.Ordinal);
        if (by == SubtotalBy.Month)
        {
            // Only month groups are reordered, by their ordinal key; client and claim groups keep
            // GroupBy's first-occurrence order.
            groups = groups.OrderBy(g => g.Key, StringComparer.Ordinal);
        }

        // Each label comes from the group's first line; for client groups, a later line with a
        // different spelling of the name under the same ClientId is not shown.
        return groups.Select(g => Summarize(g.Key, LabelOf(by, g.First(), months > 1), g)).ToList();
    }

    private static string KeyOf(SubtotalBy by, PreviewLine line) => by switch
    {
        SubtotalBy.Client => line.ClientId,
        SubtotalBy.Claim => line.ClaimKey,
        _ => line.Month.Key,
    };

    private static string LabelOf(SubtotalBy by, PreviewLine first, bool severalMonths) => by switch
    {
        SubtotalBy.Client => first.Name,

        // Within a single-month sheet the month adds nothing, so the claim leads — and a month, where there are several, is what keeps two
        // claims sharing a number on one sheet apart.
        SubtotalBy.Claim => severalMonths
            ? $"Claim {first.ClaimId} — {first.Name} — {first.Month.Label}"
            : "Claim " + first.ClaimId + " — " + first.Name,
        _ => first.Month.Label,
    };

    /// <summary>The overall total row: what the workbook gets billed for, and what was left out.</summary>
    public static PreviewSubtotal Overall(IEnumerable<PreviewLine> lines) => Summarize(string.Empty, string.Empty, lines);

    /// <param name="lines">Any collection — paid once.</param>
    private static PreviewSubtotal Summarize(string key, string label, IEnumerable<PreviewLine> lines)
    {
        // Materialized so the two filters below read a single pass of the source.
        IReadOnlyCollection<PreviewLine> all = lines as IReadOnlyCollection<PreviewLine> ?? [.. lines];
        List<PreviewLine> included = all.Where(l => l.Included).ToList();
        List<PreviewLine> struckOut = all.Where(l => !l.Included).ToList();

        return new PreviewSubtotal(key, label, included.Count, included.Sum(l => l.Units), included.Sum(l => l.Charge), struckOut.Count, struckOut.Sum(l => l.Charge));
    }
}
