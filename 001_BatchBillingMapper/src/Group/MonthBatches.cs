using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.Mapper.Group;

/// <summary>
/// Cuts the row stream at the configured boundary and assembles each period's batch,
/// independently.
/// </summary>
public static class MonthBatches
{
    /// <summary>By service month — one batch per month the rows fall in.</summary>
    public static IReadOnlyList<MonthBatch> ByMonth(IReadOnlyList<RowRecord> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // One assembler serves every month group; each group is assembled on its own, so lines
        // never span months.
        var assembler = new BatchAssembler();
        // Groups are ordered by the month's first day, so output runs oldest month first; months
        // whose batch has no lines are dropped.
        return rows
            .GroupBy(r => BillingMonth.Of(r.StartDate))
            .OrderBy(g => g.Key.FirstDay)
            .Select(g => new MonthBatch(g.Key, assembler.Assemble([.. g])))
            .Where(m => m.Batch.LineCount > 0)
            .ToList();
    }

    /// <summary>
    /// As one — a single batch over the whole input. <paramref name="month"/> names the
    /// header's BillingPeriod; without it, the earliest service month is used.
    /// </summary>
    public static IReadOnlyList<MonthBatch> AsOne(IReadOnlyList<RowRecord> rows, BillingMonth? month)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Empty input yields no batch at all, not an empty one, and avoids Min throwing on an
        // empty sequence.
        if (rows.Count == 0)
        {
            return [];
        }

        // A given month wins even if no row falls in it; otherwise rows from March and May give
        // March.
        var period = month ?? BillingMonth.Of(rows.Min(r => r.StartDate));
        return [new MonthBatch(period, new BatchAssembler().Assemble(rows))];
    }
}
