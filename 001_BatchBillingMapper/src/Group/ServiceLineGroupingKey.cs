using BatchBilling.Mapper.Model;

namespace BatchBilling.Mapper.Group;

/// <summary>
/// The fields that identify a service line: rows with equal keys belong to the same line.
/// </summary>
public sealed record ServiceLineGroupingKey(string ClientId, string ClaimNumber, string ProcedureCode, string Modifier1, string Modifier2, string Modifier3, string Modifier4, DateOnly ServiceDate, DateOnly? EndDate, string ProcedureDescription, string ServiceFacilityKey, string RenderingProviderKey, string NoteCode, string NoteDescription, string TransportationPatientCount)
{
    /// <summary>A row's grouping key, given the claim number it will be grouped under.</summary>
    public static ServiceLineGroupingKey From(RowRecord row, string claimNumber)
    {
        // Missing modifiers become empty strings, so a row with modifiers [25] keys equal to one
        // with [25, ""] and nulls never enter the record's equality.
        var modifiers = row.ProcedureModifiers;
        return new ServiceLineGroupingKey(
            row.ClientId,
            claimNumber,
            row.ProcedureCode,
            At(modifiers, 0),
            At(modifiers, 1),
            At(modifiers, 2),
            At(modifiers, 3),
            row.StartDate,
            row.EndDate,
            row.ProcedureDescription ?? string.Empty,
            row.ServiceFacility.ComparisonKey,
            row.RenderingProvider?.ComparisonKey ?? string.Empty,
            row.NoteCode ?? string.Empty,
            row.NoteDescription ?? string.Empty,
            row.TransportationPatientCount ?? string.Empty);
    }

    /// <summary>The item at <paramref name="index"/>, or empty when the list is shorter.</summary>
    private static string At(IReadOnlyList<string> items, int index) => index >= items.Count ? string.Empty : items[index];
}
