namespace BatchBilling.App.Registration;

/// <summary>What a check-in attempt resolved to.</summary>
public enum CheckInOutcome
{
    /// <summary>The portal answered and the dates were taken.</summary>
    Confirmed,

    /// <summary>The quote is revoked in the portal (authoritatively).</summary>
    Revoked,

    /// <summary>No usable confirmation: Core was not reached, refused to say, or sent what cannot be read.</summary>
    Failed,
}
