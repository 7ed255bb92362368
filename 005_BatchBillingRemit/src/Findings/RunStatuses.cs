namespace BatchBilling.Remit.Findings;

/// <summary>Which of the three a run settled in, and why it did not settle higher.</summary>
public static class RunStatuses
{
    /// <summary>
    /// Every status other than Pass and Review is labelled FAILED.
    /// </summary>
    public static string Label(RunStatus status) => status switch
    {
        RunStatus.Pass => "PASS",
        RunStatus.Review => "REVIEW REQUIRED",
        _ => "FAILED",
    };

    /// <summary>
    /// Whatever was neither a clean pass nor an outright refusal. A run reconciles or it does
    /// not; this is for when it does, but there was something worth a human's eyes.
    /// </summary>
    public static (RunStatus Status, IReadOnlyList<string> Reasons) Decide(FindingList findings)
    {
        List<string> reasons = [];
        // Error counts come before warning counts, each grouped by code in ordinal order, for
        // example "2x E01".
        reasons.AddRange(Counted(findings, Severity.Error));
        reasons.AddRange(Counted(findings, Severity.Warning));
        // Any error or warning gives Review, and info alone still passes, so this returns only
        // Pass or Review.
        return (reasons.Count > 0 ? RunStatus.Review : RunStatus.Pass, reasons);
    }

    /// <summary>The highest severity among a set of file statuses, for the run as a whole.</summary>
    public static RunStatus Worst(IEnumerable<RunStatus> statuses)
    {
        List<RunStatus> all = statuses.ToList();
        // Failed outranks Review, which outranks Pass, and an empty set gives Pass.
        return all.Contains(RunStatus.Failed) ? RunStatus.Failed
            : all.Contains(RunStatus.Review) ? RunStatus.Review
            : RunStatus.Pass;
    }

    private static IEnumerable<string> Counted(FindingList findings, Severity severity)
        => findings.OfSeverity(severity)
            .GroupBy(f => f.Code)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Count()}x {g.Key}");
}
