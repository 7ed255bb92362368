/*
 * Tests RemittanceJob.Run over a queue of dropped files. Each file is classed by kind and then
 * either converted into a workbook or reported with a problem, and the worst result sets the run's
 * status. Queue writes the files into a fresh temp folder and wraps each path in a RemittanceItem,
 * in the given order. The fixtures Eob, MhcpPdf and MhcpPages come in through the static using of
 * RemittanceConversionTests. Workbooks land in RemittanceJob.FolderName under the drop folder, and
 * the tests read cells back by sheet and column.
 */
using BatchBilling.App.Session;
using BatchBilling.Remit.Findings;
using ClosedXML.Excel;
using Xunit;
using static BatchBilling.Tests.Remit.RemittanceConversionTests;

namespace BatchBilling.Tests.App;

public class RemittanceJobTests
{
    /// <summary>
    /// A fixed clock value is passed to Run so every run is repeatable.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2024, 3, 20, 9, 30, 0, TimeSpan.Zero);

    /// <summary>The files written to a temp folder, queued as RemitWindow queues them.</summary>
    private static (string Dir, List<RemittanceItem> Items) Queue(params (string Name, byte[] Bytes)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("bb-remit-").FullName;
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(dir, name), bytes);
        // The items keep the order of the files, and the assertions index into them by that order.
        return (dir, files.Select(f => new RemittanceItem(Path.Combine(dir, f.Name))).ToList());
    }

    private static byte[] Text(string text) => System.Text.Encoding.UTF8.GetBytes(text);

    [Fact]
    public void A_drop_of_an_835_an_mhcp_pdf_and_a_stranger_gives_one_workbook_for_each_kind()
    {
        var (dir, items) = Queue(("march.835", Text(Eob)), ("march.pdf", MhcpPdf(MhcpPages)), ("notes.txt", Text("Call the payer.")));

        var outcome = RemittanceJob.Run(items, dir, "1.4.0", Now);

        // The advice's stray line flags its group, and the worst group is the run's.
        Assert.Equal(RunStatus.Review, outcome.Status);
        Assert.Equal(["1x PDF_UNPARSED_LINE"], outcome.Reasons);
        // The unrecognised file gets an empty kind and ends Failed. The PDF's stray line makes it
        // Flagged rather than Parsed.
        Assert.Equal([RemittanceJob.X12Kind, RemittanceJob.PdfKind, ""], items.Select(i => i.Kind));
        Assert.Equal([RemittanceState.Parsed, RemittanceState.Flagged, RemittanceState.Failed], items.Select(i => i.State));
        // The stranger is reported, not converted.
        Assert.Equal("This does not look like a remittance advice.", items[2].Problem);
        Assert.Null(items[2].Workbook);

        var folder = Path.Combine(dir, RemittanceJob.FolderName);
        // With two kinds in one drop, each workbook name gets a kind suffix: march (835) and march
        // (MHCP). The outcome points at the first one written.
        Assert.Equal(Path.Combine(folder, "march (835).xlsx"), outcome.Workbook);
        Assert.Equal(outcome.Workbook, items[0].Workbook);
        Assert.Equal(Path.Combine(folder, "march (MHCP).xlsx"), items[1].Workbook);

        using (var book = new XLWorkbook(items[0].Workbook))
        {
            Assert.Equal("PASS", Value(book, "Summary", "Value"));
            Assert.Equal(150m, Value(book, "Payments", "Total Payment Amount"));
            Assert.Equal(200m, Value(book, "Service Lines", "Line Charge"));
        }
        // The PDF's pages came back through PdfPages as the lines they were written from.
        using (var book = new XLWorkbook(items[1].Workbook))
        {
            Assert.Equal("REVIEW REQUIRED", Value(book, "Summary", "Value"));
            Assert.Equal(130m, Value(book, "Payments", "Payment Amount"));
            Assert.Equal(20m, Value(book, "Adjustments", "Amount"));
            Assert.Equal("A LINE NO LAYOUT KNOWS", Value(book, "Unparsed Lines", "Text"));
        }
    }

    [Fact]
    public void An_835_that_does_not_reconcile_is_flagged_and_a_drop_that_will_not_read_writes_nothing()
    {
        // Changing the BPR payment amount from 150 to 140 makes the stated payment disagree with
        // the claim detail. This yields exactly one RECON_PAYMENT finding.
        var (dir, items) = Queue(("march.835", Text(Eob.Replace("BPR*I*150*", "BPR*I*140*"))));

        var outcome = RemittanceJob.Run(items, dir, "1.4.0", Now);

        Assert.Equal(RunStatus.Review, outcome.Status);
        Assert.Equal(RemittanceState.Flagged, items[0].State);
        Assert.Equal("RECON_PAYMENT", Assert.Single(outcome.Findings).Code);
        // With only one file, the workbook takes the plain name march.xlsx with no kind suffix.
        Assert.Equal(Path.Combine(dir, RemittanceJob.FolderName, "march.xlsx"), outcome.Workbook);
        using (var book = new XLWorkbook(outcome.Workbook))
        {
            Assert.Equal("RECON_PAYMENT", Value(book, "Validation", "Code"));
        }

        // A damaged PDF and a stranger: both reported, no folder, no workbook.
        (dir, items) = Queue(("broken.pdf", Text("%PDF-1.7 and then nothing")), ("notes.txt", Text("Call the payer.")));

        // When nothing in the drop can be read, the run is Failed and no workbook is written. The
        // output folder is not even created.
        outcome = RemittanceJob.Run(items, dir, "1.4.0", Now);

        Assert.Equal(RunStatus.Failed, outcome.Status);
        Assert.Null(outcome.Workbook);
        Assert.All(items, i => Assert.Equal(RemittanceState.Failed, i.State));
        Assert.Equal("This file could not be read as a PDF. It may be damaged.", items[0].Problem);
        Assert.False(Directory.Exists(Path.Combine(dir, RemittanceJob.FolderName)));
    }
}
