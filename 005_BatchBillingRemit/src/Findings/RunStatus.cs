namespace BatchBilling.Remit.Findings;

/// <summary>How a conversion run settled: a clean pass, something for a person to review, or a failure.</summary>
public enum RunStatus
{
    Pass,
    Review,
    Failed,
}
