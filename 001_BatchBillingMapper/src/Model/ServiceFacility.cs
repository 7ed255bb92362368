namespace BatchBilling.Mapper.Model;

/// <summary>Physical location where the service was rendered.</summary>
public sealed record ServiceFacility
{
    public required string Name { get; init; }
    public required PostalAddress Address { get; init; }
    /// <summary>
    /// A null identifier leaves an empty key segment, e.g. "12 Main St||X9" when only AlternateId
    /// is set; Name is never part of the key.
    /// </summary>
    public ProviderIdentifier? PrimaryId { get; init; }
    public ProviderIdentifier? AlternateId { get; init; }

    /// <summary>Comparison key — combines address line-1 + primary and alternate identifier values.</summary>
    public string ComparisonKey => $"{Address.Line1}|{PrimaryId?.Value}|{AlternateId?.Value}";
}
