/*
 * Immutable record pairing a diagnosis code with its qualifier, compared by value.
 */
namespace BatchBilling.Mapper.Model;

public sealed record Diagnosis(string Qualifier, string Code);
