namespace BatchBilling.Mapper.Preview;

/// <summary>Why a day is left out of the batch; NotServed is the default.</summary>
public enum StrikeReason
{
    NotServed,
    NotThisBatch,
    Hospital,
    Leave,
    Other,
}
