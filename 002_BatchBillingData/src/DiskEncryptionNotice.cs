namespace BatchBilling.Data;

/// <summary>
/// What to say about data-at-rest encryption, and — more to the point — what
/// not to say.
///
/// HIPAA does not require the application to encrypt the disk. It may be handled
/// by the user's machine, by org-wide policy, or by a compensating control THEY
/// already have. So this never produces a finding. It states a fact and a
/// question, once, where the decision is made.
/// </summary>
public static class DiskEncryptionNotice
{
    /// <summary>
    /// Warn only when we have EVIDENCE the disk is unencrypted. "Unknown" does
    /// not trigger a warning — we could not tell, so we say nothing rather than
    /// guess, and certainly not cry wolf every launch.
    /// </summary>
    public static bool ShouldWarn(DiskProtection protection) => protection == DiskProtection.Off;

    /// <summary>What we could actually determine, in a sentence.</summary>
    public static string Describe(DiskProtection protection) => protection switch
    {
        DiskProtection.On => "BitLocker reports this disk as encrypted",
        DiskProtection.Off => "this disk is NOT encrypted",
        _ => "could not be determined (an administrator can check BitLocker)",
    };

    /// <summary>
    /// The one-time notice. `where` names what is stored plainly.
    ///
    /// Note what it does NOT do: require an answer, refuse to record one, or
    /// imply the app will not work this way. It recommends, and accepts.
    /// </summary>
    public static string Warning(string where) =>
        "This computer's disk is not encrypted." + Environment.NewLine + Environment.NewLine +
        "Batch Billing keeps client names, service dates and procedure codes on it (" + where + "), " +
        "along with the claim files you generate." + Environment.NewLine + Environment.NewLine +
        "That may be fine — it depends on the safeguards your organisation has already put in " +
        "place. Show this to whoever handles your HIPAA policies and let them decide." +
        Environment.NewLine + Environment.NewLine +
        "This is shown once. It is in Help > About whenever you want it again.";
}
