namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// Hands out the next interchange/group/set control numbers for a submission.
/// </summary>
public interface IControlNumberAllocator
{
    /// <summary>
    /// Each call consumes numbers; callers should reserve once per outgoing file.
    /// </summary>
    ControlNumbers Reserve(SubmissionIdentity identity);
}
