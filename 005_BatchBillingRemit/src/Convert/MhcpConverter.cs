using BatchBilling.Remit.Findings;
using BatchBilling.Remit.Pdf;

namespace BatchBilling.Remit.Convert;

/// <summary>What one MHCP run gave: how it settled and why, every finding, and the workbook's tables.</summary>
public sealed record MhcpResult(
    RunStatus Status, IReadOnlyList<string> Reasons, FindingList Findings, MhcpTables Tables);

/// <summary>
/// The MHCP remittance PDF pipeline: each file's pages fed to its own parser and validated, then
/// all files tabled together.
/// </summary>
public static class MhcpConverter
{
    public static MhcpResult Convert(IReadOnlyList<MhcpInput> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var findings = new FindingList();
        var parsers = new List<MhcpParser>();
        foreach (var input in inputs)
        {
            var parser = new MhcpParser(input.Name);
            // Pages are numbered from 1, as a reader counts them on the PDF.
            for (var page = 0; page < input.Pages.Count; page++)
            {
                parser.FeedPage(input.Pages[page], page + 1);
            }
            parser.Finish();
            MhcpValidator.Validate(parser);
            findings.Extend(parser.Findings);
            parsers.Add(parser);
        }

        var tables = MhcpTableBuilder.Build(parsers);
        var (status, reasons) = RunStatuses.Decide(findings);

        // Not one payment header or claim in any file: nothing was converted, so the run is
        // refused rather than left for review.
        if (parsers.All(p => p.Payments.Count == 0 && p.Claims.Count == 0))
        {
            return new MhcpResult(RunStatus.Failed, ["no MHCP remittance could be read", .. reasons], findings, tables);
        }

        return new MhcpResult(status, reasons, findings, tables);
    }
}
