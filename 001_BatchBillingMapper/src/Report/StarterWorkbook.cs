using BatchBilling.Mapper.Ingest;
using ClosedXML.Excel;

namespace BatchBilling.Mapper.Report;

/// <summary>
/// The empty workbook a client is sent when we have no record of their
/// billing file. It has one <see cref="StarterWorkbook.DataSheet"/> with the
/// mapping's column order and headings, plus a <see cref="StarterWorkbook.NotesSheet"/>
/// telling them what each heading is and which can be left empty.
/// </summary>
public static class StarterWorkbook
{
    public const string DataSheet = "Billing";
    public const string NotesSheet = "How to fill this in";

    /// <summary>
    /// The download's name. The month is in it so that a provider who fills
    /// this in more than once can tell the files apart.
    /// </summary>
    public static string FileName(DateOnly month) => $"Billing template {month:yyyy-MM}.xlsx";

    /// <summary>
    /// Writes the finished workbook to the stream; the stream stays open and belongs to the caller.
    /// </summary>
    public static void Build(Stream output, ImportMapping mapping, string? providerName = null)
    {
        using var workbook = new XLWorkbook();
        var data = workbook.Worksheets.Add(DataSheet);

        // Skipped columns get no heading, so their positions stay empty and the remaining headings
        // keep their mapped column numbers.
        foreach (var column in mapping.Columns.Where(c => !c.Skip))
        {
            var cell = data.Cell(1, column.ColumnNumber);
            cell.Value = column.HeadingText;
            cell.Style.Font.Bold = true;
            if (column.Required)
            {
                // This pale shade is what the notes sheet means by shaded headings, so the two
                // must change together.
                cell.Style.Fill.BackgroundColor = XLColor.FromArgb(255, 248, 225);
                cell.GetComment().AddText("Required. A row with this empty cannot be billed.");
            }

            // Formatting is what stops a typed date coming back as a serial
            // number. Text is what stops an MA number or a Client ID losing
            // its leading zero on the way in, which Excel does quietly and
            // irreversibly. It is applied to the whole column.
            data.Column(column.ColumnNumber).Width = Math.Clamp(column.HeadingText.Length + 4, 10, 34);
            // Only the four listed types get a format; any other type leaves the column in Excel's
            // General format.
            switch (column.DataType)
            {
                case ImportDataType.Date:
                    data.Column(column.ColumnNumber).Style.DateFormat.Format = "mm/dd/yyyy";
                    break;
                case ImportDataType.Currency:
                    data.Column(column.ColumnNumber).Style.NumberFormat.Format = "0.00";
                    break;
                case ImportDataType.Numeric:
                    data.Column(column.ColumnNumber).Style.NumberFormat.Format = "0";
                    break;
                case ImportDataType.Text:
                    // @ is Excel's own format for text.
                    data.Column(column.ColumnNumber).Style.NumberFormat.Format = "@";
                    break;
            }
        }

        // Keeps the headings in view while a long sheet is scrolled.
        data.SheetView.FreezeRows(1);
        // The notes sheet is added after the data sheet so the Billing sheet comes first in the
        // workbook.
        Notes(workbook, mapping, providerName);
        workbook.SaveAs(output);
    }

    /// <summary>
    /// Writes the instructions sheet, then a table with one row per unskipped column in column
    /// order.
    /// </summary>
    private static void Notes(XLWorkbook workbook, ImportMapping mapping, string? providerName)
    {
        var sheet = workbook.Worksheets.Add(NotesSheet);
        var row = 1;
        void line(string text, bool bold = false) { sheet.Cell(row, 1).Value = text; sheet.Cell(row, 1).Style.Font.Bold = bold; row++; }

        line(NotesSheet, bold: true);
        line(string.Empty);
        line($"Layout: {mapping.Name}");
        // The line is left out entirely when no provider name is given, rather than printed empty.
        if (providerName != null) line($"For: {providerName}");
        line(string.Empty);
        line("One row per service day, per client.", bold: true);
        line("A row that covers several days can be split when you import, but a row per day is what");
        line("the claim file needs in the end.");
        line(string.Empty);

        line("Do not move, rename or delete the columns on the Billing sheet.", bold: true);
        line("They are read by position. A column inserted in the middle shifts everything after it,");
        line("and the values then arrive in the wrong fields.");
        line(string.Empty);

        line("The shaded headings are required. Everything else may be left empty.", bold: true);
        line(string.Empty);

        line("The identifier columns are formatted as Text. Leave them that way.", bold: true);
        line("An MA number is eight digits and often starts with a zero. Excel drops that zero the");
        line("moment a number is typed into a General column, and it cannot be recovered afterwards -");
        line("the same goes for a Client ID or a Service Agreement #.");
        line(string.Empty);

        line("Charge, or Unit Rate - one of them.", bold: true);
        line("Fill in Charge and it is billed exactly as typed. Leave it empty and fill in Unit Rate");
        line("instead, and each row bills its units at that rate. A row with neither cannot be");
        line("billed and the import will say so.");
        line(string.Empty);

        line("Column by column:", bold: true);
        // Remembers the table's heading row so the freeze below keeps everything above it and the
        // heading itself in view.
        var table = row;
        sheet.Cell(row, 1).Value = "Column"; sheet.Cell(row, 2).Value = "Heading";
        sheet.Cell(row, 3).Value = "Required"; sheet.Cell(row, 4).Value = "Holds";
        sheet.Cell(row, 5).Value = "Longest";
        sheet.Range(row, 1, row, 5).Style.Font.Bold = true;
        row++;

        // Sorted by column number here so the table reads left to right even if the mapping lists
        // columns in another order.
        foreach (var column in mapping.Columns.Where(c => !c.Skip).OrderBy(c => c.ColumnNumber))
        {
            sheet.Cell(row, 1).Value = Letter(column.ColumnNumber);
            sheet.Cell(row, 2).Value = column.HeadingText;
            sheet.Cell(row, 3).Value = column.Required ? "yes" : string.Empty;
            sheet.Cell(row, 4).Value = Describe(column.DataType);
            sheet.Cell(row, 5).Value = column.MaxLength;
            row++;
        }

        // Freezing at the heading row's number keeps that row and all rows above it fixed.
        sheet.SheetView.FreezeRows(table);
        sheet.Column(1).Width = 9;
        sheet.Column(2).Width = 34;
        sheet.Column(3).Width = 10;
        sheet.Column(4).Width = 22;
        sheet.Column(5).Width = 10;
    }

    private static string Describe(ImportDataType type) => type switch
    {
        ImportDataType.Date => "a date",
        ImportDataType.Currency => "an amount",
        ImportDataType.Numeric => "a number",
        _ => "text",
    };

    /// <summary>
    /// Converts a 1-based column number to its spreadsheet letters, so 1 is A, 26 is Z, 27 is AA
    /// and 28 is AB; zero or a negative number gives an empty string.
    /// </summary>
    private static string Letter(int number)
    {
        var letters = string.Empty;
        while (number > 0)
        {
            // Subtracting one before the modulo is what makes Z follow Y rather than wrap to A;
            // there is no zero digit in column letters.
            var remainder = (number - 1) % 26;
            letters = (char)('A' + remainder) + letters;
            number = (number - 1) / 26;
        }
        return letters;
    }
}
