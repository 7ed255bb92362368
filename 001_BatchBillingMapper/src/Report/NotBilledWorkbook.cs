using BatchBilling.Mapper.Preview;
using BatchBilling.Mapper.Model;
using ClosedXML.Excel;

namespace BatchBilling.Mapper.Report;

/// <summary>
/// The not-billed log: every spreadsheet line the provider has crossed out rather than leave to bill, the
/// office's record of which, and why.
/// </summary>
/// <remarks>
/// The batch preview already lists these, marked on the Lines tab, but that workbook is re-made every time.
/// This one is appended to on each run: the line itself, with the date it was struck out, the claim file it
/// was left out of, the test indicator, and the reason.
/// </remarks>
public static class NotBilledWorkbook
{
    /// <summary>What Download offers it as.</summary>
    public const string FileName = "Not billed.xlsx";

    /// <summary>The tab the entries are written to.</summary>
    public const string SheetName = "Not billed";

    /// <summary>
    /// Order must match the cells Append writes for each struck line. Add a heading here and a cell
    /// in the same place there together, or later columns shift under the wrong heading.
    /// </summary>
    private static readonly string[] Header =
    [
        "Struck out (UTC)",
        "Claim file",
        "Control number",
        "Batch number",
        "Test",
        "Workbook",
        "Row",
        "Client ID",
        "MA number",
        "Last name",
        "First name",
        "Service agreement",
        "Service date",
        "Procedure",
        "Modifiers",
        "Units",
        "Charge",
        "Reason"
    ];

    /// <summary>
    /// Add <paramref name="struck"/> to the workbook held in <paramref name="existing"/>, stamped with the
    /// claim file, and write the result to <paramref name="output"/>.
    /// </summary>
    public static void Append(Stream? existing, Stream output, IReadOnlyList<StruckDay> struck,
        BatchParameters parameters, string claimFileName, string workbookName)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(struck);
        ArgumentNullException.ThrowIfNull(parameters);

        using XLWorkbook workbook = existing is null ? new XLWorkbook() : new XLWorkbook(existing);
        IXLWorksheet sheet = Sheet(workbook);

        // Null on a new or empty sheet gives 0. An existing log is extended after its last used
        // row, so each run adds below the one before.
        int next = sheet.LastRowUsed()?.RowNumber() ?? 0;
        if (next == 0)
        {
            WriteHeader(sheet);
            // The header takes row 1, so the first entry goes on row 2 after the increment.
            next = 1;
        }

        // One stamp per call: every line struck in this run shows the same time.
        string when = parameters.GeneratedUtc.ToString("yyyy-MM-dd HH:mm");
        string testMode = parameters.IsTest ? "TEST" : "Production";

        foreach (StruckDay day in struck)
        {
            RowRecord row = day.Row;
            next++;
            int column = 0;
            sheet.Cell(next, ++column).SetValue(when);
            sheet.Cell(next, ++column).SetValue(claimFileName);
            sheet.Cell(next, ++column).SetValue(parameters.ControlNumbers.Interchange);
            sheet.Cell(next, ++column).SetValue(parameters.ControlNumbers.TransactionSet);
            sheet.Cell(next, ++column).SetValue(testMode);
            sheet.Cell(next, ++column).SetValue(workbookName ?? string.Empty);
            sheet.Cell(next, ++column).SetValue(row.RowNumber);
            // Ids, MA numbers and agreement numbers are set as text so leading zeros survive and
            // Excel does not turn long ones into numbers.
            sheet.Cell(next, ++column).SetValue(row.ClientId).Style.NumberFormat.Format = "@";
            sheet.Cell(next, ++column).SetValue(row.MedicalAssistanceNumber).Style.NumberFormat.Format = "@";
            sheet.Cell(next, ++column).SetValue(row.LastName);
            sheet.Cell(next, ++column).SetValue(row.FirstName);
            sheet.Cell(next, ++column).SetValue(row.ServiceAgreementNumber).Style.NumberFormat.Format = "@";
            sheet.Cell(next, ++column).SetValue(row.StartDate.ToDateTime(TimeOnly.MinValue)).Style.DateFormat.Format = "yyyy-mm-dd";
            sheet.Cell(next, ++column).SetValue(row.ProcedureCode);
            // Blank modifiers are dropped before joining, so "U1", "", "U2" gives "U1 U2" with no
            // double space.
            sheet.Cell(next, ++column).SetValue(string.Join(" ", row.ProcedureModifiers.Where(static m => !string.IsNullOrWhiteSpace(m))));
            sheet.Cell(next, ++column).SetValue(row.Units);
            // Two decimal places so charges read as money, e.g. 12.5 shows as 12.50.
            sheet.Cell(next, ++column).SetValue(row.Charge).Style.NumberFormat.Format = "0.00";
            sheet.Cell(next, ++column).SetValue(StrikeReasons.Label(day.Reason));
        }

        workbook.SaveAs(output);
    }

    private static IXLWorksheet Sheet(XLWorkbook workbook)
    {
        // Reuses the tab by name so appending keeps one log per workbook. Other tabs are left
        // alone.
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
        // Sized to the header text only, since the entries are not written yet.
        sheet.Columns(1, Header.Length).AdjustToContents();
    }
}
