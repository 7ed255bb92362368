/*
 * Tests the remittance parsing layers directly rather than through the converters. For 835 text,
 * Parser835.Parse yields transactions and findings, Reconciler.Reconcile adds its findings to that
 * same list, and TableBuilder.Build makes the Payments, Claims, ServiceLines and Adjustments rows.
 * For MHCP advice, MhcpParser is fed page lines, finished, validated and built by
 * MhcpTableBuilder, in that order. Rows are read by column heading through Text, Number and Date.
 */
using System.Globalization;
using BatchBilling.Remit.Findings;
using BatchBilling.Remit.Pdf;
using BatchBilling.Remit.Tables;
using BatchBilling.Remit.X12;
using Xunit;

namespace BatchBilling.Tests.Remit;

public class RemittanceParsingTests
{
    // Two claims: A1-1 with two lines (one adjusted CO-45 and CO-253), B2-1 with a claim-level PR-1 only.
    private const string Remittance =
        "ISA*00*          *00*          *ZZ*MNDHS          *ZZ*A123456        *250410*1200*^*00501*000000007*0*P*:~\n" +
        "GS*HP*MNDHS*A123456*20250410*1200*7*X*005010X221A1~ST*835*0001~" +
        "BPR*I*400.5*C*ACH*CCP*01*999999999*DA*123456*1234567890**01*888888888*DA*98765*20250410~" +
        "TRN*1*EFT123*1234567890~DTM*405*20250409~" +
        "N1*PR*MN DHS*XV*41-1674742~N3*PO BOX 64838~N4*ST PAUL*MN*55164~N1*PE*SUNRISE HOMES*XX*1234567890~REF*TJ*411234567~" +
        "LX*1~CLP*A1-1*1*400*350**MC*ICN001~NM1*QC*1*SMITH*ANN****MI*01234567~" +
        "SVC*HC:H2015*200*150**4~DTM*472*20250303~CAS*CO*45*30**253*20~REF*6R*2~" +
        "SVC*HC:H2015*200*200**4~DTM*472*20250304~" +
        "CLP*B2-1*1*60.5*50.5**MC*ICN002~NM1*QC*1*JONES*BOB****MI*07654321~CAS*PR*1*10~" +
        "SE*22*0001~GE*1*7~IEA*1*000000007~";

    /// <summary>
    /// Invariant culture keeps the decimal point as '.'. A claim-level row has an empty line
    /// number, which gives the double space in "Claim  PR-1 10".
    /// </summary>
    private static string Adjustment(Row r) => string.Create(CultureInfo.InvariantCulture,
        $"{r.Text("Level")} {r["Line #"]} {r.Text("Group Code")}-{r.Text("Reason Code (CARC)")} {r.Number("Amount")}");

    private static (ParseResult Parsed, RemittanceTables Tables) Convert835(string text)
    {
        var parsed = Parser835.Parse(text, "era.835");
        // Reconciliation runs after parsing and writes into parsed.Findings, so it must come
        // before anyone reads the findings.
        Reconciler.Reconcile(parsed.Transactions, parsed.Findings);
        return (parsed, TableBuilder.Build(parsed.Transactions));
    }

    [Fact]
    public void Remittance835ComesOutAsWritten()
    {
        var (parsed, tables) = Convert835(Remittance);

        // There are no findings because the BPR's 400.5 equals the claims' 350 + 50.5 paid.
        Assert.Empty(parsed.Findings);
        var payment = Assert.Single(tables.Payments);
        Assert.Equal(("EFT123", "41-1674742", "1234567890", "411234567"),
            (payment.Text("Check/EFT Trace #"), payment.Text("Payer ID"), payment.Text("Payee NPI"), payment.Text("Payee TIN")));
        // Only A1-1 has SVC segments, so two claims give two service lines.
        Assert.Equal([400.5m, 2, 2, 400.5m],
            new[] { "Total Payment Amount", "Claim Count", "Service Line Count", "Sum of Claim Paid" }.Select(c => payment.Number(c)));
        // The payment date is 2025-04-10, not the DTM*405 date of 2025-04-09.
        Assert.Equal(new DateOnly(2025, 4, 10), payment.Date("Payment Date"));

        Assert.Equal(["A1-1 SMITH 350", "B2-1 JONES 50.5"], tables.Claims.Select(c => string.Create(CultureInfo.InvariantCulture,
            $"{c.Text("Patient Control # (Claim ID)")} {c.Text("Patient Last Name")} {c.Number("Claim Paid Amount")}")));

        // Each service line, then the claim without lines as one row with no service.
        Assert.Equal(["Y", "Y", "N"], tables.ServiceLines.Select(r => r.Text("Has Service Line")));
        // The first line carries the REF*6R value 2 and the DTM*472 date.
        var line = tables.ServiceLines[0];
        Assert.Equal(("H2015", "2", new DateOnly(2025, 3, 3)),
            (line.Text("Procedure Code"), line.Text("Line Item Control # (REF 6R)"), line.Date("Service Date")));
        // The balance check is 200 charged − 150 paid − (30 + 20) adjusted = 0.
        Assert.Equal([150m, 4m, 0m], new[] { "Line Paid", "Units Paid", "Balance Check (Charge-Paid-Adj)" }.Select(c => line.Number(c)));

        // One CAS with two reason pairs gives two rows, and the claim-level CAS gives a row with
        // no line number.
        Assert.Equal(["Service Line 1 CO-45 30", "Service Line 1 CO-253 20", "Claim  PR-1 10"],
            tables.Adjustments.Select(Adjustment));
    }

    [Theory]
    [InlineData("SE*22*0001~", "SE*21*0001~", "X12_SE_COUNT")]
    [InlineData("GE*1*7~", "", "X12_ENVELOPE")]
    public void BrokenEnvelopeGivesAFindingAndStillParses(string written, string broken, string code)
    {
        // Each case breaks the envelope once: SE counts 21 against 22 segments, or the GE is gone.
        // Each yields one error finding, and both claims are still parsed.
        var (parsed, tables) = Convert835(Remittance.Replace(written, broken, StringComparison.Ordinal));

        var finding = Assert.Single(parsed.Findings);
        Assert.Equal((Severity.Error, code), (finding.Severity, finding.Code));
        Assert.Equal(2, tables.Claims.Count);
    }

    // MHCP report columns, as the PDF lays them out under the dash ruler.
    private static readonly int[] Widths = [2, 17, 6, 5, 9, 4, 3, 4, 8, 7, 6, 9, 6];

    /// <summary>
    /// Unlike Cells in the conversion tests, trailing padding is kept here.
    /// </summary>
    private static string Columns(params string[] cells) =>
        string.Join(' ', cells.Select((c, i) => c.PadRight(Widths[i])));

    [Fact]
    public void MhcpPageBecomesItsTables()
    {
        var parser = new MhcpParser("advice.pdf");
        parser.FeedPage(
        [
            "MINNESOTA HEALTH CARE PROGRAMS                         PAYER ID # MNDHS",
            "PAYEE: SUNRISE HOMES   NPI PAYEE ID: 1234567890   VENDOR NBR: V0001   PROD DATE: 04-09-25   " +
            "CHECK/EFT NBR: 555123   CHK/EFT DT: 04-10-25",
            "CLAIM STATUS: PAID",
            "PATIENT: SMITH, ANN   PATIENT ID #: 01234567   CONTRACT: 1   PAT CTRL #: A1-1   CLM #: 2025001",
            "CLAIM TYPE: PROFESSIONAL   PAYEE ID: 1234567890   AUTH/REF#: SA123",
            Columns("LI", "DOS", "SVC", "MOD", "CHARGE", "NBR", "GRP", "RSN", "ADJ AMT", "ADJ QTY", "PD QTY", "PAYMENT", "REMARK"),
            Columns([.. Widths.Select(w => new string('-', w))]),
            Columns("1", "03-03-25 03-03-25", "H2015", "U1", "200.00", "4", "CO", "45", "30.00", "", "4", "150.00", "N123"),
            Columns("", "", "", "", "", "", "CO", "253", "20.00"),
            "PAT RESP: .00   TOTAL CHARGE: 200.00   TOTAL ADJUST: 50.00   TOTAL PAYMENT: 150.00",
            "PAYEE TAX ID: 41 1234567",
            "PAYMENT AMOUNT: 150.00",
        ], 1);
        // Finish is called after the last page and before validation, which adds its findings to
        // the parser.
        parser.Finish();
        MhcpValidator.Validate(parser);
        var tables = MhcpTableBuilder.Build([parser]);

        Assert.Empty(parser.Findings);
        var payment = Assert.Single(tables.Payments);
        // The payee tax ID printed as "41 1234567" comes out with its space removed.
        Assert.Equal(("MNDHS", "411234567", "555123", new DateOnly(2025, 4, 10)), (payment.Text("Payer ID"),
            payment.Text("Payee TIN"), payment.Text("Check/EFT Number"), payment.Date("Check/EFT Date")));
        // The difference is the 150 payment minus the 150 claim total, which is 0.
        Assert.Equal([150m, 0m], new[] { "Payment Amount", "Difference (Payment - Claims)" }.Select(c => payment.Number(c)));

        var claim = Assert.Single(tables.Claims);
        Assert.Equal(("SMITH, ANN", "A1-1", "2025001", "SA123"), (claim.Text("Patient Name"),
            claim.Text("Patient Control # (Claim ID)"), claim.Text("Payer Claim # (ICN)"), claim.Text("Auth/Ref #")));
        // The CO total is 30 + 20 from the two adjustment rows.
        Assert.Equal([150m, 50m], new[] { "Claim Total Payment", "Claim CO Total" }.Select(c => claim.Number(c)));

        // The continuation row adds no service line of its own.
        var line = Assert.Single(tables.ServiceLines);
        Assert.Equal(("H2015", "U1", "N123", new DateOnly(2025, 3, 3)), (line.Text("Procedure Code"), line.Text("Modifier 1"),
            line.Text("Remark Codes"), line.Date("Service From")));
        Assert.Equal([200m, 4m, 150m], new[] { "Line Charge", "Units Paid (PD QTY)", "Line Payment" }.Select(c => line.Number(c)));
        Assert.Equal(["CO-45 30.00", "CO-253 20.00"], tables.Adjustments.Select(r => string.Create(CultureInfo.InvariantCulture,
            $"{r.Text("Group Code")}-{r.Text("Reason Code (CARC)")} {r.Number("Amount")}")));
    }
}
