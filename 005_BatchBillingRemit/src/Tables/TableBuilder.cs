/*
 * Builds the remittance tables from parsed 835 transactions in two passes. The first pass finds
 * the widest adjustment count over all service lines. The second walks each transaction, claim and
 * service line, filling five row lists: patient/service, claim, adjustment, payment and provider
 * ledger. Each row starts as a copy of a per-transaction payment context, and claim and service
 * fields are merged onto it, so every service row also carries its payment and claim columns.
 * After the walk, patient rows feed the rate reports and monthly tables, and claim rows feed the
 * patient totals, which then receive patient rates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BatchBilling.Remit.X12;

namespace BatchBilling.Remit.Tables;

/// <summary>Turns parsed remittances (835) into the remittance tables.</summary>
public static class TableBuilder
{
    /// <summary>
    /// With skipEmptyClaims set, claims that have no service lines add no patient row. They still
    /// add their claim row and their claim-level adjustment rows.
    /// </summary>
    public static RemittanceTables Build(
        IReadOnlyList<Transaction> transactions, bool skipEmptyClaims = false)
    {
        // Adjustment column count across all services, so the service block has
        // a fixed width regardless of which claims appear earlier in the file.
        var maxAdjustments = 1;
        // Starting from 1 keeps at least one set of Adj 1 columns even when no service has any
        // adjustment. For example, services with 2, 0 and 3 adjustments give a maximum of 3.
        foreach (var txn in transactions)
        {
            foreach (var claim in txn.Claims)
            {
                foreach (var service in claim.Services)
                {
                    maxAdjustments = Math.Max(maxAdjustments,
                        service.Adjustments.Count);
                }
            }
        }

        // Each list collects rows across every transaction, in the order the transactions, claims
        // and services are listed.
        var patientRows = new List<Row>();
        var claimRows = new List<Row>();
        var adjustmentRows = new List<Row>();
        var paymentRows = new List<Row>();
        var ledgerRows = new List<Row>();

        foreach (var txn in transactions)
        {
            // Built once per transaction and copied into each row through new Row(paymentCtx), so
            // later Set and Merge calls start from that copy.
            var paymentCtx = PaymentContext(txn);

            // Sum of Claim Paid adds CLP04 over the claims and counts a null conversion as 0, so
            // one unreadable amount does not blank the whole sum.
            paymentRows.Add(new Row(paymentCtx)
                .Set("Claim Count", txn.Claims.Count)
                .Set("Service Line Count",
                    txn.Claims.Sum(c => c.Services.Count))
                .Set("Sum of Claim Paid", txn.Claims.Sum(c =>
                    Elements.ToDecimal(c.Clp.Element(4)) ?? 0m))
                .Set("Sum of PLB Adjustments",
                    Reconciler.ProviderAdjustmentTotal(txn)));

            foreach (var claim in txn.Claims)
            {
                var claimCtx = ClaimContext(claim);
                // A claim row is the payment context merged with the claim context, one per claim
                // whether or not it has services.
                claimRows.Add(new Row(paymentCtx).Merge(claimCtx));

                // A narrow identifying subset copied onto every adjustment row, so adjustment rows
                // can be matched back to their payment and claim without carrying every claim
                // column.
                var claimKey = new Row()
                    .Set("File", paymentCtx["File"])
                    .Set("Check/EFT Trace #", paymentCtx["Check/EFT Trace #"])
                    .Set("Payer Name", paymentCtx["Payer Name"])
                    .Set("Patient Control # (Claim ID)",
                        claimCtx["Patient Control # (Claim ID)"])
                    .Set("Payer Claim Control # (ICN)",
                        claimCtx["Payer Claim Control # (ICN)"])
                    .Set("Patient Last Name", claimCtx["Patient Last Name"])
                    .Set("Patient First Name", claimCtx["Patient First Name"]);

                // Claim-level adjustments get Level "Claim", no line number, an empty procedure
                // code and no service date.
                foreach (var adjustment in claim.Adjustments)
                {
                    adjustmentRows.Add(AdjustmentRow(claimKey, adjustment,
                        "Claim", null, string.Empty, null));
                }

                if (claim.Services.Count == 0)
                {
                    if (!skipEmptyClaims)
                    {
                        patientRows.Add(new Row(paymentCtx)
                            .Merge(claimCtx)
                            .Merge(ServiceFields(txn, null, 0, maxAdjustments)));
                    }
                    continue;
                }

                for (var i = 0; i < claim.Services.Count; i++)
                {
                    var service = claim.Services[i];
                    // One-based position within the claim. The same number goes on the patient row
                    // and on that line's adjustment rows, so the two can be joined.
                    var lineNumber = i + 1;
                    var serviceFields = ServiceFields(txn, service, lineNumber,
                        maxAdjustments);

                    patientRows.Add(new Row(paymentCtx)
                        .Merge(claimCtx)
                        .Merge(serviceFields));

                    foreach (var adjustment in service.Adjustments)
                    {
                        // Procedure code and service date are read back from the built service
                        // block, so adjustment rows show exactly the values on the matching
                        // patient row.
                        adjustmentRows.Add(AdjustmentRow(claimKey, adjustment,
                            "Service Line", lineNumber,
                            serviceFields.Text("Procedure Code"),
                            serviceFields.Date("Service Date")));
                    }
                }
            }

            // PLB adjustments are provider-level — ledger only.
            foreach (var plb in txn.ProviderAdjustments)
            {
                // PLB element 1 is the provider id, element 2 the fiscal period date, and from 3
                // on the elements come in pairs: a reason/reference composite at i and its amount
                // at i + 1. With Length 7, i takes 3 and 5 and reads amounts from 4 and 6. A
                // trailing composite with no amount after it is not read.
                for (var i = 3; i + 1 < plb.Length; i += 2)
                {
                    // Missing composite parts fall back to empty strings below, so a reason code
                    // given without a reference ID still produces a ledger row.
                    var pair = plb.Composite(i, txn.Delimiters);
                    ledgerRows.Add(new Row()
                        .Set("File", paymentCtx["File"])
                        .Set("Check/EFT Trace #", paymentCtx["Check/EFT Trace #"])
                        .Set("Payer Name", paymentCtx["Payer Name"])
                        .Set("Payment Date", paymentCtx["Payment Date"])
                        .Set("Provider ID", plb.Element(1))
                        .Set("Fiscal Period Date", Elements.ToDate(plb.Element(2)))
                        .Set("Adjustment Reason Code", pair.Count > 0 ? pair[0] : string.Empty)
                        .Set("Adjustment Reference ID", pair.Count > 1 ? pair[1] : string.Empty)
                        .Set("Amount", Elements.ToDecimal(plb.Element(i + 1))));
                }
            }
        }

        // Rate items are drawn from the service-level patient rows, keyed by Patient ID and
        // check/EFT trace. The label joins last and first name, skipping empty parts.
        var rateItems = RateReports.Items(patientRows, "Patient ID",
            "Service Date", "Line Paid", "Units Paid",
            "Check/EFT Trace #",
            r => Join(r.Text("Patient Last Name"), r.Text("Patient First Name")));
        var (monthly, byMonthRate) = RateReports.MonthlyTables(rateItems);
        // Patient totals are built from claim rows, not service rows. The rates are added
        // afterwards because AddPatientRates writes into this result.
        var patientTotals = PatientTotals.Build(claimRows);
        RateReports.AddPatientRates(patientTotals, rateItems, "Patient ID",
            "Check/EFT Trace #");

        return new RemittanceTables(patientRows, claimRows, patientTotals,
            monthly, byMonthRate, adjustmentRows, paymentRows, ledgerRows);
    }

    /// <summary>
    /// Reads payer and payee details from the transaction header. BPR and TRN may be null, and the
    /// fields taken from them then fall back to empty or null values.
    /// </summary>
    private static Row PaymentContext(Transaction txn)
    {
        var bpr = txn.Bpr;
        var payer = txn.Payer;
        var payee = txn.Payee;
        // BPR04 is kept in a variable because it fills both the raw method column and its
        // description.
        var method = bpr?.Element(4) ?? string.Empty;
        // Payer ID from REF*2U, falling back to the payer's own id.
        var payerId = payer.Refs.Get("2U") ?? string.Empty;
        // For example, a payer with no REF*2U takes its own id as Payer ID.
        if (payerId.Length == 0) payerId = payer.Id;
        // The payee id is used as the NPI only when its qualifier is XX. Otherwise the NPI comes
        // from a REF with qualifier XX, or is empty.
        var payeeNpi = payee.IdQualifier == "XX"
            ? payee.Id
            : payee.Refs.Get("XX") ?? string.Empty;
        // TIN: REF*TJ, else the payee id when it is qualified FI.
        var payeeTin = payee.Refs.Get("TJ") ?? string.Empty;
        if (payeeTin.Length == 0 && payee.IdQualifier == "FI") payeeTin = payee.Id;
        return new Row()
            .Set("File", txn.Source)
            .Set("Transaction Control #", txn.StControl)
            .Set("Payer Name", payer.Name)
            .Set("Payer ID", payerId)
            .Set("Payer Address", string.Join(' ', payer.Address))
            .Set("Payer City", payer.City)
            .Set("Payer State", payer.State)
            .Set("Payer ZIP", payer.Zip)
            .Set("Payee Name", payee.Name)
            .Set("Payee NPI", payeeNpi)
            .Set("Payee TIN", payeeTin)
            .Set("Check/EFT Trace #", txn.Trn?.Element(2) ?? string.Empty)
            .Set("Payment Date", Elements.ToDate(bpr?.Element(16)))
            .Set("Payment Method", method)
            .Set("Payment Method Desc",
                CodeTables.Describe(CodeTables.PaymentMethods, method))
            .Set("Total Payment Amount", Elements.ToDecimal(bpr?.Element(2)))
            .Set("Production Date",
                Elements.ToDate(txn.Dates.Get("405")));
    }

    /// <summary>
    /// Remark codes come out in a fixed order: MOA03 to MOA07, then MIA05, then MIA20 to MIA23.
    /// Empty elements are dropped, so a claim with only MOA03 set yields a single code.
    /// </summary>
    private static IReadOnlyList<string> RemarkCodes(RemitClaim claim)
    {
        var remarks = new List<string>();

        // MOA03-07: claim payment remark codes.
        var moa = claim.Moa;
        if (moa != null)
            for (var i = 3; i <= 7; i++) remarks.Add(moa.Element(i));

        // MIA05 and MIA20-23: claim payment remark codes.
        var mia = claim.Mia;
        if (mia != null)
        {
            remarks.Add(mia.Element(5));
            for (var i = 20; i <= 23; i++) remarks.Add(mia.Element(i));
        }

        return remarks.Where(c => c.Length > 0).ToList();
    }

    /// <summary>
    /// Builds the claim-level columns from CLP, the name segments by entity code, dates, REFs, AMTs
    /// and the claim's own adjustments.
    /// </summary>
    private static Row ClaimContext(RemitClaim claim)
    {
        // Sums claim-level adjustment amounts for one group code. A group with no adjustments
        // gives 0, not null.
        decimal GroupTotal(string group) =>
            claim.Adjustments.Where(l => l.Group == group).Sum(m => m.Amount);

        var clp = claim.Clp;
        // Entity codes select the name segments: QC patient, IL insured, 74 corrected patient, 82
        // rendering provider. Named returns null when the claim has none.
        var patient = Elements.Name(Named(claim, "QC"));
        var insured = Elements.Name(Named(claim, "IL"));
        var corrected = Elements.Name(Named(claim, "74"));
        var rendering = Elements.Name(Named(claim, "82"));

        // Status and filing indicator are held in variables because each fills both a raw code
        // column and its description.
        var status = clp.Element(2);
        var filingIndicator = clp.Element(6);
        return new Row()
            .Set("Patient Control # (Claim ID)", clp.Element(1))
            .Set("Payer Claim Control # (ICN)", clp.Element(7))
            .Set("Claim Status Code", status)
            .Set("Claim Status Desc",
                CodeTables.Describe(CodeTables.ClaimStatus, status))
            .Set("Claim Total Charge", Elements.ToDecimal(clp.Element(3)))
            .Set("Claim Paid Amount", Elements.ToDecimal(clp.Element(4)))
            .Set("Claim Patient Responsibility",
                Elements.ToDecimal(clp.Element(5)))
            .Set("Claim Filing Indicator", filingIndicator)
            .Set("Claim Filing Indicator Desc",
                CodeTables.Describe(CodeTables.FilingIndicators, filingIndicator))
            .Set("Facility Type Code", clp.Element(8))
            .Set("Claim Frequency Code", clp.Element(9))
            .Set("DRG Code", clp.Element(11))
            .Set("Patient Last Name", patient.Last)
            .Set("Patient First Name", patient.First)
            .Set("Patient Middle Name", patient.Middle)
            .Set("Patient ID", patient.Id)
            .Set("Patient ID Qualifier", patient.IdQualifier)
            .Set("Insured Last Name", insured.Last)
            .Set("Insured First Name", insured.First)
            .Set("Insured ID", insured.Id)
            .Set("Corrected Patient Name", corrected.Full)
            .Set("Corrected Patient ID", corrected.Id)
            .Set("Claim Rendering Provider", rendering.Full)
            .Set("Claim Rendering Provider NPI",
                rendering.IdQualifier == "XX" ? rendering.Id : string.Empty)
            .Set("Claim Statement From",
                Elements.ToDate(claim.Dates.Get("232")))
            .Set("Claim Statement To",
                Elements.ToDate(claim.Dates.Get("233")))
            .Set("Claim Received Date",
                Elements.ToDate(claim.Dates.Get("050")))
            .Set("Coverage Expiration Date",
                Elements.ToDate(claim.Dates.Get("036")))
            .Set("Group/Policy # (REF 1L)",
                claim.Refs.Get("1L") ?? string.Empty)
            .Set("Medical Record # (REF EA)",
                claim.Refs.Get("EA") ?? string.Empty)
            .Set("Original Ref # (REF F8)",
                claim.Refs.Get("F8") ?? string.Empty)
            .Set("Claim Allowed Amount (AMT AU)",
                claim.Amounts.Get("AU"))
            .Set("Claim Interest (AMT I)",
                claim.Amounts.Get("I"))
            .Set("Claim Remark Codes (MOA/MIA)",
                string.Join(", ", RemarkCodes(claim)))
            .Set("Claim-Level Adjustments",
                Describe(claim.Adjustments))
            .Set("Claim-Level CO Total", GroupTotal("CO"))
            .Set("Claim-Level PR Total", GroupTotal("PR"))
            .Set("Claim-Level OA Total", GroupTotal("OA"))
            .Set("Claim-Level PI Total", GroupTotal("PI"))
            .Set("Claim-Level CR Total", GroupTotal("CR"))
            .Set("Service Line Count", claim.Services.Count);
    }

    /// <summary>The service-level field block, identical shape on every row
    /// (service lines and zero-service claims), with the adjustment columns
    /// padded to the file-wide maximum.</summary>
    private static Row ServiceFields(Transaction txn, ServiceLine? service,
        int lineNumber, int maxAdjustments)
    {
        // Returns an empty string for any index past the end, so short composites leave the later
        // modifier or description columns blank.
        string At(IReadOnlyList<string> parts, int index) =>
            index >= parts.Count ? string.Empty : parts[index];

        // SVC01 parts are qualifier, code, modifiers 1 to 4 and description at index 6. SVC06
        // holds the original procedure, whose parts 2 to 5 are joined, non-empty ones only, into
        // Original Modifiers.
        var procedure = service?.Svc.Composite(1, txn.Delimiters)
            ?? Array.Empty<string>();
        var original = service?.Svc.Composite(6, txn.Delimiters)
            ?? Array.Empty<string>();
        var rendering = Elements.Name(service == null ? null : Named(service, "82"));
        // With no service this list is empty, so every group total below comes out 0 and the Adj
        // columns stay blank.
        var adjustments = service?.Adjustments ?? [];

        decimal Total(Func<Adjustment, bool> matches) =>
            adjustments.Where(matches).Sum(b => b.Amount);

        // Charge and paid are null for a claim without services, and that null then makes the
        // balance check null too.
        decimal? charge = service == null
            ? null : Elements.ToDecimal(service.Svc.Element(2));
        decimal? paid = service == null
            ? null : Elements.ToDecimal(service.Svc.Element(3));
        // Includes every group code, not only the five that get their own total columns.
        var totalAdjustment = adjustments.Sum(a => a.Amount);

        // Balance check example: charge 100, paid 60 and adjustments of 30 and 10 give 0. Any
        // nonzero result means the line's figures do not add up.
        var row = new Row()
            .Set("Line #", service == null ? null : lineNumber)
            .Set("Has Service Line", service == null ? "N" : "Y")
            .Set("Procedure Qualifier", At(procedure, 0))
            .Set("Procedure Code", At(procedure, 1))
            .Set("Modifier 1", At(procedure, 2))
            .Set("Modifier 2", At(procedure, 3))
            .Set("Modifier 3", At(procedure, 4))
            .Set("Modifier 4", At(procedure, 5))
            .Set("Procedure Description", At(procedure, 6))
            .Set("Revenue Code", service?.Svc.Element(4) ?? string.Empty)
            .Set("Original Procedure Code", At(original, 1))
            .Set("Original Modifiers",
                string.Join(' ', original.Skip(2).Take(4).Where(m => m.Length > 0)))
            .Set("Service Date",
                Elements.ToDate(service?.Dates.Get("472")))
            .Set("Service Start Date",
                Elements.ToDate(service?.Dates.Get("150")))
            .Set("Service End Date",
                Elements.ToDate(service?.Dates.Get("151")))
            .Set("Units Paid",
                service == null ? null : Elements.ToDecimal(service.Svc.Element(5)))
            .Set("Units Billed",
                service == null ? null : Elements.ToDecimal(service.Svc.Element(7)))
            .Set("Line Charge", charge)
            .Set("Line Paid", paid)
            .Set("Line Allowed (AMT B6)", service?.Amounts.Get("B6"))
            .Set("Line Item Control # (REF 6R)",
                service?.Refs.Get("6R") ?? string.Empty)
            .Set("Line Rendering Provider", rendering.Full)
            .Set("Line Rendering Provider NPI",
                rendering.IdQualifier == "XX" ? rendering.Id : string.Empty)
            .Set("Remark Codes (LQ)",
                service == null ? string.Empty
                    : string.Join(", ", service.Remarks.Select(r => r.Item2)))
            .Set("CO Total", Total(a => a.Group == "CO"))
            .Set("PR Total", Total(a => a.Group == "PR"))
            .Set("OA Total", Total(a => a.Group == "OA"))
            .Set("PI Total", Total(a => a.Group == "PI"))
            .Set("CR Total", Total(a => a.Group == "CR"))
            .Set("Deductible (PR-1)",
                Total(a => a.Group == "PR" && a.Reason == "1"))
            .Set("Coinsurance (PR-2)",
                Total(a => a.Group == "PR" && a.Reason == "2"))
            .Set("Copay (PR-3)",
                Total(a => a.Group == "PR" && a.Reason == "3"))
            .Set("Adjustments Total", totalAdjustment)
            .Set("Balance Check (Charge-Paid-Adj)",
                charge.HasValue && paid.HasValue
                    ? charge.Value - paid.Value - totalAdjustment
                    : null)
            .Set("All Adjustments", Describe(adjustments));

        // Pads the numbered Adj columns to the file-wide maximum so every patient row has the same
        // columns. With a maximum of 3 and one adjustment, Adj 1 is filled, Adj 2 and 3 get empty
        // group and reason and null amount and quantity.
        for (var i = 1; i <= maxAdjustments; i++)
        {
            var adjustment = i - 1 < adjustments.Count ? adjustments[i - 1] : null;
            row.Set($"Adj {i} Group", adjustment?.Group ?? string.Empty)
                .Set($"Adj {i} Reason (CARC)", adjustment?.Reason ?? string.Empty)
                .Set($"Adj {i} Amount", adjustment?.Amount)
                .Set($"Adj {i} Qty", adjustment?.Quantity);
        }
        return row;
    }

    /// <summary>
    /// Copies the claim key and adds one adjustment's group, reason, amount and quantity, with
    /// descriptions from the code tables. Claim-level rows pass a null line number, an empty
    /// procedure code and no date.
    /// </summary>
    private static Row AdjustmentRow(Row claimKey, Adjustment adjustment,
        string level, int? lineNumber, string procedureCode,
        DateOnly? serviceDate) =>
        new Row(claimKey)
            .Set("Level", level)
            .Set("Line #", lineNumber)
            .Set("Procedure Code", procedureCode)
            .Set("Service Date", serviceDate)
            .Set("Group Code", adjustment.Group)
            .Set("Group Desc", CodeTables.Describe(CodeTables.Groups, adjustment.Group))
            .Set("Reason Code (CARC)", adjustment.Reason)
            .Set("Reason Desc (common codes)",
                CodeTables.Describe(CodeTables.Carc, adjustment.Reason))
            .Set("Amount", adjustment.Amount)
            .Set("Quantity", adjustment.Quantity);

    /// <summary>
    /// Formats each adjustment as group-reason:amount with the invariant culture, joined by "; ".
    /// For example, CO 45 of 12.50 and PR 2 of 5 give "CO-45:12.50; PR-2:5".
    /// </summary>
    private static string Describe(IReadOnlyList<Adjustment> adjustments) =>
        string.Join("; ", adjustments.Select(a =>
            $"{a.Group}-{a.Reason}:{a.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// Returns the claim's name segment for the entity code, or null when there is none.
    /// </summary>
    private static Segment? Named(RemitClaim claim, string entityCode) =>
        claim.Names.TryGetValue(entityCode, out var segment) ? segment : null;

    /// <summary>
    /// Same lookup over a service line's own name segments.
    /// </summary>
    private static Segment? Named(ServiceLine service, string entityCode) =>
        service.Names.TryGetValue(entityCode, out var segment) ? segment : null;

    /// <summary>
    /// Joins with single spaces after dropping empty parts, so a last name with an empty first name
    /// gives just the last name with no trailing space.
    /// </summary>
    internal static string Join(params string[] parts) =>
        string.Join(' ', parts.Where(p => p.Length > 0));
}
