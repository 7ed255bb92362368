using BatchBilling.Mapper.Envelope;

namespace BatchBilling.Mapper.Report;

/// <summary>
/// One client's units in a batch: how many are billed, how many were struck
/// and why, and where the client stands against their service agreement.
/// </summary>
public sealed record UnitTally(
    string ClientId,
    string Name,
    int? ContractUnits,
    int Billed,
    int Hospital,
    int Leave,
    int NotServed,
    int Other,
    int NotThisBatch = 0,
    DateOnly? Start = null,
    DateOnly? End = null,
    int? DaysLeft = null,
    bool Expiring = false,
    string? AgreementNumber = null,
    AgreementStatus Status = AgreementStatus.Pending)
{
    /// <summary>
    /// Hospital and leave together are the days the client was away rather than unserved.
    /// </summary>
    public int Unavailable => Hospital + Leave;

    /// <summary>
    /// Every struck unit, whatever the reason, including units held back for another batch.
    /// </summary>
    public int Struck => Hospital + Leave + NotServed + Other + NotThisBatch;

    /// <summary>
    /// Null when no contract units are known; with 100 contract units and 120 billed it is -20.
    /// </summary>
    public int? Remaining => ContractUnits - Billed;

    /// <summary>
    /// A null Remaining compares as false, so a client with no known contract is never over it.
    /// </summary>
    public bool OverContract => Remaining < 0;
}
