/*
 * Immutable record holding an optional name and postal address; either may be null.
 */
namespace BatchBilling.Mapper.Model;

public sealed record TransportLocation(string? Name, PostalAddress? Address);
