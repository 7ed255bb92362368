namespace BatchBilling.Mapper.Preview;

/// <summary>Which field the preview filter searches; Anywhere searches every field.</summary>
public enum PreviewField
{
    Client,
    Claim,
    Date,
    Procedure,
    Anywhere,
}
