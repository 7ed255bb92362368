using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Preview;
using ClosedXML.Excel;

namespace BatchBilling.Mapper.Report;

/// <summary>What a preview workbook is about: who made it, from what, and for which months.</summary>
/// <remarks>
/// A workbook that lands in someone's Downloads folder is opened once and then filed or deleted, so everything
/// it needs to be read later is written at its top and not only in the filename.
/// </remarks>
public sealed record PreviewExport(
    string? ProviderName,
    string? WorkbookName,
    IReadOnlyList<string> Months,
    string? Filter,
    DateTimeOffset ExportedUtc,
    DateOnly Today = default,
    int WarnWithinDays = 0);

/// <summary>
/// The CSR's offline copy of the batch preview: the same lines and unit totals the app shows, in a spreadsheet
/// they can print or share without opening the app.
/// </summary>
/// <remarks>
/// Lines is one row per spreadsheet line, and it collapses nothing, so crossed-out lines appear too, marked
/// with why they were left out.
/// </remarks>
public static class PreviewWorkbook
{
    /// <summary>The sheet with one row per spreadsheet line.</summary>
    public const string LinesSheet = "Lines";

    /// <summary>The sheet with the unit totals by client that the preview screen shows.</summary>
    public const string UnitsSheet = "Units";

    /// <summary>
    /// What the file is downloaded as: named for when it was made, so it sorts as a file: yyyy-mm-dd HHmm.
    /// </summary>
    public static string FileName(DateTimeOffset when) => $"Batch preview {when.LocalDateTime:yyyy-MM-dd HHmm}.xlsx";

    /// <summary>
    /// Write the preview for <paramref name="lines"/>, together with the unit totals taken from the same lines,
    /// into <paramref name="output"/>.
    /// </summary>
    /// <param name="lines">Every spreadsheet line, crossed-out ones included.</param>
    /// <param name="agreements">
    /// What clients' agreements are worth, keyed by client id, so the second sheet carries the agreement
    /// columns and the expiring warning.
    /// </param>
    public static void Build(Stream output, IReadOnlyList<PreviewLine> lines, PreviewExport about,
        IReadOnlyDictionary<string, ClientAgreement>? agreements = null)
    {
        using XLWorkbook workbook = new();

        // Both sheets come from the same list, so the totals on Units agree with the lines on
        // Lines.
        Lines(workbook.Worksheets.Add(LinesSheet), lines, about);
        Units(workbook.Worksheets.Add(UnitsSheet), lines, about, agreements);

        workbook.SaveAs(output);
    }

    /// <summary>The per-row sheet: what will be sent, and what has been left out of it and why.</summary>
    private static void Lines(IXLWorksheet sheet, IReadOnlyList<PreviewLine> lines, PreviewExport about)
    {
        // Heading returns the first free row. The table's header row goes there, whatever heading
        // lines were written.
        int row = Heading(sheet, about, "Batch preview");

        string[] headers = [
            "Bill", "Reason", "Client ID", "Client", "Claim", "Month", "Service date", "Procedure",
            "Units", "Charge", "Source"
        ];
        for (int column = 0; column < headers.Length; column++)
        {
            sheet.Cell(row, column + 1).Value = headers[column];
        }
        sheet.Range(row, 1, row, headers.Length).Style.Font.Bold = true;
        // Freezes every row up to and including the header row, so the heading block and the
        // column names stay in view while scrolling.
        sheet.SheetView.FreezeRows(row);
        row++;

        foreach (PreviewLine line in lines)
        {
            sheet.Cell(row, 1).Value = line.Included ? "yes" : "no";
            // A reason is only shown for left-out lines. Billed lines get an empty cell.
            sheet.Cell(row, 2).Value = line.Included ? string.Empty : StrikeReasons.Label(line.Reason);
            sheet.Cell(row, 3).Value = line.ClientId;
            sheet.Cell(row, 4).Value = line.Name;
            sheet.Cell(row, 5).Value = line.ClaimId;
            sheet.Cell(row, 6).Value = line.Month.Label;
            sheet.Cell(row, 7).Value = line.ServiceDate.ToDateTime(TimeOnly.MinValue);
            sheet.Cell(row, 8).Value = line.ProcedureCode;
            sheet.Cell(row, 9).Value = line.Units;
            sheet.Cell(row, 10).Value = line.Charge;
            sheet.Cell(row, 11).Value = RowOrigins.Label(line.Origin);

            if (!line.Included)
            {
                // Grey, not red: a crossed-out line is left out on purpose, not a fault.
                sheet.Range(row, 1, row, headers.Length).Style.Font.FontColor = XLColor.FromArgb(0x99, 0x99, 0x99);
            }

            row++;
        }

        // Totals count included lines only. With one line of 4 units billed and one of 2 left out,
        // Billed shows 4. The totals row sits directly under the last line.
        var billed = lines.Where(line => line.Included).ToList();
        sheet.Cell(row, 8).Value = "Billed";
        sheet.Cell(row, 9).Value = billed.Sum(line => line.Units);
        sheet.Cell(row, 10).Value = billed.Sum(line => line.Charge);
        sheet.Range(row, 8, row, 10).Style.Font.Bold = true;

        // Set on the whole column after writing. The heading rows above hold text, so the date and
        // money formats only affect the table values.
        sheet.Column(7).Style.DateFormat.Format = "mm/dd/yyyy";
        sheet.Column(10).Style.NumberFormat.Format = "#,##0.00";
        Widths(sheet, [8, 12, 12, 26, 14, 16, 14, 12, 8, 14, 10]);
    }

    /// <summary>The by-client totals, column for column what the preview screen shows.</summary>
    private static void Units(IXLWorksheet sheet, IReadOnlyList<PreviewLine> lines, PreviewExport about,
        IReadOnlyDictionary<string, ClientAgreement>? agreements)
    {
        int row = Heading(sheet, about, "Units by client");

        string[] headers = [
            "Client ID", "Client", "Agreement #", "Status",
            "Agreement starts", "Agreement ends", "Days left",
            "Contract units", "Billed units", "Hospital", "Leave", "Not served", "Other",
            "Skipped", "Remaining units"
        ];
        for (int column = 0; column < headers.Length; column++)
        {
            sheet.Cell(row, column + 1).Value = headers[column];
        }
        sheet.Range(row, 1, row, headers.Length).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(row);
        row++;

        // Rows follow the order UnitTallies.By returns. The same today and warning window are used
        // for every client.
        foreach (UnitTally tally in UnitTallies.By(lines, agreements, about.Today, about.WarnWithinDays))
        {
            sheet.Cell(row, 1).Value = tally.ClientId;
            sheet.Cell(row, 2).Value = tally.Name;
            // Text format keeps agreement numbers as written, leading zeros included.
            sheet.Cell(row, 3).SetValue(tally.AgreementNumber ?? string.Empty).Style.NumberFormat.Format = "@";

            IXLCell status = sheet.Cell(row, 4);
            status.Value = AgreementStatuses.Label(tally.Status);
            // Only an ended agreement is flagged in red. Other statuses use plain text.
            if (tally.Status == AgreementStatus.Ended)
            {
                status.Style.Font.Bold = true;
                status.Style.Font.FontColor = XLColor.FromArgb(0xB0, 0x00, 0x20);
            }

            // Optional values are left blank when absent, not written as zero, so a client with no
            // agreement does not read as an agreement of zero units.
            if (tally.Start is { } start)
            {
                sheet.Cell(row, 5).Value = start.ToDateTime(TimeOnly.MinValue);
            }
            if (tally.End is { } end)
            {
                sheet.Cell(row, 6).Value = end.ToDateTime(TimeOnly.MinValue);
            }
            if (tally.DaysLeft is { } daysLeft)
            {
                IXLCell cell = sheet.Cell(row, 7);
                cell.Value = daysLeft;
                if (tally.Expiring)
                {
                    cell.Style.Font.Bold = true;
                    cell.Style.Font.FontColor = XLColor.FromArgb(0xB0, 0x00, 0x20);
                }
            }
            if (tally.ContractUnits is { } contract)
            {
                sheet.Cell(row, 8).Value = contract;
            }

            sheet.Cell(row, 9).Value = tally.Billed;
            sheet.Cell(row, 10).Value = tally.Hospital;
            sheet.Cell(row, 11).Value = tally.Leave;
            sheet.Cell(row, 12).Value = tally.NotServed;
            sheet.Cell(row, 13).Value = tally.Other;
            sheet.Cell(row, 14).Value = tally.NotThisBatch;

            if (tally.Remaining is { } remaining)
            {
                IXLCell cell = sheet.Cell(row, 15);
                cell.Value = remaining;
                // Red and bold only when the tally says the client is over contract. The number
                // itself is written either way.
                if (tally.OverContract)
                {
                    cell.Style.Font.Bold = true;
                    cell.Style.Font.FontColor = XLColor.FromArgb(0xB0, 0x00, 0x20);
                }
            }

            row++;
        }

        sheet.Column(5).Style.DateFormat.Format = "mm/dd/yyyy";
        sheet.Column(6).Style.DateFormat.Format = "mm/dd/yyyy";
        Widths(sheet, [12, 22, 15, 12, 16, 16, 10, 15, 13, 11, 11, 12, 9, 16]);
    }

    /// <summary>
    /// Write the provider, the workbook, the period and the filter, and say whether the workbook still shows
    /// everything, at the top of the sheet. Returns the first row left for the table.
    /// </summary>
    private static int Heading(IXLWorksheet sheet, PreviewExport about, string title)
    {
        int row = 1;
        Put(title, bold: true);
        // Missing details are simply left out of the heading, and the table starts higher up.
        if (about.ProviderName is not null)
        {
            Put(about.ProviderName);
        }
        if (about.WorkbookName is not null)
        {
            Put($"From {about.WorkbookName}");
        }
        if (about.Months.Count > 0)
        {
            Put($"Billing {string.Join(", ", about.Months)}");
        }
        // Shown in the reader's local time, like the file name, while the logs stamp UTC.
        Put($"Exported {about.ExportedUtc.LocalDateTime:dd MMM yyyy HH:mm}");
        // Flagged in bold because a filtered file is missing lines, and its totals cover only the
        // rows shown.
        if (!string.IsNullOrWhiteSpace(about.Filter))
        {
            Put($"FILTERED - only rows matching \"{about.Filter}\" are in this file", bold: true);
        }
        Put("Nothing here has been submitted. This is the preview, before the claim file is made.");
        // A blank row keeps the heading apart from the table. The row returned is the one after
        // it.
        Put(string.Empty);
        return row;

        void Put(string text, bool bold = false)
        {
            // Uses the shared row counter, so each call writes one line below the last and leaves
            // row pointing at the next free row.
            IXLCell cell = sheet.Cell(row++, 1);
            cell.Value = text;
            cell.Style.Font.Bold = bold;
        }
    }

    private static void Widths(IXLWorksheet sheet, IReadOnlyList<int> widths)
    {
        for (int column = 0; column < widths.Count; column++)
        {
            sheet.Column(column + 1).Width = widths[column];
        }
    }
}
