/*
 * Reads the first worksheet of a workbook stream into rows keyed by mapped field name, after
 * rejecting a mapping that lacks required fields. Reading starts below an optional header row and
 * stops at the first row reported blank.
 */
using System.Linq;
using ClosedXML.Excel;

namespace BatchBilling.Mapper.Ingest;

public sealed class WorkbookReader
{
    public IReadOnlyList<ImportRow> Read(Stream stream, ImportMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(mapping);
        var missingRequiredFields = mapping.MissingRequiredFields.ToArray();
        if (missingRequiredFields.Length > 0)
        {
            throw new InvalidOperationException(
                "The import map does not include " + string.Join(", ", missingRequiredFields) + ".");
        }

        using var workbook = new XLWorkbook(stream);
        var worksheet = workbook.Worksheet(1);
        var columns = mapping.Columns.Where(c => !c.Skip).ToArray();
        var firstDataRow = mapping.HasHeaderRow ? 2 : 1;
        // An empty sheet yields 0, so the loop never runs and an empty list is returned.
        var lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 0;
        var rows = new List<ImportRow>();
        for (var rowNumber = firstDataRow; rowNumber <= lastRow; rowNumber++)
        {
            // Keys ignore case, so two columns with the same field name share one key and the
            // later one wins.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in columns)
            {
                var value = CellText(worksheet, rowNumber, column.ColumnNumber);
                // Only optional columns are cut; with MaxLength 5, "Invoice" becomes "Invoi".
                // Required values keep their full length.
                if (!column.Required && column.MaxLength > 0 && value.Length > column.MaxLength)
                {
                    value = value[..column.MaxLength];
                }
                values[column.FieldName] = value;
            }

            var row = new ImportRow { RowNumber = rowNumber, Values = values };
            if (row.IsBlank)
            {
                // Breaks rather than skips, so rows after a blank one are never read.
                break;
            }
            rows.Add(row);
        }
        return rows;
    }

    private static string CellText(IXLWorksheet sheet, int row, int column)
    {
        // Column numbers below 1 give empty text without touching the sheet.
        if (column < 1)
        {
            return string.Empty;
        }
        var cell = sheet.Cell(row, column);
        return cell.IsEmpty() ? string.Empty : cell.GetFormattedString().Trim();
    }
}
