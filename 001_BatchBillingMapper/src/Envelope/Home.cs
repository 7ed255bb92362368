namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// A group-home provider's home — a service facility on its 837.
/// </summary>
public sealed record Home
{
    /// <summary>The provider's id.</summary>
    public required string ProviderId { get; init; }

    /// <summary>The provider's id for this home — unique within the provider.</summary>
    public required string HomeId { get; init; }

    /// <summary>Lookup code as the provider's billing system knows it.</summary>
    public string? Reference { get; init; }

    /// <summary>
    /// Name is the only required descriptive field; every address part may be null, so check
    /// HasFullAddress before billing.
    /// </summary>
    public required string Name { get; init; }
    public string? Line1 { get; init; }
    public string? Line2 { get; init; }
    public string? City { get; init; }
    public string? State { get; init; }
    /// <summary>
    /// Line2 is not needed for a full address, but Line1, City, State and Zip must each hold more
    /// than whitespace.
    /// </summary>
    public string? Zip { get; init; }

    /// <summary>N5 01 — the facility's type of care, e.g. <c>34</c>.</summary>
    public string? FacilityTypeCode { get; init; }

    /// <summary>N5 02 — the service facility's type of care; often the same code as above.</summary>
    public string? ServiceFacilityTypeCode { get; init; }

    /// <summary>NM109 qualifier — <c>XX</c> (NPI) for an organisation.</summary>
    public string? IdentifierQualifier { get; init; }

    /// <summary>NM109 identifier.</summary>
    public string? Identifier { get; init; }

    /// <summary>
    /// A home counts as active unless the record sets this to false.
    /// </summary>
    public bool IsActive { get; init; } = true;
    public DateTimeOffset UpdatedUtc { get; init; }

    /// <summary>
    /// Whether the address is complete enough to put on an interchange: an
    /// 837 needs a line, a locality and both N4 codes before it will validate.
    /// </summary>
    public bool HasFullAddress =>
        !string.IsNullOrWhiteSpace(Line1)
        && !string.IsNullOrWhiteSpace(City)
        && !string.IsNullOrWhiteSpace(State)
        && !string.IsNullOrWhiteSpace(Zip);
}
