using System.Linq;

namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// What's in a batch, per <c>ProcedureCode</c>:<c>Modifiers</c> pair: line count, unit count
/// and charge total. <c>Modifiers</c> is <c>""</c> for lines without modifiers.
/// </summary>
public sealed record BatchProcedure(string ProcedureCode, string Modifiers, int Lines, int Units, decimal Charge)
{
    /// <summary>The readable form — <c>D6010</c> or <c>D6010 LA RT</c>, with spaces in
    /// place of the <c>:</c> separator.</summary>
    public string Describe() => Modifiers.Length == 0 ? ProcedureCode : $"{ProcedureCode} {Modifiers.Replace(':', ' ')}";
}

/// <summary>
/// Builds one <see cref="BatchProcedure"/> entry per distinct
/// <c>ProcedureCode</c>:<c>Modifiers</c> across the whole assembled batch. Units and charge are
/// the sums of the lines' own values; entries are ordered by code, then modifiers.
/// </summary>
public static class BatchProcedures
{
    /// <summary>
    /// A null batch yields an empty summary rather than throwing. Lines with the same code but
    /// modifiers in a different order form separate entries, because the key keeps their order.
    /// Ordinal ordering keeps the result independent of culture.
    /// </summary>
    public static IReadOnlyList<BatchProcedure> Summarize(Group.AssembledBatch? batch)
        => batch is null
            ? Array.Empty<BatchProcedure>()
            : batch.Subscribers.SelectMany(s => s.Claims).SelectMany(c => c.Lines)
                .GroupBy(l => (l.ProcedureCode, Join(l.Modifiers)))
                .Select(g => new BatchProcedure(g.Key.ProcedureCode, g.Key.Item2,
                    Lines: g.Count(), Units: g.Sum(l => l.Units), Charge: g.Sum(l => l.Charge)))
                .OrderBy(p => p.ProcedureCode, StringComparer.Ordinal)
                .ThenBy(p => p.Modifiers, StringComparer.Ordinal)
                .ToList();

    /// <summary>Colon-joined, trimmed, nonblank modifiers only.</summary>
    private static string Join(IReadOnlyList<string> modifiers)
        => string.Join(':', modifiers.Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()));
}
