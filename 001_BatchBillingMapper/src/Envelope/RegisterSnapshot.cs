namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// One working snapshot of the register — pulled from whichever source
/// <see cref="IClientRegister"/> the app is pointed at.
/// </summary>
/// <param name="Homes">Service locations.</param>
/// <param name="Clients">Everyone with an open episode of care.</param>
/// <param name="Agreements">Service agreements, each naming who pays.</param>
/// <param name="Lines">The procedures those agreements cover, one EDI service line each.</param>
public sealed record RegisterSnapshot(
    IReadOnlyList<Home> Homes,
    IReadOnlyList<RegisteredClient> Clients,
    IReadOnlyList<ServiceAgreement> Agreements,
    IReadOnlyList<BillingLine> Lines)
{
    /// <summary>
    /// Shared instance with no clients, so IsEmpty is true; the empty collections give callers
    /// nothing to mutate.
    /// </summary>
    public static readonly RegisterSnapshot Empty = new([], [], [], []);

    /// <summary>True when the snapshot holds no clients.</summary>
    public bool IsEmpty => Clients.Count == 0;

    /// <summary>The home a client lives at, or <c>null</c> if their record has none on file.</summary>
    public Home? HomeOf(RegisteredClient client) =>
        client.HomeId is null ? null : Homes.FirstOrDefault(h => h.HomeId == client.HomeId);

    /// <summary>Every agreement ever registered for a client, in any status.</summary>
    public IEnumerable<ServiceAgreement> AgreementsFor(string clientId) =>
        Agreements.Where(a => string.Equals(a.ClientId, clientId, StringComparison.Ordinal));

    /// <summary>Every billing line that hangs off an agreement.</summary>
    public IEnumerable<BillingLine> LinesFor(string agreementId) =>
        Lines.Where(l => string.Equals(l.AgreementId, agreementId, StringComparison.Ordinal));

    /// <summary>
    /// The agreement a client is billed under today. An active agreement that covers
    /// <paramref name="today"/> wins; failing that, the most recently active one.
    /// </summary>
    public ServiceAgreement? InForce(string clientId, DateOnly today)
    {
        // Inactive agreements are dropped before any date check, so an inactive one never wins
        // even when it covers today.
        var active = AgreementsFor(clientId).Where(a => a.IsActive).ToList();

        // No active agreement at all yields null rather than falling back to an inactive one.
        if (active.Count == 0)
            return null;
        // Open dates sort as MinValue, so an agreement with no end date ranks below any dated one
        // in the fallback; ties on end are broken by the later start.
        return active.FirstOrDefault(a => a.Covers(today))
               ?? active
                   .OrderByDescending(a => a.End ?? DateOnly.MinValue)
                   .ThenByDescending(a => a.Start ?? DateOnly.MinValue)
                   .First();
    }

    /// <summary>
    /// Total active units an agreement bills per day. Several lines under one agreement
    /// are billed together; each counts at least one unit, and the total is at least one.
    /// </summary>
    public int UnitsPerDayFor(string agreementId) =>
        Lines.Where(l => string.Equals(l.AgreementId, agreementId, StringComparison.Ordinal) && l.IsActive)
             .Sum(l => Math.Max(l.UnitsPerDay, 1)) is var units and > 0 ? units : 1;
}
