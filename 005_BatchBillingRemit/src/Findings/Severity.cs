namespace BatchBilling.Remit.Findings;

/// <summary>How serious a finding is, in rising order.</summary>
public enum Severity
{
    Info,
    Warning,
    Error,
}
