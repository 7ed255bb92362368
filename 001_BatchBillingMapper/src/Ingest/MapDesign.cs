using BatchBilling.Mapper.Validate;
using ClosedXML.Excel;

namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// One question the wizard asks about a target field: which source column holds it, what the field
/// has to be before a file is accepted, and how the field reads on the mapping sheet.
/// </summary>
public sealed record FieldChoice(
    string FieldName,
    bool Required,
    int MinLength,
    int MaxLength,
    ImportDataType DataType,
    int? ColumnNumber,
    string? Heading = null)
{
    /// <summary>
    /// How the field reads on the mapping sheet: the manager's own heading when they gave the
    /// column one, otherwise the field's name.
    /// </summary>
    public string Label =>
        string.IsNullOrWhiteSpace(Heading) ? FieldName : Heading;
}

/// <summary>
/// Turns a handful of answers into the mapping sheet the rest of the importer reads.
///
/// <para>
/// The sheet is still the whole map: this writes one and reads the file back through
/// <see cref="WorkbookReader"/> with it, so a map made in the wizard answers as a hand authored
/// one does.
/// </para>
/// </summary>
public static class MapDesign
{
    /// <summary>
    /// A workbook's columns, with the shape of the head of it: its headings when it has any, and
    /// what is under the heading row.
    /// </summary>
    public static IReadOnlyList<SourceColumn> Columns(Stream workbook, bool hasHeaderRow = true)
    {
        // The stream is read here but not disposed; ownership stays with the caller.
        using var book = new XLWorkbook(workbook);

        var sheet = book.Worksheet(1);
        // An empty sheet has no used column, so width is 0 and no columns are returned.
        var width = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        // The sample row is the one under the headings, or the first row when there are none.
        var start = hasHeaderRow ? 2 : 1;

        var columns = new List<SourceColumn>();

        for (var c = 1; c <= width; c++)
        {
            columns.Add(new SourceColumn(
                c,
                hasHeaderRow ? Text(sheet, 1, c) : string.Empty,
                Text(sheet, start, c)));
        }

        return columns;
    }

    /// <summary>
    /// Every field the target reads, with the question the wizard would put about each of them.
    /// A column whose heading matches a field is offered against it.
    /// </summary>
    public static IReadOnlyList<FieldChoice> Fields(
        ImportMapping template,
        IEnumerable<SourceColumn> columns)
    {
        // Headings are matched with case ignored and whitespace removed, so "Client Id" and
        // "clientid" meet.
        var byHeading = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var column in columns)
        {
            var key = Key(column.Heading);

            // When two columns share a heading the leftmost one wins; blank headings are never
            // offered.
            if (key.Length > 0 && !byHeading.ContainsKey(key))
            {
                byHeading[key] = column.Number;
            }
        }

        // Skipped template columns are left out, so the wizard never asks about them.
        return template.Columns
            .Where(c => !c.Skip)
            .OrderBy(c => c.ColumnNumber)
            .Select(c => new FieldChoice(
                c.FieldName,
                c.Required,
                c.MinLength,
                c.MaxLength,
                c.DataType,
                Match(byHeading, c),
                c.Heading))
            .ToList();
    }

    // What the manager named the column is taken first, and then what it happens to be called.
    private static int? Match(IReadOnlyDictionary<string, int> byHeading, ImportColumn column)
    {
        // Key strips whitespace, so a heading or field name made only of spaces looks up the empty
        // key, which byHeading never holds.
        if (byHeading.TryGetValue(Key(column.HeadingText), out var number)) return number;
        if (byHeading.TryGetValue(Key(column.FieldName), out number)) return number;
        return null;
    }

    /// <summary>
    /// The required fields the file has nothing for. The wizard cannot move on past one of these.
    /// </summary>
    public static IReadOnlyList<string> Unanswered(IEnumerable<FieldChoice> fields) =>
        fields.Where(f => f.Required && f.ColumnNumber is null)
            .Select(f => f.FieldName)
            .ToList();

    /// <summary>
    /// Fields that are about to be read out of the same column. That is not wrong, but a map
    /// made by a wizard has no reason to do it, so it is said out loud.
    /// </summary>
    public static IReadOnlyList<string> Duplicates(IEnumerable<FieldChoice> fields) =>
        fields.Where(f => f.ColumnNumber.HasValue)
            .GroupBy(f => f.ColumnNumber!.Value)
            .Where(g => g.Count() > 1)
            .Select(g =>
                $"{SourceColumn.ColumnLetter(g.Key)} is used by " +
                $"{string.Join(", ", g.Select(f => f.FieldName))}")
            .ToList();

    /// <summary>The answers, as a mapping sheet.</summary>
    public static ImportMapping Build(
        string name,
        bool hasHeaderRow,
        IEnumerable<FieldChoice> fields) =>
        new()
        {
            Name = name,
            HasHeaderRow = hasHeaderRow,
            Format = ImportFileFormat.Excel,
            Columns = fields
                .Where(f => f.ColumnNumber.HasValue)
                .OrderBy(f => f.ColumnNumber)
                .Select(f => new ImportColumn(
                    f.ColumnNumber!.Value,
                    f.FieldName,
                    f.Required,
                    f.MinLength,
                    f.MaxLength,
                    f.DataType,
                    false,
                    f.Heading))
                .ToList()
        };

    /// <summary>
    /// The file read against the map as made, and its first row checked field by field. A file
    /// with no rows is a finding too: there is nothing to check the map against.
    /// </summary>
    public static IReadOnlyList<string> Verify(Stream workbook, ImportMapping candidate)
    {
        // Each field with a problem adds at most one message; an empty list means the first row
        // fits the map.
        var problems = new List<string>();

        IReadOnlyList<ImportRow> rows;

        try
        {
            rows = new WorkbookReader().Read(workbook, candidate);
        }
        catch (Exception error)
        {
            // A read failure ends the check at once, with the reader's own message attached.
            return new[] { $"That spreadsheet could not be read with this map. {error.Message}" };
        }

        if (rows.Count == 0)
        {
            return new[]
            {
                "That spreadsheet has no rows under the headings, so there is nothing to check " +
                "this map against. Map it against a file with real billing in it."
            };
        }

        var first = rows[0];

        foreach (var column in candidate.Columns.Where(c => !c.Skip))
        {
            // A field the reader did not fill in counts as empty rather than failing the lookup.
            first.Values.TryGetValue(column.FieldName, out var raw);
            raw ??= string.Empty;

            if (column.Required && string.IsNullOrWhiteSpace(raw))
            {
                problems.Add(
                    $"{column.FieldName} is required, and column " +
                    $"{SourceColumn.ColumnLetter(column.ColumnNumber)} is empty in the first row.");
                // A required empty field is reported once, as missing, and not again for its type.
                continue;
            }

            // An empty optional field has nothing to check, so type parsing is skipped.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // Parsing uses the current culture, so whether "03/04/2024" or "1.234,50" passes
            // depends on the machine. Text fields always pass here.
            var expected = column.DataType switch
            {
                ImportDataType.Date when !DateOnly.TryParse(raw, out _) => "a date",
                ImportDataType.Numeric when !decimal.TryParse(raw, out _) => "a number",
                ImportDataType.Currency when !decimal.TryParse(
                    raw.TrimStart('$'), out _) => "an amount",
                _ => null
            };

            if (expected is not null)
            {
                problems.Add(
                    $"{column.FieldName} expects {expected}, and column " +
                    $"{SourceColumn.ColumnLetter(column.ColumnNumber)} holds \"{raw}\" in the first " +
                    $"row. Check the columns line up.");
            }
        }

        return problems;
    }

    private static string Key(string value) =>
        new(value.Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static string Text(IXLWorksheet sheet, int row, int column)
    {
        // Cell(row, column) hands back a cell even past the used range, so an out-of-range sample
        // reads as empty.
        var cell = sheet.Cell(row, column);
        // The formatted string is what the sheet shows, so sample values match what the manager
        // sees rather than the stored number.
        return cell.IsEmpty() ? string.Empty : cell.GetFormattedString().Trim();
    }
}
