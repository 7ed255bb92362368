namespace BatchBilling.Mapper.Preview;

/// <summary>
/// The consequence of naming a reason for the visits a coordinator has just ticked off — read by the preview <i>before</i> anything is
/// committed, so the screen can show how many visits move into or out of <see cref="StrikeReason.NotThisBatch"/> before the batch goes anywhere.
/// </summary>
/// <remarks>
/// Only <see cref="StrikeReason.NotThisBatch"/> is a skip at all. Visits still billing or already carrying the reason are counted apart,
/// so the screen can say why fewer were changed than were ticked.
/// </remarks>
public sealed record ReasonChange(IReadOnlyList<string> Keys, int StillBilling, int AlreadySet, int IntoSkip, int OutOfSkip)
{
    /// <summary>How many visits the assignment would actually change.</summary>
    public int Count => Keys.Count;

    /// <summary>Whether there is nothing to do at all — the ticked visits are still billing or already carry the reason.</summary>
    public bool ChangesNothing => Keys.Count == 0;

    /// <summary>True when the assignment touches the skip mark in either direction, which is what the preview is asking to see.</summary>
    public bool CrossesTheSkipMark => IntoSkip > 0 || OutOfSkip > 0;
}

public static class ReasonAssignment
{
    /// <summary>What assigning <paramref name="reason"/> to <paramref name="selected"/> would do, including which visits it leaves alone.</summary>
    /// <remarks><paramref name="selected"/> is enumerated once.</remarks>
    public static ReasonChange For(IEnumerable<PreviewLine> selected, StrikeReason reason)
    {
        // Null is rejected, while an empty selection yields an empty change with all counts zero.
        ArgumentNullException.ThrowIfNull(selected);

        List<string> keys = [];
        int billing = 0;
        int alreadySet = 0;
        int intoSkip = 0;
        int outOfSkip = 0;

        foreach (PreviewLine line in selected)
        {
            if (line.Included)
            {
                // A visit still billing carries no reason, so there is nothing to replace.
                billing++;
            }
            else if (line.Reason == reason)
            {
                alreadySet++;
            }
            else
            {
                // A key is added for every struck-out line whose reason differs, even when neither
                // side is NotThisBatch; such a change counts toward Count without touching the
                // skip mark.
                keys.Add(line.Key);

                // Checked before the line's own reason: moving into NotThisBatch is always counted
                // as intoSkip. Because the reasons differ here, the line cannot already be
                // NotThisBatch.
                if (reason == StrikeReason.NotThisBatch)
                {
                    intoSkip++;
                }
                else if (line.Reason == StrikeReason.NotThisBatch)
                {
                    // Reached only when the new reason is something other than NotThisBatch, so a
                    // line moving out of the skip is never also counted as moving in.
                    outOfSkip++;
                }
            }
        }

        return new ReasonChange(keys, billing, alreadySet, intoSkip, outOfSkip);
    }
}
