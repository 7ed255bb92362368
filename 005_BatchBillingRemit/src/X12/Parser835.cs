/*
 * Walks the tokenized segments once and builds a Transaction for each ST set whose ST01 is 835.
 * Every problem goes into one FindingList, which is returned with the transactions. Mutable locals
 * for the open transaction, claim, service line and party, plus a Context value, decide where each
 * segment attaches. N1, LX, CLP, SVC, PLB, ST and SE move that cursor, and most other segments
 * only read it. FinishTransaction runs the required-segment checks when a set ends at SE, at the
 * next ST, or at end of input.
 */
using BatchBilling.Remit.Findings;

namespace BatchBilling.Remit.X12;

/// <summary>
/// Parses a raw X12 file into <see cref="Transaction"/>s of structured 835 remittance data.
/// All anomalies are recorded on the returned findings.
///
/// 835 is a flat, loosely ordered segment stream (envelope excepted), so the parser is a
/// single forward pass with a small context cursor that tracks which loop the most recent
/// loop-introducing segment opened: the payer/payee N1 loops and the CLP claim loops.
/// </summary>
public static class Parser835
{
    /// <summary>Segments the converter deliberately ignores. Listed so the inventory can
    /// separate "unknown" from "known and intentionally skipped".</summary>
    public static readonly IReadOnlySet<string> KnownIgnoredSegments = new HashSet<string>(
        ["ISA", "GS", "GE", "IEA", "TS3", "TS2", "RDM"],
        StringComparer.Ordinal);

    /// <summary>
    /// Parsing stops early only when the tokenizer returns null; every other problem becomes a
    /// finding and the walk continues.
    /// </summary>
    public static ParseResult Parse(string raw, string sourceName)
    {
        var findings = new FindingList();
        TokenizedFile? file = Tokenizer.Tokenize(raw, sourceName, findings);
        if (file is null)
        {
            // With no usable ISA header there are no segments to walk, so the caller gets an empty
            // transaction list and the tokenizer's error finding.
            return new ParseResult(Array.Empty<Transaction>(), findings);
        }

        // Envelope problems do not gate the walk below; it runs over the same segments either way.
        EnvelopeValidator.Validate(file.Segments, sourceName, findings);

        var transactions = new List<Transaction>();
        // ST and SE clear all four cursor locals together, so nothing from one transaction set can
        // leak into the next.
        Transaction? txn = null;
        RemitClaim? claim = null;
        ServiceLine? service = null;
        Party? party = null;
        Context context = Context.Header;

        // Findings raised here carry the open transaction's ST02 control number, or an empty
        // string when none is open, and default to Warning severity.
        void Warning(string code, string message, Segment segment, Severity severity = Severity.Warning)
            => findings.Add(new Finding(severity, code, message, sourceName,
                txn?.StControl ?? string.Empty, segment.Location, segment.Tag, string.Empty));

        // SE clears txn right after calling this, so the later call from the next ST or from the
        // end of input finds txn null and does not report the same set twice.
        void FinishTransaction()
        {
            if (txn is null) return;
            if (txn.Bpr is null)
                findings.Error("X12_MISSING_BPR", "transaction has no BPR payment segment",
                    sourceName, txn.StControl, string.Empty, "BPR");
            if (txn.Trn is null)
                findings.Warning("X12_MISSING_TRN", "transaction has no TRN trace segment",
                    sourceName, txn.StControl, string.Empty, "TRN");
            if (!txn.Payer.IsPresent)
                findings.Warning("X12_MISSING_PAYER", "no N1*PR payer loop found",
                    sourceName, txn.StControl, string.Empty, "N1");
            if (!txn.Payee.IsPresent)
                findings.Warning("X12_MISSING_PAYEE", "no N1*PE payee loop found",
                    sourceName, txn.StControl, string.Empty, "N1");
            if (txn.Claims.Count == 0)
                findings.Warning("X12_NO_CLAIMS", "transaction contains no CLP claims",
                    sourceName, txn.StControl, string.Empty, "CLP");
        }

        // Each segment passes through two switches: the first handles envelope and transaction
        // boundaries, and the second attaches content to the open transaction.
        foreach (Segment segment in file.Segments)
        {
            switch (segment.Tag)
            {
                case "ISA" or "GS" or "GE" or "IEA":
                    continue;

                case "ST":
                    FinishTransaction();
                    // With txn null, the check below skips every segment up to the next ST, and no
                    // finding is raised for the skipped set.
                    if (segment.Element(1) != "835")
                    {
                        // A transaction set that is not a remittance must not be parsed as an 835.
                        txn = null;
                        claim = null;
                        service = null;
                        party = null;
                        context = Context.Header;
                        break;
                    }
                    txn = new Transaction(sourceName, segment.Element(2)) { Delimiters = file.Delimiters };
                    transactions.Add(txn);
                    claim = null;
                    service = null;
                    party = null;
                    context = Context.Header;
                    break;

                case "SE":
                    FinishTransaction();
                    txn = null;
                    claim = null;
                    service = null;
                    party = null;
                    context = Context.Header;
                    break;
            }

            // Segments before the first ST, after an SE, or inside a non-835 set are dropped here
            // silently, without even an unknown-segment warning.
            if (txn is null || segment.Tag is "ST" or "SE")
            {
                continue;
            }

            switch (segment.Tag)
            {
                case "BPR":
                    if (txn!.Bpr is not null)
                        Warning("X12_DUPLICATE_SEGMENT", "second BPR in one transaction; first kept", segment);
                    else txn.Bpr = segment;
                    break;

                case "TRN":
                    if (txn!.Trn is not null)
                        Warning("X12_DUPLICATE_SEGMENT", "second TRN in one transaction; first kept", segment);
                    else txn.Trn = segment;
                    break;

                case "CUR":
                    txn!.Cur = segment;
                    break;

                case "N1":
                    string entity = segment.Element(1);
                    // A repeated N1*PR or N1*PE writes into the same Payer or Payee object, so its
                    // fields take the values of the latest such segment.
                    party = entity switch
                    {
                        "PR" => txn!.Payer,
                        "PE" => txn!.Payee,
                        _ => null
                    };
                    if (party is not null)
                    {
                        party.Name = segment.Element(2);
                        party.IdQualifier = segment.Element(3);
                        party.Id = segment.Element(4);
                    }
                    else
                    {
                        Warning("X12_UNEXPECTED_N1",
                            $"N1 with entity code '{entity}' is not payer (PR) or payee (PE); ignored", segment);
                    }
                    // Context becomes Party even for an unrecognised entity code. Party is then
                    // null, so a following N3 or N4 warns, REF, DTM, AMT or QTY falls through to
                    // the transaction buckets, and PER is dropped.
                    context = Context.Party;
                    break;

                case "N3":
                    if (context == Context.Party && party is not null)
                    {
                        // Keeps every non-empty element after the ID and replaces any earlier
                        // address. Example: N3*1 MAIN ST**SUITE 2 has Length 4; elements 1 to 3
                        // are "1 MAIN ST", "" and "SUITE 2", so two lines are kept.
                        party.Address = Enumerable.Range(1, Math.Max(0, segment.Length - 1))
                            .Select(segment.Element)
                            .Where(e => e.Length > 0)
                            .ToList();
                    }
                    else
                    {
                        Warning("X12_ADDRESS_OUTSIDE_N1", "N3 address outside a payer/payee N1 loop; ignored", segment);
                    }
                    break;

                case "N4":
                    if (context == Context.Party && party is not null)
                    {
                        party.City = segment.Element(1);
                        party.State = segment.Element(2);
                        party.Zip = segment.Element(3);
                    }
                    else
                    {
                        Warning("X12_ADDRESS_OUTSIDE_N1", "N4 address outside a payer/payee N1 loop; ignored", segment);
                    }
                    break;

                case "LX":
                    // Clearing claim and service makes CAS, NM1, MOA, MIA or SVC that arrive
                    // before the next CLP warn, instead of attaching to the previous claim.
                    claim = null;
                    service = null;
                    context = Context.ServiceGroup;
                    break;

                case "CLP":
                    // Clearing service sends the CAS, NM1 and REF/DTM/AMT/QTY/PER segments that
                    // follow to this claim until an SVC appears.
                    claim = new RemitClaim(segment);
                    service = null;
                    txn!.Claims.Add(claim);
                    context = Context.Claim;
                    break;

                case "SVC":
                    if (claim is null)
                    {
                        Warning("X12_SVC_WITHOUT_CLP", "SVC service line with no preceding CLP claim; ignored", segment);
                        break;
                    }
                    service = new ServiceLine(segment);
                    claim.Services.Add(service);
                    context = Context.Service;
                    break;

                case "PLB":
                    // The PLB is stored raw, and the reconciler reads its reason/amount pairs.
                    // Clearing claim stops a later CAS, MOA, MIA or NM1 from landing on the last
                    // claim.
                    txn!.ProviderAdjustments.Add(segment);
                    claim = null;
                    service = null;
                    context = Context.ProviderAdjustment;
                    break;

                case "CAS":
                    // Service context lasts until the next N1, LX, CLP, PLB, ST or SE. Claim-level
                    // CAS must therefore come before the claim's first SVC, because a CAS after it
                    // goes to the line.
                    if (context == Context.Service && service is not null)
                    {
                        service.Adjustments.AddRange(Elements.Adjustments(segment));
                    }
                    else if (claim is not null)
                    {
                        claim.Adjustments.AddRange(Elements.Adjustments(segment));
                    }
                    else
                    {
                        Warning("X12_CAS_WITHOUT_CLAIM", "CAS adjustment outside any claim or service line; ignored", segment);
                    }
                    break;

                case "NM1":
                    Dictionary<string, Segment>? names = context == Context.Service && service is not null
                        ? service.Names
                        : claim?.Names;
                    if (names is not null)
                    {
                        // Keyed by NM101. TryAdd keeps the first segment for each entity code and
                        // drops a later duplicate without a finding.
                        names.TryAdd(segment.Element(1), segment);
                    }
                    else Warning("X12_NM1_WITHOUT_CLAIM", "NM1 name outside any claim; ignored", segment);
                    break;

                case "MOA":
                    // MOA and MIA attach to the open claim in any context, including after its
                    // service lines, and a repeat replaces the earlier segment.
                    if (claim is not null) claim.Moa = segment;
                    else Warning("X12_SEGMENT_OUTSIDE_CLAIM", "MOA outside any claim; ignored", segment);
                    break;

                case "MIA":
                    if (claim is not null) claim.Mia = segment;
                    else Warning("X12_SEGMENT_OUTSIDE_CLAIM", "MIA outside any claim; ignored", segment);
                    break;

                case "LQ":
                    // A remark belongs to the service line; there is no LQ at claim level.
                    if (context == Context.Service && service is not null)
                    {
                        service.Remarks.Add((segment.Element(1), segment.Element(2)));
                    }
                    else Warning("X12_LQ_OUTSIDE_SVC", "LQ remark code outside a service line; ignored", segment);
                    break;

                // Goes to the innermost open service, claim or party, and otherwise to the
                // transaction, so Header, LX and PLB contexts all land at transaction level. In a
                // party loop only REF and PER are kept; DTM, AMT or QTY there are dropped without
                // a finding.
                case "PER" or "REF" or "DTM" or "AMT" or "QTY":
                    string key = segment.Element(1);
                    string value = segment.Element(2);
                    if (context == Context.Service && service is not null)
                    {
                        // A service line has no contacts, so PER stays inert there.
                        if (segment.Tag == "PER") break;
                        Store(segment.Tag, service.Refs, service.Dates, service.Amounts, service.Quantities, key, value);
                    }
                    else if (context == Context.Claim && claim is not null)
                    {
                        if (segment.Tag == "PER") claim.Contacts.Add(ReadContact(segment));
                        else Store(segment.Tag, claim.Refs, claim.Dates, claim.Amounts, claim.Quantities, key, value);
                    }
                    else if (context == Context.Party && party is not null)
                    {
                        if (segment.Tag == "PER") party.Contacts.Add(ReadContact(segment));
                        else if (segment.Tag == "REF") party.Refs.Add(key, value);
                    }
                    else if (segment.Tag != "PER")
                    {
                        // PER outside a claim or party loop has nowhere to go and is skipped.
                        Store(segment.Tag, txn!.Refs, txn.Dates, txn.Amounts, txn.Quantities, key, value);
                    }
                    break;

                default:
                    // Known ignored tags pass silently; any other tag, including an empty one, is
                    // reported with the current context.
                    if (!KnownIgnoredSegments.Contains(segment.Tag))
                    {
                        Warning("X12_UNKNOWN_SEGMENT",
                            $"{segment.Tag} segment is not handled by this converter (context: {Describe(context)}); ignored",
                            segment);
                    }
                    break;
            }
        }

        FinishTransaction();
        return new ParseResult(transactions, findings);
    }

    /// <summary>
    /// Callers never pass PER here, and any tag other than the four below does nothing. AMT and QTY
    /// values are converted with Elements.ToDecimal before they are stored.
    /// </summary>
    private static void Store(
        string tag,
        Bucket<string> refs,
        Bucket<string> dates,
        Bucket<decimal?> amounts,
        Bucket<decimal?> quantities,
        string key,
        string value)
    {
        switch (tag)
        {
            case "REF":
                refs.Add(key, value);
                break;
            case "DTM":
                dates.Add(key, value);
                break;
            case "AMT":
                amounts.Add(key, Elements.ToDecimal(value));
                break;
            case "QTY":
                quantities.Add(key, Elements.ToDecimal(value));
                break;
        }
    }

    /// <summary>Reads a PER contact: function code, name and up to three qualifier/value
    /// pairs; a qualifier repeated within the segment keeps its first value.</summary>
    private static Contact ReadContact(Segment segment)
    {
        var extra = new Dictionary<string, string>(StringComparer.Ordinal);
        // Qualifier/value pairs sit at elements 3-4, 5-6 and 7-8; an empty qualifier skips its
        // pair.
        foreach (int pair in new[] { 3, 5, 7 })
        {
            string q = segment.Element(pair);
            // A qualifier with no value element is stored with an empty string, because Element
            // returns "" past the end.
            if (q.Length > 0) extra.TryAdd(q, segment.Element(pair + 1));
        }
        return new Contact(segment.Element(1), segment.Element(2), extra);
    }

    private static string Describe(Context context) => context switch
    {
        Context.Party => "party",
        Context.Claim => "claim",
        Context.Service => "svc",
        Context.ProviderAdjustment => "plb",
        Context.ServiceGroup => "lx",
        _ => "header"
    };

    /// <summary>
    /// N1 sets Party, LX sets ServiceGroup, CLP sets Claim, SVC sets Service and PLB sets
    /// ProviderAdjustment; ST and SE reset it to Header.
    /// </summary>
    private enum Context
    {
        Header,
        Party,
        Claim,
        Service,
        ProviderAdjustment,
        ServiceGroup
    }
}
