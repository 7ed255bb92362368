/*
 * Pairs a provider id with its qualifier; From returns null when either part is null, empty or
 * whitespace, and otherwise builds one from both trimmed.
 */
namespace BatchBilling.Mapper.Model;

public sealed record ProviderIdentifier(string Qualifier, string Value)
{
    public const string Npi = "XX";
    public const string Umpi = "G2";

    public static ProviderIdentifier? From(string qualifier, string value) =>
        string.IsNullOrWhiteSpace(qualifier) || string.IsNullOrWhiteSpace(value)
            ? null
            : new ProviderIdentifier(qualifier.Trim(), value.Trim());
}
