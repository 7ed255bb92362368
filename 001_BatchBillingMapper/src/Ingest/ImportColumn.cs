namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// One mapped column — which in this file, how wide a value may be, and what
/// kind of value it is. A <c>Skip</c> column is kept (it round-trips) but
/// claimed by no field.
///
/// The optional <paramref name="Heading"/> records what the file called the
/// column.
/// </summary>
public sealed record ImportColumn(
    int ColumnNumber,
    string FieldName,
    bool Required,
    int MinLength,
    int MaxLength,
    ImportDataType DataType,
    bool Skip = false,
    string? Heading = null)
{
    /// <summary>
    /// What the file calls this column, or the field's own name where there is
    /// no heading — because a header row is optional, and a headerless file
    /// names nothing the panel could show.
    /// </summary>
    public string HeadingText => string.IsNullOrWhiteSpace(Heading) ? FieldName : Heading!;
}
