using BatchBilling.Remit.Findings;
using BatchBilling.Remit.Tables;
using BatchBilling.Remit.X12;

namespace BatchBilling.Remit.Convert;

/// <summary>What one 835 run gave: how it settled and why, every finding, and the workbook's tables.</summary>
public sealed record RemittanceResult(
    RunStatus Status, IReadOnlyList<string> Reasons, FindingList Findings, RemittanceTables Tables);

/// <summary>
/// The 835 pipeline: each file parsed on its own, all transactions reconciled and tabled together.
/// </summary>
public static class RemittanceConverter
{
    public static RemittanceResult Convert(IReadOnlyList<RemittanceInput> inputs, bool skipEmptyClaims)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var findings = new FindingList();
        var transactions = new List<Transaction>();
        foreach (var input in inputs)
        {
            // A broken file gives no transactions and its own error findings; the others go on.
            var parsed = Parser835.Parse(input.Text, input.Name);
            findings.Extend(parsed.Findings);
            transactions.AddRange(parsed.Transactions);
        }

        Reconciler.Reconcile(transactions, findings);
        var tables = TableBuilder.Build(transactions, skipEmptyClaims);
        var (status, reasons) = RunStatuses.Decide(findings);

        // Not one 835 transaction in any file: nothing was converted, so the run is refused
        // rather than left for review.
        if (transactions.Count == 0)
        {
            return new RemittanceResult(RunStatus.Failed, ["no 835 transaction could be read", .. reasons], findings, tables);
        }

        return new RemittanceResult(status, reasons, findings, tables);
    }
}
