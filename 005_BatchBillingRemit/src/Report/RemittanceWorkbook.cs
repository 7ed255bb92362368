/*
 * Builds one Excel workbook for a remittance run with ClosedXML. The two public overloads, one for
 * 835 results and one for MHCP results, each total their Payments table and name eight tables in a
 * fixed tab order. They then hand off to the private Write, which adds a Summary sheet, then a
 * Validation sheet, then one sheet per table, and saves to the given stream. Every sheet goes
 * through Sheet, which writes a bold, frozen header row, and each cell goes through Put, which
 * picks the cell type from the value's runtime type.
 */
using System.Globalization;
using BatchBilling.Remit.Convert;
using BatchBilling.Remit.Findings;
using BatchBilling.Remit.Tables;
using ClosedXML.Excel;

namespace BatchBilling.Remit.Report;

/// <summary>
/// The one workbook a remittance run gives: a Summary of what was read, a Validation sheet of every
/// finding, and one sheet for each of the run's tables.
/// </summary>
public static class RemittanceWorkbook
{
    /// <summary>
    /// Totals the 835 Payments table by its "Total Payment Amount" column, a row without a number
    /// counting as zero: rows of 120.50, none and 30 give 150.50.
    /// </summary>
    public static void Write(Stream output, RemittanceResult result, IReadOnlyList<string> inputNames,
        DateTimeOffset now, string version)
    {
        ArgumentNullException.ThrowIfNull(result);
        var t = result.Tables;
        Write(output, result.Status, result.Reasons, result.Findings, inputNames, now, version,
            t.Payments.Sum(r => r.Number("Total Payment Amount") ?? 0m),
            [
                ("Service Lines", t.ServiceLines), ("Claims", t.Claims), ("Patient Totals", t.PatientTotals),
                ("Monthly Payments", t.MonthlyPayments), ("Multiple Rates", t.MultipleRates),
                ("Adjustments", t.Adjustments), ("Payments", t.Payments), ("Provider Adjustments", t.ProviderAdjustments),
            ]);
    }

    /// <summary>
    /// Same shape as the 835 overload, except that the total reads "Payment Amount" and the eighth
    /// tab is Unparsed Lines instead of Provider Adjustments.
    /// </summary>
    public static void Write(Stream output, MhcpResult result, IReadOnlyList<string> inputNames,
        DateTimeOffset now, string version)
    {
        ArgumentNullException.ThrowIfNull(result);
        var t = result.Tables;
        Write(output, result.Status, result.Reasons, result.Findings, inputNames, now, version,
            t.Payments.Sum(r => r.Number("Payment Amount") ?? 0m),
            [
                ("Service Lines", t.ServiceLines), ("Claims", t.Claims), ("Patient Totals", t.PatientTotals),
                ("Monthly Payments", t.MonthlyPayments), ("Multiple Rates", t.MultipleRates),
                ("Adjustments", t.Adjustments), ("Payments", t.Payments), ("Unparsed Lines", t.UnparsedLines),
            ]);
    }

    /// <summary>
    /// The result was null-checked by the public overloads, so only the stream and the input names
    /// are checked here.
    /// </summary>
    private static void Write(Stream output, RunStatus status, IReadOnlyList<string> reasons, FindingList findings,
        IReadOnlyList<string> inputNames, DateTimeOffset now, string version, decimal paid,
        IReadOnlyList<(string Name, IReadOnlyList<Row> Rows)> tables)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(inputNames);

        using var workbook = new XLWorkbook();

        // The time is written with a 24-hour clock and its UTC offset in the invariant culture, so
        // it reads the same on any machine.
        var summary = new List<(string, object?)>
        {
            ("Status", RunStatuses.Label(status)),
            ("Reasons", string.Join("; ", reasons)),
            ("Converted", now.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture)),
            ("Batch Billing version", version),
        };
        // Each input name gets its own "Input file" row, so two inputs give two rows with the same
        // label and no inputs give none.
        summary.AddRange(inputNames.Select(n => ("Input file", (object?)n)));
        summary.Add(("Total payment amount", paid));
        // These counts come from the same list that the table sheets below are built from, so the
        // Summary and the tabs agree.
        summary.AddRange(tables.Select(t => (t.Name, (object?)t.Rows.Count)));
        summary.Add(("Errors", findings.CountOf(Severity.Error)));
        summary.Add(("Warnings", findings.CountOf(Severity.Warning)));
        Sheet(workbook, "Summary", ["Item", "Value"], summary.Select(s => new object?[] { s.Item1, s.Item2 }));

        // Errors first, as RemitWindow lists them, so the sheet and the screen agree.
        Sheet(workbook, "Validation", ["Severity", "Code", "Message", "File", "Transaction", "Location", "Tag", "Detail"],
            findings.InSheetOrder().Select(f => new object?[]
                { Finding.Label(f.Severity), f.Code, f.Message, f.File, f.Transaction, f.Location, f.Tag, f.Detail }));

        // Each cell is read from its row by header name, so every row lines up under the one
        // header list.
        foreach (var (name, rows) in tables)
        {
            // An empty table still gets its sheet, so every run's workbook has the same tabs.
            var headers = Rows.Headers(rows);
            Sheet(workbook, name, headers, rows.Select(r => headers.Select(h => r[h]).ToArray()));
        }

        workbook.SaveAs(output);
    }

    private static void Sheet(XLWorkbook workbook, string name, IReadOnlyList<string> headers, IEnumerable<object?[]> rows)
    {
        var sheet = workbook.Worksheets.Add(name);
        for (var c = 0; c < headers.Count; c++) sheet.Cell(1, c + 1).SetValue(headers[c]);
        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);

        // r starts on the header row and is bumped before each write, so data begins on row 2 and
        // an empty sequence leaves only the header.
        var r = 1;
        foreach (var row in rows)
        {
            r++;
            // ClosedXML columns are 1-based, hence c + 1.
            for (var c = 0; c < row.Length; c++) Put(sheet.Cell(r, c + 1), row[c]);
        }
    }

    private static void Put(IXLCell cell, object? value)
    {
        switch (value)
        {
            // A null leaves the cell empty instead of writing text.
            case null:
                break;
            // Text stays text, so IDs and control numbers keep their leading zeros.
            case string text:
                cell.SetValue(text);
                break;
            // Amounts and counts stay numeric, so they can be summed in the sheet.
            case decimal number:
                cell.SetValue(number);
                break;
            case int number:
                cell.SetValue(number);
                break;
            // A DateOnly is written as midnight of that day, with a date-only format that hides
            // the time.
            case DateOnly date:
                cell.SetValue(date.ToDateTime(TimeOnly.MinValue));
                cell.Style.DateFormat.Format = "yyyy-mm-dd";
                break;
            // Any other type, such as a long or a bool, is written as invariant-culture text.
            default:
                cell.SetValue(System.Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
        }
    }
}
