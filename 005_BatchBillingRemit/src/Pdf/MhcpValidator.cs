/*
 * Checks one parser's results and records errors and warnings in the parser's Findings instead of
 * throwing; only a null parser throws. It flags missing payment headers or claims, claims without
 * totals, claims whose lines do not add up, lines that do not balance, and checks whose payment
 * amount differs from the sum of their claims' payments. A claim without totals is reported and
 * skipped, so it adds nothing to its check's sum.
 */
using System.Globalization;

namespace BatchBilling.Remit.Pdf;

public static class MhcpValidator
{
    public static void Validate(MhcpParser parser)
    {
        ArgumentNullException.ThrowIfNull(parser);

        var findings = parser.Findings;
        var source = parser.Source;

        if (parser.Payments.Count == 0)
        {
            findings.Error(
                "PDF_NO_PAYEE_HEADER",
                "no PAYEE / CHECK-EFT header line found; is this an MHCP remittance advice?",
                source);
        }

        if (parser.Claims.Count == 0)
        {
            findings.Error("PDF_NO_CLAIMS", "no claims found", source);
        }

        // Sums claim TOTAL PAYMENT per check number; claims with no payment are summed under the
        // empty-string key.
        var claimSums = new Dictionary<string, decimal>(StringComparer.Ordinal);

        for (var i = 0; i < parser.Claims.Count; i++)
        {
            var claim = parser.Claims[i];
            var check = claim.Payment?.CheckNumber ?? string.Empty;
            var label = $"claim {i + 1} (page {claim.Page})";

            if (claim.TotalPayment is null || claim.TotalCharge is null)
            {
                findings.Error("PDF_CLAIM_WITHOUT_TOTALS", "claim has no PAT RESP / TOTAL line", source, check, label);

                continue;
            }

            claimSums[check] = claimSums.GetValueOrDefault(check) + claim.TotalPayment.Value;

            if (claim.Lines.Count == 0)
            {
                findings.Warning("PDF_CLAIM_WITHOUT_LINES", "claim has no service lines", source, check, label);
            }

            var linePaymentTotal = claim.Lines.Sum(l => l.Payment ?? 0m);
            var lineChargeTotal = claim.Lines.Sum(l => l.Charge ?? 0m);

            // The comparison uses exact decimals with no tolerance; claims with no lines are
            // skipped here because they already got a warning.
            if (claim.Lines.Count > 0 &&
                (linePaymentTotal != claim.TotalPayment || lineChargeTotal != claim.TotalCharge))
            {
                findings.Error("RECON_CLAIM", "service lines do not add up to the claim's TOTAL CHARGE / TOTAL PAYMENT",
                    source, check, label,
                    detail:
                    $"lines charge {N(lineChargeTotal)} vs {N(claim.TotalCharge.Value)}; " +
                    $"lines payment {N(linePaymentTotal)} vs {N(claim.TotalPayment.Value)}");
            }

            for (var li = 0; li < claim.Lines.Count; li++)
            {
                var line = claim.Lines[li];
                var reference = $"{label} line {li + 1}";

                // Such a line is reported once and left out of the balance check.
                if (line.Charge is null || line.Payment is null)
                {
                    findings.Error("PDF_BAD_AMOUNT", "service line charge or payment missing / not numeric",
                        source, check, reference);

                    continue;
                }

                var adjustments = line.Adjustments.Sum(a => a.Amount);
                // Charge 100, payment 70 and adjustments 30 give 0; anything else is reported with
                // the difference.
                var balance = line.Charge.Value - line.Payment.Value - adjustments;

                if (balance != 0m)
                {
                    findings.Error("RECON_LINE", "service line does not balance: charge - payment - adjustments != 0",
                        source, check, reference,
                        detail: $"charge {N(line.Charge.Value)}, payment {N(line.Payment.Value)}, " +
                                 $"adjustments {N(adjustments)}, difference {N(balance)}");
                }
            }
        }

        foreach (var payment in parser.Payments)
        {
            // A check with no claim sums gives 0, so any nonzero payment amount on it is reported
            // as a mismatch.
            var claimTotal = claimSums.GetValueOrDefault(payment.CheckNumber);

            if (payment.Amount is null)
            {
                findings.Error("PDF_NO_PAYMENT_AMOUNT", "PAYMENT AMOUNT line not found for this check/EFT",
                    source, payment.CheckNumber);
            }
            else if (payment.Amount.Value != claimTotal)
            {
                findings.Error("RECON_PAYMENT", "PAYMENT AMOUNT != sum of claim TOTAL PAYMENT values",
                    source, payment.CheckNumber,
                    detail:
                    $"payment amount {N(payment.Amount.Value)}, claims {N(claimTotal)}, " +
                    $"difference {N(payment.Amount.Value - claimTotal)}");
            }
        }
    }

    /// <summary>
    /// Uses the invariant culture so amounts in messages use a point as the decimal separator on
    /// every machine.
    /// </summary>
    private static string N(decimal amount) => amount.ToString(CultureInfo.InvariantCulture);
}
