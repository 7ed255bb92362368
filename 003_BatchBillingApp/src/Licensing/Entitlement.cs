using BatchBilling.App.Registration;

namespace BatchBilling.Licensing;

/// <summary>What the registration lets this installation do.</summary>
public enum Capability
{
    Generate,
}

/// <summary>What the registration banner has to say.</summary>
public enum EntitlementState
{
    /// <summary>No registration is stored.</summary>
    None,

    /// <summary>Registered until <see cref="Entitlement.ExpiresUtc"/>.</summary>
    Valid,

    /// <summary>The registration ran out.</summary>
    Expired,

    /// <summary>Core withdrew the registration.</summary>
    Revoked,
}

/// <summary>
/// The licence judged from the stored registration: everything is allowed while it has not expired,
/// nothing without one.
/// </summary>
public sealed class Entitlement
{
    public static Entitlement None { get; } = new(EntitlementState.None, null);

    private Entitlement(EntitlementState state, DateTimeOffset? expiresUtc)
    {
        State = state;
        ExpiresUtc = expiresUtc;
    }

    public EntitlementState State { get; }

    /// <summary>When the registration expires (or expired); null without one.</summary>
    public DateTimeOffset? ExpiresUtc { get; }

    public static Entitlement For(StoredRegistration? stored)
    {
        if (stored is null) return None;
        var registration = stored.Registration;

        // Judged against the latest time this installation has seen, so a clock set back cannot
        // bring an expired registration back.
        var now = DateTimeOffset.UtcNow;
        if (registration.HighWaterUtc is { } seen && seen > now) now = seen;

        if (now < registration.ExpiresUtc) return new(EntitlementState.Valid, registration.ExpiresUtc);

        // Revoke stamps the expiry and the last check with the same instant; an expiry that ran
        // out on its own is never the moment Core last answered.
        var revoked = registration.LastCheckedUtc == registration.ExpiresUtc;
        return new(revoked ? EntitlementState.Revoked : EntitlementState.Expired, registration.ExpiresUtc);
    }

    public bool Allows(Capability capability) => capability == Capability.Generate && State == EntitlementState.Valid;
}
