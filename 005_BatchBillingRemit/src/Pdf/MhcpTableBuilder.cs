/*
 * Turns the results of one or more MHCP remittance parsers into the row tables returned as
 * MhcpTables. A first pass over every service line finds the longest adjustment list, so all
 * claim-line rows share one set of numbered adjustment columns. A second pass, per parser, builds
 * payment rows, one claim row from Context per claim, line rows that merge that claim context with
 * LineFields, adjustment rows keyed by a short claim reference, and unparsed-text rows. Claim rows
 * are then grouped by Totals, and line rows feed RateReports for the monthly tables and the
 * patient rates applied to the totals rows.
 */
using System.Globalization;

using BatchBilling.Remit.Tables;
using BatchBilling.Remit.X12;

namespace BatchBilling.Remit.Pdf;

public static class MhcpTableBuilder
{
    public static MhcpTables Build(IReadOnlyList<MhcpParser> parsers)
    {
        ArgumentNullException.ThrowIfNull(parsers);

        // Starts at 1, so the Adj 1 columns exist even when no line has any adjustment; lines with
        // 0, 3 and 2 adjustments give 3.
        var adjustmentColumns = 1;

        foreach (var parser in parsers)
        {
            foreach (var claim in parser.Claims)
            {
                foreach (var line in claim.Lines)
                {
                    adjustmentColumns = Math.Max(adjustmentColumns, line.Adjustments.Count);
                }
            }
        }

        var claimLines = new List<Row>();
        var claims = new List<Row>();
        var adjustments = new List<Row>();
        var payments = new List<Row>();
        var unparsed = new List<Row>();

        foreach (var parser in parsers)
        {
            // Grouping is per parser, so the same check number in two files is never mixed; claims
            // with no Payment fall under the empty-string key.
            var claimsByCheck = parser.Claims
                .GroupBy(c => c.Payment?.CheckNumber ?? string.Empty, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

            foreach (var payment in parser.Payments)
            {
                // A payment whose check number has no claims gets an empty list, so its counts and
                // sums are 0 and the difference equals the payment amount.
                var checkClaims = claimsByCheck.GetValueOrDefault(payment.CheckNumber, []);
                // Missing claim payments count as 0; a payment of 100 against claims paying 60 and
                // 40 gives a difference of 0.
                var claimSum = checkClaims.Sum(c => c.TotalPayment ?? 0m);

                payments.Add(new Row()
                    .Set("File", payment.File)
                    .Set("Payer Name", payment.PayerName)
                    .Set("Payer ID", payment.PayerId)
                    .Set("Payee Name", payment.PayeeName)
                    .Set("Payee ID (NPI/UMPI)", payment.PayeeId)
                    .Set("Payee TIN", payment.PayeeTin)
                    .Set("Vendor Number", payment.VendorNumber)
                    .Set("Production Date", payment.ProductionDate)
                    .Set("Check/EFT Number", payment.CheckNumber)
                    .Set("Check/EFT Date", payment.CheckDate)
                    .Set("Payment Amount", payment.Amount)
                    .Set("Claim Count", checkClaims.Count)
                    .Set("Service Line Count", checkClaims.Sum(c => c.Lines.Count))
                    .Set("Sum of Claim Payments", claimSum)
                    .Set("Difference (Payment - Claims)", (payment.Amount ?? 0m) - claimSum));
            }

            foreach (var claim in parser.Claims)
            {
                // The same context values back both the claim row and every line row of this
                // claim.
                var context = Context(parser.Source, claim);
                claims.Add(new Row(context));

                // A narrower subset of the context that identifies the claim and starts each
                // adjustment row.
                var claimRef = new Row()
                    .Set("File", parser.Source)
                    .Set("Check/EFT Number", context["Check/EFT Number"])
                    .Set("Claim Status", context["Claim Status"])
                    .Set("Patient Name", context["Patient Name"])
                    .Set("Patient ID (PMI)", context["Patient ID (PMI)"])
                    .Set("Patient Control # (Claim ID)", context["Patient Control # (Claim ID)"])
                    .Set("Payer Claim # (ICN)", context["Payer Claim # (ICN)"]);

                foreach (var line in claim.Lines)
                {
                    // Every line row carries the full claim context plus its own line columns,
                    // including the same number of Adj N columns.
                    var row = new Row(context).Merge(LineFields(line, adjustmentColumns));
                    claimLines.Add(row);

                    foreach (var adjustment in line.Adjustments)
                    {
                        adjustments.Add(new Row(claimRef)
                            .Set("Line #", row["Line #"])
                            .Set("Procedure Code", line.ProcedureCode)
                            .Set("Service From", line.ServiceFrom)
                            .Set("Group Code", adjustment.Group)
                            .Set("Group Desc", CodeTables.Describe(CodeTables.Groups, adjustment.Group))
                            .Set("Reason Code (CARC)", adjustment.Reason)
                            .Set("Reason Desc (common codes)", CodeTables.Describe(CodeTables.Carc, adjustment.Reason))
                            .Set("Amount", adjustment.Amount)
                            .Set("Quantity", adjustment.Quantity));
                    }
                }
            }

            unparsed.AddRange(parser.Unparsed.Select(u => new Row()
                .Set("File", u.File)
                .Set("Page", u.Page)
                .Set("Text", u.Text)));
        }

        // Rate items come from the line rows, read through these column names, with patient name
        // as the display text.
        var items = RateReports.Items(
            claimLines,
            "Patient ID (PMI)",
            "Service From",
            "Line Payment",
            "Units Paid (PD QTY)",
            "Check/EFT Number",
            r => r.Text("Patient Name"));

        var (monthlySummary, monthlyDetail) = RateReports.MonthlyTables(items);
        var totals = Totals(claims);

        // Runs after Totals, because it needs the finished totals rows.
        RateReports.AddPatientRates(totals, items, "Patient ID (PMI)", "Check/EFT Number");

        return new MhcpTables(claimLines, claims, totals, monthlySummary, monthlyDetail,
            adjustments, payments, unparsed);
    }

    /// <summary>
    /// Builds one flat claim row; when the claim has no payment, the payer, payee and check fields
    /// are empty strings and the two dates are null.
    /// </summary>
    private static Row Context(string source, MhcpClaim claim)
    {
        var payment = claim.Payment;
        var adjustments = claim.Lines.SelectMany(l => l.Adjustments).ToList();

        // Sums the amounts of every adjustment on every line of the claim that has this group
        // code.
        decimal GroupTotal(string group) => adjustments.Where(a => a.Group == group).Sum(a => a.Amount);

        // Missing line amounts count as 0, so the check columns below show how far the claim
        // totals differ from their lines; TotalPayment 150 with line payments 100 and 40 gives 10.
        var linePaymentTotal = claim.Lines.Sum(l => l.Payment ?? 0m);
        var lineChargeTotal = claim.Lines.Sum(l => l.Charge ?? 0m);

        return new Row()
            .Set("File", source)
            .Set("Payer Name", payment?.PayerName ?? string.Empty)
            .Set("Payer ID", payment?.PayerId ?? string.Empty)
            .Set("Payee Name", payment?.PayeeName ?? string.Empty)
            .Set("Payee ID (NPI/UMPI)", payment?.PayeeId ?? string.Empty)
            .Set("Payee TIN", payment?.PayeeTin ?? string.Empty)
            .Set("Vendor Number", payment?.VendorNumber ?? string.Empty)
            .Set("Check/EFT Number", payment?.CheckNumber ?? string.Empty)
            .Set("Check/EFT Date", payment?.CheckDate)
            .Set("Production Date", payment?.ProductionDate)
            .Set("Claim Status", claim.Status)
            .Set("Patient Name", claim.Patient)
            .Set("Patient ID (PMI)", claim.PatientId)
            .Set("Contract", claim.Contract)
            .Set("Patient Control # (Claim ID)", claim.PatientControlNumber)
            .Set("Payer Claim # (ICN)", claim.ClaimNumber)
            .Set("Original Ref # (Reversed ICN)", claim.OriginalReference)
            .Set("Claim Type", claim.ClaimType)
            .Set("Auth/Ref #", claim.Authorization)
            .Set("Rendering Provider", claim.RenderingProvider)
            .Set("Rendering Provider ID", claim.RenderingProviderId)
            .Set("Provider Control #", claim.ProviderControlNumber)
            .Set("Claim Patient Responsibility", claim.PatientResponsibility)
            .Set("Claim Total Charge", claim.TotalCharge)
            .Set("Claim Total Adjust", claim.TotalAdjust)
            .Set("Claim Total Payment", claim.TotalPayment)
            .Set("Claim CO Total", GroupTotal("CO"))
            .Set("Claim PR Total", GroupTotal("PR"))
            .Set("Claim OA Total", GroupTotal("OA"))
            .Set("Claim PI Total", GroupTotal("PI"))
            .Set("Claim CR Total", GroupTotal("CR"))
            .Set("Service Line Count", claim.Lines.Count)
            .Set("Lines vs Claim Payment Check", (claim.TotalPayment ?? 0m) - linePaymentTotal)
            .Set("Lines vs Claim Charge Check", (claim.TotalCharge ?? 0m) - lineChargeTotal)
            .Set("PDF Page", claim.Page);
    }

    /// <summary>
    /// Builds the line-level columns; maxAdjustments fixes how many Adj N column sets are written,
    /// so rows from different lines keep identical columns.
    /// </summary>
    private static Row LineFields(MhcpLine line, int maxAdjustments)
    {
        // Pads or cuts the modifier list to exactly four; a single modifier gives it followed by
        // three empty strings, and any beyond the fourth are dropped.
        var modifiers = line.Modifiers.Concat(new[] { "", "", "", "" }).Take(4).ToList();
        var adjustments = line.Adjustments;

        // Sums adjustment amounts matching the predicate; no matches gives 0.
        decimal Total(Func<MhcpAdjustment, bool> matches) => adjustments.Where(matches).Sum(a => a.Amount);

        // The line number is stored as an int when it parses, otherwise as the text as read.
        var row = new Row()
            .Set("Line #", int.TryParse(line.Number, out var number) ? (object)number : line.Number)
            .Set("Service From", line.ServiceFrom)
            .Set("Service To", line.ServiceTo)
            .Set("Procedure Code", line.ProcedureCode)
            .Set("Modifier 1", modifiers[0])
            .Set("Modifier 2", modifiers[1])
            .Set("Modifier 3", modifiers[2])
            .Set("Modifier 4", modifiers[3])
            .Set("Line Charge", line.Charge)
            .Set("Units Billed (NBR)", MhcpParser.Money(line.UnitsBilled))
            .Set("Units Paid (PD QTY)", MhcpParser.Money(line.UnitsPaid))
            .Set("Line Payment", line.Payment)
            .Set("Remark Codes", string.Join(' ', line.Remarks))
            .Set("CO Total", Total(a => a.Group == "CO"))
            .Set("PR Total", Total(a => a.Group == "PR"))
            .Set("OA Total", Total(a => a.Group == "OA"))
            .Set("PI Total", Total(a => a.Group == "PI"))
            .Set("CR Total", Total(a => a.Group == "CR"))
            .Set("Deductible (PR-1)", Total(a => a.Group == "PR" && a.Reason == "1"))
            .Set("Coinsurance (PR-2)", Total(a => a.Group == "PR" && a.Reason == "2"))
            .Set("Copay (PR-3)", Total(a => a.Group == "PR" && a.Reason == "3"))
            .Set("Adjustments Total", adjustments.Sum(a => a.Amount))
            .Set("Balance Check (Charge-Paid-Adj)", (line.Charge ?? 0m) - (line.Payment ?? 0m) -
                                                    adjustments.Sum(a => a.Amount))
            .Set("All Adjustments", string.Join("; ", adjustments.Select(a =>
                $"{a.Group}-{a.Reason}:{a.Amount.ToString(CultureInfo.InvariantCulture)}")));

        // Slots beyond this line's own adjustments get empty strings and a null amount, keeping
        // the column set the same on every row.
        for (var i = 1; i <= maxAdjustments; i++)
        {
            var adjustment = i - 1 < adjustments.Count ? adjustments[i - 1] : null;

            row.Set($"Adj {i} Group", adjustment?.Group ?? string.Empty)
               .Set($"Adj {i} Reason (CARC)", adjustment?.Reason ?? string.Empty)
               .Set($"Adj {i} Amount", adjustment?.Amount)
               .Set($"Adj {i} Qty", adjustment?.Quantity ?? string.Empty);
        }

        return row;
    }

    /// <summary>
    /// Groups claim rows by file, check number and patient ID, one accumulator per distinct key.
    /// </summary>
    private static IReadOnlyList<Row> Totals(IReadOnlyList<Row> claimRows)
    {
        var groups = new Dictionary<(string File, string Check, string Patient), Accumulator>();
        // Records first-seen key order; OrderBy is stable, so groups that tie on every sort key
        // keep that order.
        var order = new List<(string File, string Check, string Patient)>();

        foreach (var claim in claimRows)
        {
            var key = (claim.Text("File"), claim.Text("Check/EFT Number"), claim.Text("Patient ID (PMI)"));

            if (!groups.TryGetValue(key, out var accumulator))
            {
                accumulator = new Accumulator(claim);
                groups[key] = accumulator;
                order.Add(key);
            }

            accumulator.Add(claim);
        }

        return order.Select(k => groups[k].ToRow())
            .OrderBy(r => r.Text("File"), StringComparer.Ordinal)
            .ThenBy(r => r.Text("Check/EFT Number"), StringComparer.Ordinal)
            .ThenBy(r => r.Text("Patient Name"), StringComparer.Ordinal)
            .ThenBy(r => r.Text("Patient ID (PMI)"), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Accumulates one group of claim rows; identifying fields come from the first claim added,
    /// while counts and amounts cover every claim added.
    /// </summary>
    private sealed class Accumulator
    {
        private readonly Row _first;
        /// <summary>
        /// Counts how often each patient-name spelling occurs, with _nameOrder holding first-seen
        /// order.
        /// </summary>
        private readonly Dictionary<string, int> _names = new(StringComparer.Ordinal);
        private readonly List<string> _nameOrder = [];
        /// <summary>
        /// Counts claims per status text.
        /// </summary>
        private readonly Dictionary<string, int> _statuses = new(StringComparer.Ordinal);

        public Accumulator(Row first)
        {
            _first = first;
        }

        private int Claims { get; set; }
        private int Lines { get; set; }
        private decimal Charge { get; set; }
        private decimal Adjust { get; set; }
        private decimal Responsibility { get; set; }
        private decimal Payment { get; set; }

        public void Add(Row claim)
        {
            var name = claim.Text("Patient Name");

            // TryAdd fails when the name is already present, so the count is raised; a new name is
            // recorded in first-seen order instead.
            if (!_names.TryAdd(name, 1))
            {
                _names[name]++;
            }
            else
            {
                _nameOrder.Add(name);
            }

            var status = claim.Text("Claim Status");

            if (!_statuses.TryAdd(status, 1))
            {
                _statuses[status]++;
            }

            Claims++;
            // Unboxes the int stored by Context; an absent value counts as 0.
            Lines += (int)(claim["Service Line Count"] ?? 0);
            // Missing claim amounts add 0.
            Charge += claim.Number("Claim Total Charge") ?? 0;
            Adjust += claim.Number("Claim Total Adjust") ?? 0;
            Responsibility += claim.Number("Claim Patient Responsibility") ?? 0;
            Payment += claim.Number("Claim Total Payment") ?? 0;
        }

        public Row ToRow() => new Row()
            .Set("File", _first["File"])
            .Set("Check/EFT Number", _first["Check/EFT Number"])
            .Set("Check/EFT Date", _first["Check/EFT Date"])
            .Set("Payee Name", _first["Payee Name"])
            .Set("Patient ID (PMI)", _first["Patient ID (PMI)"])
            .Set("Patient Name", DisplayName())
            .Set("Claim Count", Claims)
            .Set("Claims by Status", string.Join(", ",
                _statuses.OrderBy(s => s.Key, StringComparer.Ordinal).Select(s => $"{s.Key}={s.Value}")))
            .Set("Service Line Count", Lines)
            .Set("Total Charge", Charge)
            .Set("Total Adjust", Adjust)
            .Set("Patient Responsibility", Responsibility)
            .Set("Total Payment", Payment);

        /// <summary>
        /// Picks the most frequent patient name. Only a strictly higher count replaces the current
        /// choice, so ties go to the earliest name seen: X, Y, Y gives Y, while X, Y gives X.
        /// </summary>
        private string DisplayName()
        {
            // Reached only when Add was never called.
            if (_nameOrder.Count == 0)
            {
                return string.Empty;
            }

            var name = _nameOrder[0];

            foreach (var other in _nameOrder)
            {
                if (_names[other] > _names[name])
                {
                    name = other;
                }
            }

            return name;
        }
    }
}
