namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// Durable memory of the last control numbers sent — per (provider, payer), because ISA06/GS02
/// are per submitter and ISA08/GS03 per receiver.
/// </summary>
public interface IControlNumberStore
{
    /// <summary>
    /// Used only on the fallback path when Advance returns null, and by Seed and Peek.
    /// </summary>
    ControlNumbers Read(SubmissionIdentity identity);
    /// <summary>
    /// Overwrites the series; the allocator checks for regression before calling it, this call does
    /// not.
    /// </summary>
    void Write(SubmissionIdentity identity, ControlNumbers numbers);

    /// <summary>
    /// Atomically reads the last numbers and persists their successors. Returns <c>null</c>
    /// for stores without that capability, so the caller falls back to read, increment,
    /// write.
    /// </summary>
    ControlNumbers? Advance(SubmissionIdentity identity) => null;

    /// <summary>Where the numbers persist, worded for an operator.</summary>
    string Location => "this computer";
}
