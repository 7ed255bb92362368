using BatchBilling.Licensing;

namespace BatchBilling.App.Registration;

/// <summary>
/// What the UI gets back from a startup / retry / "Check now" check-in cycle.
/// Small, immutable, no secrets in <see cref="Message" />. The caller decides
/// whether to re-evaluate entitlement (<see cref="Changed" />).
/// </summary>
public sealed record CheckInResult(
    CheckInOutcome Outcome,
    DateTimeOffset? ExpiresUtc = null,
    string? Message = null,
    bool Changed = false,
    string? UnlockKey = null);
