namespace BatchBilling.Mapper.Model;

/// <summary>Identity, address and contact details of the provider a batch is billed for.</summary>
public sealed record BillingProvider
{
    public required string Name { get; init; }
    public required string SubmitterId { get; init; }
    public required string TaxId { get; init; }

    /// <summary>"24" = EIN.</summary>
    public string TaxIdQualifier { get; init; } = "24";

    /// <summary>
    /// The address, contact and identity strings must be set, but "required" only forces
    /// assignment. Empty or badly formatted values, such as a Zip9 that is not nine digits, still
    /// pass.
    /// </summary>
    public required string AddressLine1 { get; init; }
    public required string City { get; init; }
    public required string State { get; init; }
    public required string Zip9 { get; init; }
    public required string ContactName { get; init; }
    public required string ContactPhone { get; init; }
    /// <summary>
    /// Both identifiers are optional and stay null when not supplied.
    /// </summary>
    public ProviderIdentifier? PrimaryId { get; init; }

    /// <summary>Provider taxonomy code; null when not supplied.</summary>
    public string? TaxonomyCode { get; init; }

    public ProviderIdentifier? AlternateId { get; init; }
}
