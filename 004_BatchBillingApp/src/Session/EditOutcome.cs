namespace BatchBilling.App.Session;

/// <summary>
/// What happened when the user tried to change a stance line. Exists for the same reason
/// <see cref="AddOutcome"/> does: none of these is a fact, and the interface must not have to bind to
/// how each one failed.
/// </summary>
/// <remarks>
/// <see cref="WouldMerge"/> is the important one. A tax edit can collide with another rate on the same
/// date, the two merge, and a merge is a refusal of exactly the same kind as a duplicate: it would now
/// report differently from what the biller charges, which is worse than not reporting at all. The
/// browser cannot tell which one happened from <see cref="Applied"/> alone, and it owes the user a
/// different explanation ("that date already has 14.34%, change that one" versus "those two were one
/// line on the bill"). So it gets its own flag rather than making the biller parse a message.
/// </remarks>
public sealed record EditOutcome(bool Applied, string Problem, bool WouldMerge = false)
{
    /// <summary>
    /// A plain refusal: nothing changed, and WouldMerge stays false.
    /// </summary>
    public static EditOutcome No(string why) => new(false, why);
    /// <summary>
    /// Also a refusal, but flagged so the browser can explain a collision with another rate instead
    /// of a duplicate.
    /// </summary>
    public static EditOutcome Merges(string why) => new(false, why, WouldMerge: true);

    /// <summary>
    /// One shared instance is enough because the record is immutable and a success carries no
    /// problem text.
    /// </summary>
    public static readonly EditOutcome Done = new(true, null);
}
