/*
 * Runs both remittance converters through to the workbook writer. An 835 text and a set of MHCP
 * page lines each go through their converter to a result with a RunStatus and tallied reasons.
 * RemittanceWorkbook.Write turns that result into an xlsx stream, which Written reopens with
 * ClosedXML, and Value reads the first data row under a heading. Eob, MhcpPages, Value and MhcpPdf
 * are internal so that other tests in the assembly can reuse them.
 */
using BatchBilling.Remit.Convert;
using BatchBilling.Remit.Findings;
using BatchBilling.Remit.Report;
using ClosedXML.Excel;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace BatchBilling.Tests.Remit;

public class RemittanceConversionTests
{
    /// <summary>
    /// A fixed clock, so that what Write stamps into the workbook does not vary between runs.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2024, 3, 20, 9, 30, 0, TimeSpan.Zero);

    /// <summary>One payment of 150.00 for one claim of one line: charge 200, CO-45 50.</summary>
    internal const string Eob =
        "ISA*00*          *00*          *ZZ*PAYER          *ZZ*ACMEHOMES      *240315*1200*^*00501*000000001*0*P*:~\n" +
        "GS*HP*PAYER*ACMEHOMES*20240315*1200*1*X*005010X221A1~\n" +
        "ST*835*0001~\n" +
        "BPR*I*150*C*ACH*CCP*01*999999999*DA*123456*1234567890**01*999988880*DA*98765*20240315~\n" +
        "TRN*1*EFT123*1234567890~\n" +
        "N1*PR*STATE MEDICAID~\n" +
        "N1*PE*ACME HOMES*XX*1234567893~\n" +
        "CLP*PC1*1*200*150**MC*ICN1~\n" +
        "NM1*QC*1*DOE*JANE****MI*00012345~\n" +
        "SVC*HC:H2015:U1*200*150**10~\n" +
        "DTM*472*20240301~\n" +
        "CAS*CO*45*50~\n" +
        "SE*11*0001~\n" +
        "GE*1*1~\n" +
        "IEA*1*000000001~\n";

    /// <summary>
    /// These are the 835 run's sheets in order; an MHCP run replaces the last one with "Unparsed
    /// Lines".
    /// </summary>
    private static readonly string[] X12Sheets =
        ["Summary", "Validation", "Service Lines", "Claims", "Patient Totals", "Monthly Payments", "Multiple Rates",
         "Adjustments", "Payments", "Provider Adjustments"];

    // LI, DOS, SVC, MOD, CHARGE, NBR, GRP, RSN, ADJ_AMT, ADJ_QTY, PD_QTY, PAYMENT, REMARK
    private static readonly int[] Widths = [2, 17, 5, 8, 10, 6, 3, 4, 9, 7, 6, 10, 8];

    /// <summary>
    /// Cells pads each cell to its column width and joins with single spaces, so column c starts at
    /// the sum of earlier widths plus c. For example, DOS starts at 3 and SVC at 21. Trailing
    /// spaces are trimmed.
    /// </summary>
    private static string Cells(params string[] cells) => string.Join(' ', cells.Select((c, i) => c.PadRight(Widths[i]))).TrimEnd();

    /// <summary>One page of an MHCP advice: a check of 130.00 for one claim of two lines, and one stray line.</summary>
    internal static readonly IReadOnlyList<IReadOnlyList<string>> MhcpPages =
    [
        [
            "PAYER ID # 716007",
            "PAYEE: ACME HOMES  NPI PAYEE ID: 1234567893  VENDOR NBR: 000123  PROD DATE: 03-15-24  CHECK/EFT NBR: 998877  CHK/EFT DT: 03-15-24",
            "CLAIM STATUS: PAID",
            "PATIENT: DOE, JANE  PATIENT ID #: 00012345  CONTRACT: W  PAT CTRL #: PC1  CLM #: 2024001",
            "CLAIM TYPE: WAIVER  PAYEE ID: 1234567893  AUTH/REF# : 555",
            Cells("LI", "DOS", "SVC", "MOD", "CHARGE", "NBR", "GRP", "RSN", "ADJ AMT", "ADJ QTY", "PD QTY", "PAYMENT", "REMARK"),
            Cells(Widths.Select(w => new string('-', w)).ToArray()),
            Cells("1", "03-01-24 03-31-24", "H2015", "U1", "100.00", "10", "CO", "45", "20.00", "", "10", "80.00", "N123"),
            Cells("2", "03-01-24", "T2017", "", "50.00", "5", "", "", "", "", "5", "50.00"),
            "PAT RESP: .00  TOTAL CHARGE: 150.00  TOTAL ADJUST: 20.00  TOTAL PAYMENT: 130.00",
            "A LINE NO LAYOUT KNOWS",
            "PAYEE TAX ID: 41 1234567",
            "PAYMENT AMOUNT: 130.00",
        ],
    ];

    [Fact]
    public void An_835_becomes_a_workbook_of_its_tables()
    {
        var result = RemittanceConverter.Convert([new RemittanceInput("march.835", Eob)], false);

        Assert.Equal(RunStatus.Pass, result.Status);
        // The converted result, the source names, the clock and the version text all go to Write.
        using var book = Written(s => RemittanceWorkbook.Write(s, result, ["march.835"], Now, "1.4.0"));
        Assert.Equal(X12Sheets, book.Worksheets.Select(w => w.Name));
        // The run status appears as text under Summary's Value heading.
        Assert.Equal("PASS", Value(book, "Summary", "Value"));
        Assert.Equal(150m, Value(book, "Payments", "Total Payment Amount"));
        Assert.Equal(200m, Value(book, "Service Lines", "Line Charge"));
        Assert.Equal(50m, Value(book, "Adjustments", "Amount"));
        Assert.Equal("00012345", Value(book, "Claims", "Patient ID"));
    }

    /// <summary>
    /// Lowering the BPR payment to 140 leaves it short of the claim's 150 paid, so the run goes to
    /// Review with a reconciliation reason.
    /// </summary>
    [Theory]
    [InlineData("BPR*I*150*", "BPR*I*140*", RunStatus.Review, "RECON_PAYMENT")]
    // An interchange of claims, not remittances: nothing is converted, so the run is refused.
    [InlineData("ST*835*", "ST*837*", RunStatus.Failed, "X12_NOT_835")]
    public void An_835_that_does_not_hold_together_is_not_passed(string from, string to, RunStatus status, string code)
    {
        var result = RemittanceConverter.Convert([new RemittanceInput("march.835", Eob.Replace(from, to))], false);

        Assert.Equal(status, result.Status);
        // Reasons are tallies of the form "count x code".
        Assert.Contains($"1x {code}", result.Reasons);
        using var book = Written(s => RemittanceWorkbook.Write(s, result, ["march.835"], Now, "1.4.0"));
        // The reason code also lands as a row on the Validation sheet.
        Assert.Equal(code, Value(book, "Validation", "Code"));
    }

    [Fact]
    public void An_mhcp_advice_becomes_a_workbook_with_its_unparsed_lines()
    {
        var result = MhcpConverter.Convert([new MhcpInput("march.pdf", MhcpPages)]);

        // The stray line is the only thing wrong with the advice.
        Assert.Equal(RunStatus.Review, result.Status);
        Assert.Equal(["1x PDF_UNPARSED_LINE"], result.Reasons);
        using var book = Written(s => RemittanceWorkbook.Write(s, result, ["march.pdf"], Now, "1.4.0"));
        // The MHCP workbook has every 835 sheet but "Provider Adjustments", plus "Unparsed Lines"
        // at the end.
        Assert.Equal(X12Sheets[..^1].Append("Unparsed Lines"), book.Worksheets.Select(w => w.Name));
        // The 130 paid is the two lines' 80 + 50.
        Assert.Equal(130m, Value(book, "Payments", "Payment Amount"));
        Assert.Equal(20m, Value(book, "Adjustments", "Amount"));
        Assert.Equal("A LINE NO LAYOUT KNOWS", Value(book, "Unparsed Lines", "Text"));
    }

    /// <summary>
    /// The stream is left open because the returned workbook loads from it.
    /// </summary>
    private static XLWorkbook Written(Action<Stream> write)
    {
        var stream = new MemoryStream();
        write(stream);
        stream.Position = 0;
        return new XLWorkbook(stream);
    }

    /// <summary>The first data row's value under a heading, as a number or text.</summary>
    internal static object Value(XLWorkbook book, string sheet, string heading)
    {
        var ws = book.Worksheet(sheet);
        // The heading is found in row 1; Single throws if it is missing or appears twice.
        var column = ws.Row(1).CellsUsed().Single(c => c.GetString() == heading).Address.ColumnNumber;
        var cell = ws.Cell(2, column);
        // Numbers come back as decimal, which lets callers compare with decimal literals, and
        // anything else as its text.
        return cell.DataType == XLDataType.Number ? (object)(decimal)cell.GetDouble() : cell.GetString();
    }

    /// <summary>
    /// An MHCP-layout PDF of the given pages' lines, in Courier on landscape letter, for RemittanceJob
    /// to read through PdfPages.
    /// </summary>
    internal static byte[] MhcpPdf(IReadOnlyList<IReadOnlyList<string>> pages)
    {
        // Courier is monospaced, so the padded columns stay lined up as they would on a printed
        // advice.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Courier);
        foreach (var lines in pages)
        {
            var page = builder.AddPage(PageSize.Letter, isPortrait: false);
            for (var i = 0; i < lines.Count; i++)
            {
                page.AddText(lines[i], 7, new PdfPoint(20, 580 - i * 10), font);
            }
        }
        return builder.Build();
    }
}
