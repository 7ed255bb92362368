using BatchBilling.Mapper.Model;

namespace BatchBilling.Mapper.Group;

/// <summary>
/// The two orderings that together make a batch generation reproducible.
/// Pure functions over the full row set. The two sorts are not symmetric: the
/// claim-number order includes the medical assistance number, the control-number
/// order does not but adds the start date.
/// </summary>
public static class BatchOrdering
{
    /// <summary>
    /// Claim-number order. Deliberately has no start-date key.
    /// </summary>
    public static IOrderedEnumerable<RowRecord> ForClaimNumbering(
        IEnumerable<RowRecord> rows) =>
        rows.OrderBy(r => r.LastName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.FirstName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.ClientId, StringComparer.Ordinal)
            .ThenBy(r => r.MedicalAssistanceNumber, StringComparer.Ordinal)
            .ThenBy(r => r.ServiceAgreementNumber, StringComparer.Ordinal)
            .ThenBy(r => r.RenderingProvider?.LastOrOrganizationName ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.RenderingProvider?.FirstName ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.RenderingProvider?.Identifier ?? "", StringComparer.Ordinal)
            .ThenBy(r => r.RenderingProvider?.Umpi ?? "", StringComparer.Ordinal)
            .ThenBy(r => r.ProcedureCode, StringComparer.Ordinal)
            .ThenBy(r => string.Join(':', r.ProcedureModifiers), StringComparer.Ordinal);

    /// <summary>
    /// Control-number order: the claim-order keys without the medical assistance
    /// number, followed by start date.
    /// </summary>
    public static IOrderedEnumerable<RowRecord> ForControlNumbers(
        IEnumerable<RowRecord> rows) =>
        rows.OrderBy(r => r.LastName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.FirstName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.ClientId, StringComparer.Ordinal)
            .ThenBy(r => r.ServiceAgreementNumber, StringComparer.Ordinal)
            .ThenBy(r => r.RenderingProvider?.LastOrOrganizationName ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.RenderingProvider?.FirstName ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.RenderingProvider?.Identifier ?? "", StringComparer.Ordinal)
            .ThenBy(r => r.RenderingProvider?.Umpi ?? "", StringComparer.Ordinal)
            .ThenBy(r => r.ProcedureCode, StringComparer.Ordinal)
            .ThenBy(r => string.Join(':', r.ProcedureModifiers), StringComparer.Ordinal)
            .ThenBy(r => r.StartDate);
}
