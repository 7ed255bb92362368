namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// A saved mapping: where each field lives, in which kind of file.
///
/// These members' shapes are the saved schema.
/// </summary>
public sealed record ImportMapping
{
    /// <summary>The fields that must have a column mapped to them — so only
    /// these are ever reported missing.</summary>
    public static readonly IReadOnlyList<string> RequiredFields = new[]
    {
        "Client ID", "Service Date", "First Name", "Last Name",
    };

    /// <summary>
    /// Changing a member's name or type changes the saved schema, so mappings already saved may
    /// stop reading.
    /// </summary>
    public required string Name { get; init; }
    public required bool HasHeaderRow { get; init; }

    /// <summary>
    /// Format carries the delimiter too, so a saved mapping reopens its file the same way it was
    /// read.
    /// </summary>
    public required ImportFileFormat Format { get; init; }

    public required IReadOnlyList<ImportColumn> Columns { get; init; }

    /// <summary>Required fields with no column mapped to them.</summary>
    public IEnumerable<string> MissingRequiredFields =>
        RequiredFields.Where(f => !Columns.Any(c => c.FieldName == f));
}
