/*
 * Checks each parsed transaction on its own and appends Error findings to the caller's list.
 * Claims are walked in order. Each line's balance is tested, line adjustments roll up into the
 * claim balance, and the CLP04 of each claim with numeric amounts is added to claimPaidSum. PLB
 * segments are then checked for shape and numeric amounts. Finally BPR02 is compared with
 * claimPaidSum minus ProviderAdjustmentTotal.
 */
using System.Globalization;
using BatchBilling.Remit.Findings;

namespace BatchBilling.Remit.X12;

/// <summary>
/// Standard remittance balance checks, all raised as Error findings when broken:
/// <list type="bullet">
///   <item>service line: charge − paid − adjustments == 0</item>
///   <item>claim: CLP03 − CLP04 == claim-level + line-level adjustments</item>
///   <item>transaction: BPR02 == Σ CLP04 − Σ PLB adjustments</item>
/// </list>
/// </summary>
public static class Reconciler
{
    public static void Reconcile(IReadOnlyList<Transaction> transactions, FindingList findings)
    {
        foreach (Transaction txn in transactions)
        {
            string source = txn.Source;
            string txnId = txn.StControl;
            // bpr02 is null when BPR is absent, which the parser reports, or when BPR02 is not
            // numeric, which is reported here. In either case the payment check at the end is
            // skipped.
            decimal? bpr02 = txn.Bpr is { } bpr ? Elements.ToDecimal(bpr.Element(2)) : null;
            if (txn.Bpr is not null && bpr02 is null)
            {
                findings.Error("X12_BAD_AMOUNT", "BPR02 payment amount is not numeric",
                    source, txnId, string.Empty, "BPR");
            }

            decimal claimPaidSum = 0m;

            for (int i = 0; i < txn.Claims.Count; i++)
            {
                RemitClaim claim = txn.Claims[i];
                int number = i + 1;
                decimal? clp03 = Elements.ToDecimal(claim.Clp.Element(3));
                decimal? clp04 = Elements.ToDecimal(claim.Clp.Element(4));
                if (clp03 is null || clp04 is null)
                {
                    findings.Error("X12_BAD_AMOUNT", "CLP charge (CLP03) or paid (CLP04) amount missing or not numeric",
                        source, txnId, $"claim {number}", "CLP");
                    // A claim with unreadable CLP amounts is skipped whole: its lines go unchecked
                    // and its payment stays out of claimPaidSum, so the BPR02 comparison can fail
                    // as well.
                    continue;
                }

                claimPaidSum += clp04.Value;

                decimal lineAdjustments = 0m;
                for (int lineIndex = 0; lineIndex < claim.Services.Count; lineIndex++)
                {
                    ServiceLine line = claim.Services[lineIndex];
                    string location = $"claim {number} line {lineIndex + 1}";
                    // Line adjustments are totalled before the SVC amounts are parsed, so a line
                    // with a bad SVC02 or SVC03 still feeds its CAS amounts into the claim
                    // balance.
                    decimal lineAdj = line.Adjustments.Sum(adjustment => adjustment.Amount);
                    lineAdjustments += lineAdj;

                    decimal? lineCharge = Elements.ToDecimal(line.Svc.Element(2));
                    decimal? linePaid = Elements.ToDecimal(line.Svc.Element(3));
                    if (lineCharge is null || linePaid is null)
                    {
                        findings.Error("X12_BAD_AMOUNT", "SVC charge (SVC02) or paid (SVC03) amount missing or not numeric",
                            source, txnId, location, "SVC");
                        continue;
                    }

                    // Example: charge 100.00, paid 80.00 and adjustments of 15.00 and 5.00 give a
                    // difference of 0 and pass.
                    decimal difference = lineCharge.Value - linePaid.Value - lineAdj;
                    if (difference != 0m)
                    {
                        findings.Error("RECON_LINE", "service line does not balance: charge - paid - adjustments != 0",
                            source, txnId, location, "SVC",
                            $"charge {N(lineCharge.Value)}, paid {N(linePaid.Value)}, " +
                            $"adjustments {N(lineAdj)}, difference {N(difference)}");
                    }
                }

                // Example: CLP03 250, CLP04 200, claim-level CAS 10 and line-level CAS totalling
                // 40 give 250 - 200 - 50 = 0.
                decimal claimAdjustments = claim.Adjustments.Sum(adjustment => adjustment.Amount) + lineAdjustments;
                decimal claimDifference = clp03.Value - clp04.Value - claimAdjustments;
                if (claimDifference != 0m)
                {
                    findings.Error("RECON_CLAIM", "claim does not balance: CLP03 - CLP04 != claim-level + line-level adjustments",
                        source, txnId, $"claim {number}", "CLP",
                        $"charge {N(clp03.Value)}, paid {N(clp04.Value)}, " +
                        $"adjustments {N(claimAdjustments)}, difference {N(claimDifference)}");
                }
            }

            foreach (Segment plb in txn.ProviderAdjustments)
            {
                // After the provider ID and date, PLB carries reason-code/amount pairs.
                int supplemental = Math.Max(0, plb.Length - 3);
                // Elements 0 to 2 are the ID, the provider and the date, so the rest must pair up.
                // PLB*P*D*A*-25 has Length 5 and 2 supplemental elements and passes; a Length of 4
                // leaves 1 and is flagged.
                if (supplemental % 2 != 0)
                {
                    findings.Error("X12_PLB_STRUCTURE", "PLB has a reason code without an amount (odd element count)",
                        source, txnId, $"PLB {txn.ProviderAdjustments.IndexOf(plb) + 1}", "PLB");
                }
                for (int pair = 4; pair < plb.Length; pair += 2)
                {
                    decimal? amount = Elements.ToDecimal(plb.Element(pair));
                    if (amount is null)
                    {
                        // pair / 2 - 1 numbers the adjustments from 1: element 4 is adjustment 1
                        // and element 6 is adjustment 2.
                        findings.Error("X12_BAD_AMOUNT", "PLB adjustment amount missing or not numeric",
                            source, txnId, $"PLB {txn.ProviderAdjustments.IndexOf(plb) + 1} adjustment {pair / 2 - 1}", "PLB");
                    }
                }
            }

            if (bpr02 is not null)
            {
                decimal plbTotal = ProviderAdjustmentTotal(txn);
                // Example: claim payments of 500 and a PLB total of 25 give an expected BPR02 of
                // 475; a negative PLB amount raises the expected payment.
                decimal expected = claimPaidSum - plbTotal;
                if (bpr02.Value != expected)
                {
                    findings.Error("RECON_PAYMENT", "BPR02 payment amount != sum of claim payments minus PLB adjustments",
                        source, txnId, string.Empty, "BPR",
                        $"BPR02 {N(bpr02.Value)}, claim payments {N(claimPaidSum)}, " +
                        $"PLB {N(plbTotal)}, difference {N(bpr02.Value - expected)}");
                }
            }
        }
    }

    /// <summary>Net provider-level adjustment total: PLB segments carry reason/amount pairs
    /// at elements 4,6,8…; amounts may be negative (recoupment).</summary>
    public static decimal ProviderAdjustmentTotal(Transaction txn)
    {
        decimal total = 0m;
        foreach (Segment plb in txn.ProviderAdjustments)
        {
            for (int e = 4; e < plb.Length; e += 2)
            {
                // A non-numeric amount counts as zero here; Reconcile reports such amounts
                // separately.
                total += Elements.ToDecimal(plb.Element(e)) ?? 0m;
            }
        }
        return total;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in finding text, whatever the
    /// machine's locale.
    /// </summary>
    private static string N(decimal amount) => amount.ToString(CultureInfo.InvariantCulture);
}
