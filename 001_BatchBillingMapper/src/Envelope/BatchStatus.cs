namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// What became of a produced batch. Stored as its number (batches.json), so the order stays.
/// </summary>
public enum BatchStatus
{
    Produced,
    Submitted,
    Accepted,
    Rejected,
    NeverSent,
}
