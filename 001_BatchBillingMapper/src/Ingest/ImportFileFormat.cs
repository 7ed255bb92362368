namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// How a saved file is read — its kind and, for delimited text, the
/// delimiter.
/// </summary>
public sealed record ImportFileFormat(ImportFileKind Kind, char Delimiter = ',')
{
    /// <summary>
    /// Excel keeps the default ',' delimiter, which has no meaning for a workbook.
    /// </summary>
    public static readonly ImportFileFormat Excel = new(ImportFileKind.Excel);
    public static readonly ImportFileFormat Csv = new(ImportFileKind.DelimitedText, ',');
    /// <summary>
    /// Format presets; a record compares by value, so a custom ',' format equals Csv.
    /// </summary>
    public static readonly ImportFileFormat Tab = new(ImportFileKind.DelimitedText, '\t');
    public static readonly ImportFileFormat Pipe = new(ImportFileKind.DelimitedText, '|');
    public static readonly ImportFileFormat SemiColon = new(ImportFileKind.DelimitedText, ';');
}
