namespace BatchBilling.Mapper.Envelope;

/// <summary>Where an agreement stands on a given day; the order is the sheet order.</summary>
public enum AgreementStatus
{
    Pending,
    EndingSoon,
    Active,
    Ended,
}
