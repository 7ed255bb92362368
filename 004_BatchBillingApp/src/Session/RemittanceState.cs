namespace BatchBilling.App.Session;

/// <summary>
/// Where one queued remittance file stands. Waiting is the default, before a run has touched it;
/// Parsed converted clean, Flagged converted with something to review, Failed was not converted.
/// </summary>
public enum RemittanceState
{
    Waiting,
    Parsed,
    Flagged,
    Failed,
}
