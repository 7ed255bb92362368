namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// The rules for which control number a batch of a given provider and payer may use,
/// judged against the batches produced before.
/// </summary>
public static class BatchHistory
{
    /// <summary>
    /// The next unclaimed control number for this provider and payer: one past the highest number
    /// any <b>spent</b> batch in the history used. <c>null</c> when no spent batch exists for
    /// this scope.
    /// </summary>
    public static int? FloorFor(IEnumerable<BatchRecord> history, SubmissionIdentity identity)
    {
        // The cast to int? makes Max return null for an empty scope instead of throwing, which is
        // how "no spent batch" becomes a null floor.
        int? top = history.Where(b => b.IsSpent
                && string.Equals(b.ProviderId, identity.ProviderId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(b.PayerId, identity.PayerId, StringComparison.OrdinalIgnoreCase))
            .Select(b => (int?)b.ControlNumber).Max();

        // Example: spent batches numbered 3 and 5 give a floor of 6.
        return top is { } t ? t + 1 : null;
    }

    /// <summary>Whether <paramref name="next"/> is at or above the floor; always true when
    /// there is no floor.</summary>
    public static bool MayUse(IEnumerable<BatchRecord> history, SubmissionIdentity identity, int next)
        => FloorFor(history, identity) is { } floor ? next >= floor : true;

    /// <summary>
    /// Walks back from <paramref name="lastIssued"/> over the batches that are not spent and
    /// returns the number just below them. <c>null</c> when the batch at
    /// <paramref name="lastIssued"/> is spent or missing.
    /// </summary>
    public static int? ReclaimableLastIssued(IEnumerable<BatchRecord> history, SubmissionIdentity identity, int lastIssued)
    {
        // A scope holding two batches with the same control number makes ToDictionary throw.
        var byNumber = For(history, identity).ToDictionary(b => b.ControlNumber);
        // Starts one above lastIssued so the loop tests lastIssued itself first. Example:
        // lastIssued 7, batches 7 and 6 not spent, 5 spent: first goes 8, 7, 6 and the result is
        // 5.
        int first = lastIssued + 1;
        while (byNumber.TryGetValue(first - 1, out var batch) && !batch.IsSpent)
            first--;

        // If first never moved, the batch at lastIssued was spent or absent, so nothing can be
        // reclaimed.
        return first <= lastIssued ? first - 1 : null;
    }

    /// <summary>The batch holding this control number for this scope, if any.</summary>
    public static BatchRecord? At(IEnumerable<BatchRecord> history, SubmissionIdentity identity, int controlNumber)
        => For(history, identity).FirstOrDefault(b => b.ControlNumber == controlNumber);

    /// <summary>This scope's batch history: every batch for its provider and payer,
    /// highest number first.</summary>
    public static IReadOnlyList<BatchRecord> For(IEnumerable<BatchRecord> history, SubmissionIdentity identity)
        => history.Where(b => string.Equals(b.ProviderId, identity.ProviderId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(b.PayerId, identity.PayerId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(b => b.ControlNumber).ToList();
}
