/*
 * Carries a postal address as an immutable record; any part may be null.
 */
namespace BatchBilling.Mapper.Model;

/// <summary>
/// Record equality compares all five parts by value.
/// </summary>
public sealed record PostalAddress(string? Line1,  string? Line2, string? City, string? State, string? Zip)
{
}
