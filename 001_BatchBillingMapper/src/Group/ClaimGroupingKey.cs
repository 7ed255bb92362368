using BatchBilling.Mapper.Model;

namespace BatchBilling.Mapper.Group;

/// <summary>
/// The grouping identity of a claim, made explicit so it can be asserted against
/// fixtures. Date of service is not part of it. Fields a row lacks compare as
/// empty; modifier positions a row lacks are empty.
/// </summary>
public sealed record ClaimGroupingKey(
    string ClientId,
    string PriorAuthorizationNumber,
    string RenderingProviderLastName,
    string RenderingProviderFirstName,
    string RenderingPrimaryIdentifier,
    string RenderingProviderNumber,
    string RenderingProviderUmpi,
    string ProcedureCode,
    string Modifier1,
    string Modifier2,
    string Modifier3,
    string Modifier4)
{
    public static ClaimGroupingKey From(RowRecord row)
    {
        var modifiers = row.ProcedureModifiers;
        // The prior authorization slot takes the service agreement number, and the provider number
        // slot takes SecondaryId, a field neither sort order uses.
        return new ClaimGroupingKey(
            row.ClientId,
            row.ServiceAgreementNumber,
            row.RenderingProvider?.LastOrOrganizationName ?? "",
            row.RenderingProvider?.FirstName ?? "",
            row.RenderingProvider?.Identifier ?? "",
            row.RenderingProvider?.SecondaryId ?? "",
            row.RenderingProvider?.Umpi ?? "",
            row.ProcedureCode,
            Modifier(modifiers, 0),
            Modifier(modifiers, 1),
            Modifier(modifiers, 2),
            Modifier(modifiers, 3));
    }

    /// <summary>
    /// A row with modifiers [GT] gives GT, "", "", ""; modifiers past the fourth never enter the
    /// key.
    /// </summary>
    private static string Modifier(IReadOnlyList<string> modifiers, int index) =>
        index < modifiers.Count ? modifiers[index] : "";
}
