namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// A client's contract: the agreement number, where it sits in the contracted
/// term, and how much of it is <em>authorized</em> as units.
/// </summary>
/// <remarks>
/// <para><b>Optional by shape.</b> An agreement's <see cref="Start"/>,
/// <see cref="End"/> and <see cref="AuthorizedUnits"/> are each optional, so a
/// client with nothing on file behaves exactly as before — there is simply no
/// status to show and nothing to cap against.</para>
/// </remarks>
public sealed record ClientAgreement(
    string ProviderId,
    string ClientId,
    string AgreementNumber,
    int ContractUnits,
    string Note,
    DateTimeOffset UpdatedUtc,
    DateOnly? Start = null,
    DateOnly? End = null,
    int UnitsPerDay = 1,
    int? AuthorizedUnits = null)
{
    /// <summary>
    /// These assignments hide the positional parameters behind explicit init properties, so each
    /// can be set with a with-expression like the optional ones below.
    /// </summary>
    public string ProviderId { get; init; } = ProviderId;
    public string ClientId { get; init; } = ClientId;
    public string AgreementNumber { get; init; } = AgreementNumber;
    public int ContractUnits { get; init; } = ContractUnits;
    public string Note { get; init; } = Note;
    public DateTimeOffset UpdatedUtc { get; init; } = UpdatedUtc;

    /// <summary>First day covered by the agreement.</summary>
    public DateOnly? Start { get; init; } = Start;

    /// <summary>Day the agreement ends.</summary>
    public DateOnly? End { get; init; } = End;

    /// <summary>Units that make up one service day.</summary>
    public int UnitsPerDay { get; init; } = UnitsPerDay;

    /// <summary>
    /// Units the contract authorizes. When unset the agreement is assumed to
    /// authorize every day in its span.
    /// </summary>
    public int? AuthorizedUnits { get; init; } = AuthorizedUnits;

    /// <summary>
    /// The agreement's inclusive span in days, or <c>null</c> when it is
    /// missing or runs backwards.
    /// </summary>
    public int? Days
    {
        // A 30-day span at 4 units per day gives 120 units when no authorized figure is saved; a
        // UnitsPerDay of zero or below counts as 1.
        get
        {
            // A missing date on either side or an end before the start yields no span, so Units
            // falls back to null instead of a zero or negative figure.
            if (Start is not { } start || End is not { } end || end < start) return null;
            // Both ends count, so an agreement starting and ending on the same day spans 1 day,
            // and 1 March to 31 March spans 31.
            return end.DayNumber - start.DayNumber + 1;
        }
    }

    /// <summary>
    /// The authorization figure against which billed units are capped: the
    /// saved <see cref="AuthorizedUnits"/> when there is one, otherwise every
    /// day in <see cref="Days"/> times <see cref="UnitsPerDay"/>; <c>null</c>
    /// when there is no span either way.
    /// </summary>
    public int? Units => AuthorizedUnits ?? (Days is { } days ? days * Math.Max(UnitsPerDay, 1) : (int?)null);

    /// <summary>
    /// Whole days remaining on the agreement: zero on the day it ends, negative
    /// once lapsed, <c>null</c> when it has no end date.
    /// </summary>
    public int? DaysLeft(DateOnly today) =>
        End is { } end ? end.DayNumber - today.DayNumber : null;

    /// <summary>
    /// Whether the agreement is within <paramref name="within"/> days of
    /// ending. An agreement with no end date can never expire.
    /// </summary>
    public bool IsExpiring(DateOnly today, int within) =>
        DaysLeft(today) is { } left && left <= within;

    /// <summary>Whether an agreement number has been entered at all.</summary>
    public bool HasNumber => !string.IsNullOrWhiteSpace(AgreementNumber);

    /// <summary>
    /// An agreement is <b>pending</b> until it has a number (or once it has
    /// lapsed), <b>ending</b> in the final stretch, otherwise <b>active</b>.
    /// An agreement with no end date is therefore <em>active</em> forever.
    /// </summary>
    public AgreementStatus Status(DateOnly today, int within)
    {
        if (!HasNumber) return AgreementStatus.Pending;
        // A lapsed agreement reads as pending even when it has a number; the number check comes
        // first so an unnumbered agreement is pending whatever its dates.
        if (DaysLeft(today) is { } left && left < 0) return AgreementStatus.Pending;
        // Reached only with a number and zero or more days left, so an agreement on its last day
        // with within 0 counts as ending soon, and one with no end date is always active.
        return IsExpiring(today, within) ? AgreementStatus.EndingSoon : AgreementStatus.Active;
    }
}
