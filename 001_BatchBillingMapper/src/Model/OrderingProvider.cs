/*
 * Immutable ordering-provider record whose identifier, contact and address fields may all be left
 * null.
 */
namespace BatchBilling.Mapper.Model;

public sealed record OrderingProvider
{
    /// <summary>
    /// Object initializers must set this property or the compiler rejects them.
    /// </summary>
    public required string LastName { get; init; }
    public string? FirstName { get; init; }
    public string? IdentifierQualifier { get; init; }
    public string? Identifier { get; init; }
    public string? AlternateIdQualifier { get; init; }
    public string? AlternateId { get; init; }
    public PostalAddress? Address { get; init; }
    public string? ContactName { get; init; }
    public string? ContactPhone { get; init; }
}
