using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Preview;

namespace BatchBilling.Mapper.Report;

/// <summary>
/// Per-client unit counts for a batch, set against the client's service
/// agreement where one is known.
/// </summary>
public static class UnitTallies
{
    /// <summary>
    /// Lines are grouped by exact, case-sensitive client ID, so IDs differing only in case or
    /// spacing count as separate clients.
    /// </summary>
    public static IReadOnlyList<UnitTally> By(
        IEnumerable<PreviewLine> lines,
        IReadOnlyDictionary<string, ClientAgreement>? agreements = null,
        DateOnly today = default,
        int warnWithinDays = 0) =>
        lines.GroupBy(l => l.ClientId, StringComparer.Ordinal)
            .Select(g => Of(g, Agreement(agreements, g.Key), today, warnWithinDays))
            // By status, then the soonest end date first (no end date last),
            // then by name.
            .OrderBy(t => t.Status)
            .ThenBy(t => t.End is null).ThenBy(t => t.End ?? DateOnly.MaxValue)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The client's agreement, if there is one.</summary>
    private static ClientAgreement? Agreement(IReadOnlyDictionary<string, ClientAgreement>? agreements, string clientId)
    {
        if (agreements is null || !agreements.TryGetValue(clientId, out var agreement)) return null;
        return agreement;
    }

    /// <summary>
    /// Name and the file's agreement number come from the group's first line; later lines are not
    /// consulted for them.
    /// </summary>
    private static UnitTally Of(
        IGrouping<string, PreviewLine> lines,
        ClientAgreement? agreement,
        DateOnly today,
        int warnWithinDays) =>
        new(
            ClientId: lines.Key,
            Name: lines.First().Name,
            ContractUnits: agreement?.Units ?? agreement?.ContractUnits,
            Billed: Units(lines, l => l.Included),
            Hospital: Units(lines, l => !l.Included && l.Reason == StrikeReason.Hospital),
            Leave: Units(lines, l => !l.Included && l.Reason == StrikeReason.Leave),
            NotServed: Units(lines, l => !l.Included && l.Reason == StrikeReason.NotServed),
            Other: Units(lines, l => !l.Included && l.Reason == StrikeReason.Other),
            NotThisBatch: Units(lines, l => !l.Included && l.Reason == StrikeReason.NotThisBatch),
            Start: agreement?.Start,
            End: agreement?.End,
            DaysLeft: agreement?.DaysLeft(today),
            Expiring: agreement?.IsExpiring(today, warnWithinDays) ?? false,
            // The agreement's number first, then the one the file carries.
            AgreementNumber: Blank(agreement?.AgreementNumber) ?? Blank(lines.First().AgreementNumber),
            Status: Status(agreement, lines, today, warnWithinDays));

    private static AgreementStatus Status(
        ClientAgreement? agreement,
        IEnumerable<PreviewLine> lines,
        DateOnly today,
        int warnWithinDays) =>
        agreement is null
            // With no agreement on record, a number in the file makes the
            // client active; without one the number is still pending.
            ? Blank(lines.First().AgreementNumber) is not null
                ? AgreementStatus.Active
                : AgreementStatus.Pending
            : agreement.Status(today, warnWithinDays);

    /// <summary>
    /// Returns null for null, empty or whitespace, so a blank can fall through to the next choice
    /// with ??.
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static int Units(IEnumerable<PreviewLine> lines, Func<PreviewLine, bool> which) =>
        lines.Where(which).Sum(l => l.Units);
}
