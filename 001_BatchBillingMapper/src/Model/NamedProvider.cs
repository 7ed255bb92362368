namespace BatchBilling.Mapper.Model;

/// <summary>
/// A named provider, distilled down to just the fields we need.
/// </summary>
public sealed record NamedProvider
{
    /// <summary>
    /// 'Billing = 85, Rendering = 82, Referring = DN'
    /// </summary>
    public required string EntityIdentifierCode { get; init; }

    /// <summary>
    /// Last name or organization name
    /// </summary>
    public required string LastOrOrganizationName { get; init; }

    /// <summary>
    /// First name. null or white space for organizations
    /// </summary>
    public string? FirstName { get; init; }

    /// <summary>
    /// 'XX = NPI'
    /// </summary>
    public string? IdentifierQualifier { get; init; }

    /// <summary>
    /// Could be an NPI
    /// </summary>
    public string? Identifier { get; init; }

    /// <summary>
    /// 'TJ = Federal Taxpayer's Identification Number (Employer Identification)
    /// </summary>
    public string? SecondaryQualifier { get; init; }

    /// <summary>
    /// Could be a taxpayer's or employer ID
    /// </summary>
    public string? SecondaryId { get; init; }

    /// <summary>
    /// EHR Unique patient identifier aka UPI
    /// </summary>
    public string? Umpi { get; init; }

    /// <summary>
    /// Treated as an organization for matching purposes.
    /// </summary>
    public bool IsOrganization => string.IsNullOrWhiteSpace(FirstName);

    /// <summary>
    /// Used for comparisons 
    /// </summary>
    public string ComparisonKey => LastOrOrganizationName + FirstName;
}
