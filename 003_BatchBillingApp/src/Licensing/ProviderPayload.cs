/*
 * Holds a provider's fields from Core's JSON replies, each optional, and converts them to a
 * BillingProvider. The conversion requires the name, submitter id and tax id, trims the text it
 * keeps, falls back to "24" for a blank tax id qualifier, makes a blank taxonomy null and rebuilds
 * each identifier through ProviderIdentifier.From.
 */
using System.Text.Json.Serialization;
using BatchBilling.Mapper.Model;

namespace BatchBilling.Licensing;

/// <summary>A billing provider as Core sends it in the enrol and check-in replies.</summary>
public sealed record ProviderPayload
{
    /// <summary>
    /// The JSON names are fixed here, so renaming a property does not change which field is read.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("submitterId")]
    public string? SubmitterId { get; init; }

    [JsonPropertyName("taxId")]
    public string? TaxId { get; init; }

    [JsonPropertyName("taxIdQualifier")]
    public string? TaxIdQualifier { get; init; }

    [JsonPropertyName("addressLine1")]
    public string? AddressLine1 { get; init; }

    [JsonPropertyName("city")]
    public string? City { get; init; }

    [JsonPropertyName("state")]
    public string? State { get; init; }

    [JsonPropertyName("zip9")]
    public string? Zip9 { get; init; }

    [JsonPropertyName("contactName")]
    public string? ContactName { get; init; }

    [JsonPropertyName("contactPhone")]
    public string? ContactPhone { get; init; }

    [JsonPropertyName("taxonomyCode")]
    public string? TaxonomyCode { get; init; }

    /// <summary>
    /// Read as a whole ProviderIdentifier; the conversion below builds a new one from its qualifier
    /// and value.
    /// </summary>
    [JsonPropertyName("primaryId")]
    public ProviderIdentifier? PrimaryId { get; init; }

    [JsonPropertyName("alternateId")]
    public ProviderIdentifier? AlternateId { get; init; }

    /// <summary>Null when the name, submitter id or tax id is missing: such a provider cannot be billed for.</summary>
    public BillingProvider? ToBillingProvider()
    {
        // Whitespace counts as missing, so a tax id of "  " gives null just as an absent one does.
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(SubmitterId) || string.IsNullOrWhiteSpace(TaxId))
            return null;

        // The address, city, state, zip and contact fields turn null into empty but are kept
        // untrimmed, unlike the name and ids.
        return new BillingProvider
        {
            Name = Name.Trim(),
            SubmitterId = SubmitterId.Trim(),
            TaxId = TaxId.Trim(),
            TaxIdQualifier = string.IsNullOrWhiteSpace(TaxIdQualifier) ? "24" : TaxIdQualifier.Trim(),
            AddressLine1 = AddressLine1 ?? string.Empty,
            City = City ?? string.Empty,
            State = State ?? string.Empty,
            Zip9 = Zip9 ?? string.Empty,
            ContactName = ContactName ?? string.Empty,
            ContactPhone = ContactPhone ?? string.Empty,
            TaxonomyCode = string.IsNullOrWhiteSpace(TaxonomyCode) ? null : TaxonomyCode.Trim(),
            PrimaryId = PrimaryId is null ? null : ProviderIdentifier.From(PrimaryId.Qualifier, PrimaryId.Value),
            AlternateId = AlternateId is null ? null : ProviderIdentifier.From(AlternateId.Qualifier, AlternateId.Value),
        };
    }
}
