/*
 * Maps an agreement status to its display label; any value other than Pending or EndingSoon reads
 * as Active.
 */
namespace BatchBilling.Mapper.Envelope;

/// <summary>Display labels for <see cref="AgreementStatus"/>.</summary>
public static class AgreementStatuses
{
    /// <summary>
    /// The discard arm also catches undefined enum values, so these show as Active instead of
    /// throwing.
    /// </summary>
    public static string Label(AgreementStatus status) => status switch
    {
        AgreementStatus.Pending => "Pending",
        AgreementStatus.EndingSoon => "Ending soon",
        _ => "Active",
    };
}
