namespace BatchBilling.App.Update;

/// <summary>The outcome of one update check, distinguishing "up to date" from
/// "could not check" so a failure reports instead of reading as current.</summary>
public enum UpdateCheckOutcome
{
    /// <summary>The host is at, or ahead of, the manifest's head.</summary>
    UpToDate,

    /// <summary>A newer manifest is held on the server.</summary>
    Available,

    /// <summary>The check could not complete (no network, server unreachable,
    /// or a malformed manifest): there is no answer to reason about.</summary>
    Failed,
}
