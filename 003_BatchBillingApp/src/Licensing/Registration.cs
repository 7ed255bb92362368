namespace BatchBilling.Licensing;

/// <summary>
/// The registration Core issued to this installation, as RegistrationStore keeps it. ExpiresUtc and
/// IssuedUtc come from Core; LastCheckedUtc is when Core last answered; HighWaterUtc is the latest time
/// this installation has seen, which only moves forward (RegistrationStore.MarkSeen).
/// </summary>
public sealed record Registration(
    string ClientId,
    string BaseUrl,
    string TokenUrl,
    DateTimeOffset ExpiresUtc,
    DateTimeOffset IssuedUtc,
    DateTimeOffset? LastCheckedUtc = null,
    DateTimeOffset? HighWaterUtc = null);
