using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Model;
using ClosedXML.Excel;

namespace BatchBilling.Mapper.Report;

/// <summary>
/// The changes log, the other part of what the provider is meant to keep.
/// </summary>
/// <remarks>
/// One line per row that changed, with the value it was and the value it is now, stamped with the claim file
/// and the control numbers it went out under. Each run is appended to the same workbook.
/// </remarks>
public static class ChangesWorkbook
{
    /// <summary>What Download offers it as.</summary>
    public const string FileName = "Changes.xlsx";

    /// <summary>The tab the changes are written to.</summary>
    public const string SheetName = "Changes";

    /// <summary>
    /// Order must match the cells Append writes for each change. A new column needs a heading here
    /// and a cell in the same place there, or every later column lands under the wrong heading.
    /// </summary>
    private static readonly string[] Header =
    [
        "Changed (UTC)",
        "Claim file",
        "Control number",
        "Batch number",
        "Test",
        "Workbook",
        "Row",
        "Client ID",
        "Client",
        "Service date",
        "Procedure",
        "Change",
        "Field",
        "Was",
        "Now"
    ];

    /// <summary>
    /// Add <paramref name="changes"/> to the workbook held in <paramref name="existing"/>, stamped with the
    /// claim file, and write the result to <paramref name="output"/>.
    /// </summary>
    public static void Append(Stream? existing, Stream output, IReadOnlyList<RowChange> changes,
        BatchParameters parameters, string claimFileName, string workbookName)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentNullException.ThrowIfNull(parameters);

        using XLWorkbook workbook = existing is null ? new XLWorkbook() : new XLWorkbook(existing);
        IXLWorksheet sheet = Sheet(workbook);

        // LastRowUsed is null on a new or empty sheet, which gives 0. Otherwise the run continues
        // after the last used row, so runs stack in one log. With a header and 3 entries, next is
        // 4 and the first new change goes on row 5.
        int next = sheet.LastRowUsed()?.RowNumber() ?? 0;
        if (next == 0)
        {
            WriteHeader(sheet);
            // The header takes row 1, so the increment in the loop puts the first entry on row 2.
            next = 1;
        }

        // One stamp per call, so every line appended in this run carries the same time.
        string when = parameters.GeneratedUtc.ToString("yyyy-MM-dd HH:mm");
        string testMode = parameters.IsTest ? "TEST" : "Production";

        foreach (RowChange change in changes)
        {
            next++;
            int column = 0;
            sheet.Cell(next, ++column).SetValue(when);
            sheet.Cell(next, ++column).SetValue(claimFileName);
            sheet.Cell(next, ++column).SetValue(parameters.ControlNumbers.Interchange);
            sheet.Cell(next, ++column).SetValue(parameters.ControlNumbers.TransactionSet);
            sheet.Cell(next, ++column).SetValue(testMode);
            sheet.Cell(next, ++column).SetValue(workbookName ?? string.Empty);
            // Advanced outside the if so the Row column is always used up, even when left blank,
            // and Client ID and the columns after it stay in place.
            column++;
            if (change.RowNumber < DayAddition.FirstRowNumber)
            {
                sheet.Cell(next, column).SetValue(change.RowNumber);
            }
            // Text format keeps the id as written, leading zeros included, instead of letting
            // Excel read it as a number.
            sheet.Cell(next, ++column).SetValue(change.ClientId).Style.NumberFormat.Format = "@";
            sheet.Cell(next, ++column).SetValue(change.ClientName);
            sheet.Cell(next, ++column).SetValue(change.Day.ToDateTime(TimeOnly.MinValue)).Style.DateFormat.Format = "yyyy-mm-dd";
            sheet.Cell(next, ++column).SetValue(change.ProcedureCode);
            sheet.Cell(next, ++column).SetValue(Label(change.Kind));
            sheet.Cell(next, ++column).SetValue(change.Field);
            // A null value is written as an empty cell, not left out, so Now still lines up under
            // its heading.
            sheet.Cell(next, ++column).SetValue(change.From ?? string.Empty).Style.NumberFormat.Format = "@";
            sheet.Cell(next, ++column).SetValue(change.To ?? string.Empty).Style.NumberFormat.Format = "@";
        }

        workbook.SaveAs(output);
    }

    /// <summary>What a change is, as an office would read it on the line.</summary>
    public static string Label(RowChangeKind kind) =>
        kind == RowChangeKind.Added ? "Added" : "Corrected";

    private static IXLWorksheet Sheet(XLWorkbook workbook)
    {
        // Reuses the tab by name, so appending keeps one log per workbook. Other tabs in the file
        // are kept as they are.
        return workbook.Worksheets.TryGetWorksheet(SheetName, out IXLWorksheet? existing)
            ? existing!
            : workbook.Worksheets.Add(SheetName);
    }

    private static void WriteHeader(IXLWorksheet sheet)
    {
        for (int column = 0; column < Header.Length; column++)
        {
            sheet.Cell(1, column + 1).SetValue(Header[column]);
        }
        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
        // Widths fit the header text only, since no entries are written yet.
        sheet.Columns(1, Header.Length).AdjustToContents();
    }
}
