/*
 * Turns the text lines of a remittance report, fed page by page, into payments, claims, service
 * lines and adjustments. FeedPage passes each line to FeedLine, which tries the header patterns in
 * a fixed order and updates shared state as it goes: payer id, current payment, claim status,
 * claim, line and column cuts. A dash ruler line sets column offsets, and Slice uses them to cut
 * later rows into named cells. A row with a line number and a date starts a service line, and
 * later rows add adjustments and remarks to it. Payments are kept once per check number in
 * first-seen order, and lines that match nothing once a payment exists are stored and warned
 * about.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BatchBilling.Remit.Findings;

namespace BatchBilling.Remit.Pdf;

public sealed partial class MhcpParser
{
    /// <summary>
    /// Slice pairs each name with the cut at the same index, so this order must match the
    /// left-to-right dash runs of the ruler.
    /// </summary>
    private static readonly string[] Columns =
    [
        "LI", "DOS", "SVC", "MOD", "CHARGE", "NBR", "GRP", "RSN", "ADJ_AMT", "ADJ_QTY", "PD_QTY", "PAYMENT", "REMARK",
    ];

    /// <summary>
    /// Column start offsets from the latest ruler line; while null, table rows are never sliced.
    /// </summary>
    private IReadOnlyList<int>? _cuts;

    private MhcpPayment? _payment;

    private MhcpClaim? _claim;

    /// <summary>
    /// Service line that continuation rows attach to; cleared by a new claim, a totals line or
    /// Finish.
    /// </summary>
    private MhcpLine? _line;

    /// <summary>
    /// Set by a ruler and cleared by totals or a new claim; while set, the claim type and rendering
    /// provider patterns are not tried.
    /// </summary>
    private bool _inTable;

    private int _page;

    private readonly List<UnparsedLine> _unparsed = [];

    /// <summary>
    /// Keyed by check number, or "(none)" when the header has none, so a payee header repeated on
    /// later pages reuses the same payment.
    /// </summary>
    private readonly Dictionary<string, MhcpPayment> _payments = new(StringComparer.Ordinal);

    private readonly List<string> _paymentOrder = [];

    private string _payerId = string.Empty;

    private string _status = string.Empty;

    public FindingList Findings { get; } = new();

    public List<MhcpClaim> Claims { get; } = [];

    public MhcpParser(string source)
    {
        Source = source;
    }

    public string Source { get; }

    public IReadOnlyList<UnparsedLine> Unparsed => _unparsed;

    /// <summary>
    /// Builds a new list on each read, in the order payments were first seen.
    /// </summary>
    public IReadOnlyList<MhcpPayment> Payments => [.. _paymentOrder.Select(k => _payments[k])];

    /// <summary>
    /// State carries across calls, so pages must be fed in report order; the page number is stamped
    /// on the claims and unparsed lines that follow.
    /// </summary>
    public void FeedPage(IReadOnlyList<string> lines, int pageNumber)
    {
        ArgumentNullException.ThrowIfNull(lines);
        _page = pageNumber;
        foreach (var raw in lines)
        {
            FeedLine(raw);
        }
    }

    /// <summary>
    /// Only drops the current service line, so no later row can attach to it; claims and payments
    /// are kept.
    /// </summary>
    public void Finish()
    {
        _line = null;
    }

    private void FeedLine(string raw)
    {
        // Leading spaces are kept because slicing depends on character positions.
        var line = raw.TrimEnd();
        if (line.Trim().Length == 0)
        {
            return;
        }

        // Each match returns at once, so a line is read by the first pattern that fits and no
        // later one.
        var payerMatch = PayerId().Match(line);
        if (payerMatch.Success)
        {
            _payerId = payerMatch.Groups["payer_id"].Value;
            return;
        }

        var payeeMatch = PayeeHeader().Match(line);
        if (payeeMatch.Success)
        {
            _payment = PaymentFor(payeeMatch);
            return;
        }

        var statusMatch = ClaimStatus().Match(line);
        if (statusMatch.Success)
        {
            _status = statusMatch.Groups["status"].Value;
            return;
        }

        var patientMatch = Patient().Match(line);
        if (patientMatch.Success)
        {
            StartClaim(patientMatch);
            return;
        }

        if (_claim is not null && !_inTable)
        {
            var typeMatch = ClaimType().Match(line);
            if (typeMatch.Success)
            {
                _claim.ClaimType = typeMatch.Groups["ctype"].Value.Trim();
                _claim.PayeeId = typeMatch.Groups["payee_id"].Value;
                _claim.Authorization = typeMatch.Groups["auth"].Value;
                return;
            }

            var provMatch = Rendering().Match(line);
            if (provMatch.Success)
            {
                _claim.RenderingProvider = provMatch.Groups["rend"].Value.Trim();
                _claim.RenderingProviderId = provMatch.Groups["rend_id"].Value;
                _claim.ProviderControlNumber = provMatch.Groups["prov_ctrl"].Value;
                return;
            }
        }

        // Column header rows carry no data and are dropped before the ruler test.
        if (ColumnHeader().IsMatch(line))
        {
            return;
        }

        if (Ruler().IsMatch(line))
        {
            _cuts = Boundaries(line);
            _inTable = true;
            return;
        }

        if (_claim is not null)
        {
            var totals = Totals().Match(line);
            if (totals.Success)
            {
                // Totals close the claim's table, and clearing the line stops later rows from
                // attaching to it.
                _line = null;
                _claim.PatientResponsibility = Money(totals.Groups["pr"].Value);
                _claim.TotalCharge = Money(totals.Groups["tc"].Value);
                _claim.TotalAdjust = Money(totals.Groups["ta"].Value);
                _claim.TotalPayment = Money(totals.Groups["tp"].Value);
                _claim.OriginalReference = totals.Groups["orig"].Value;
                _inTable = false;
                return;
            }
        }

        if (_payment is not null)
        {
            var tin = TaxId().Match(line);
            if (tin.Success)
            {
                // Spaces inside the number are removed, so "41 1234567" is stored as "411234567".
                _payment.PayeeTin = tin.Groups["tin"].Value.Replace(" ", string.Empty, StringComparison.Ordinal);
                return;
            }
        }

        if (_payment is not null)
        {
            var amount = PaymentAmount().Match(line);
            if (amount.Success)
            {
                _payment.Amount = Money(amount.Groups["amt"].Value);
                return;
            }
        }

        if (Skippable(line))
        {
            return;
        }

        // Rows are sliced only once both a claim and ruler offsets exist.
        if (_claim is not null && _cuts is not null)
        {
            var cells = Slice(line, _cuts);
            var dates = cells["DOS"].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A new service line needs an all-digit LI cell and a first DOS token in dd-dd-dd
            // form, e.g. LI "1" with DOS "01-15-24 01-31-24".
            if (cells["LI"].Length > 0 && cells["LI"].All(char.IsDigit) && dates.Length > 0 && ReportDate().IsMatch(dates[0]))
            {
                NewLine(cells, dates);
                return;
            }

            // A continuation row has empty LI and DOS cells but at least one adjustment, payment,
            // paid-units or remark cell.
            if (_line is not null && cells["LI"].Length == 0 && cells["DOS"].Length == 0
                && (cells["GRP"].Length > 0 || cells["RSN"].Length > 0 || cells["ADJ_AMT"].Length > 0
                    || cells["PAYMENT"].Length > 0 || cells["PD_QTY"].Length > 0 || cells["REMARK"].Length > 0))
            {
                Absorb(cells);
                return;
            }
        }

        // Lines seen before any payee header are dropped without a finding.
        if (_payment is null)
        {
            return;
        }

        // Each line that matches nothing is both stored and reported as a warning, with its page
        // as the location.
        _unparsed.Add(new UnparsedLine(Source, _page, line.Trim()));
        Findings.Warning(
            "PDF_UNPARSED_LINE",
            "report line not recognised (see Unparsed Lines sheet)",
            file: Source,
            location: $"page {_page}");
    }

    /// <summary>
    /// Fields come from the first header seen for a check; later headers with the same check only
    /// fill in a payer id that was empty when the payment was created.
    /// </summary>
    private MhcpPayment PaymentFor(Match header)
    {
        var check = header.Groups["check"].Value;
        var key = check.Length > 0 ? check : "(none)";
        if (!_payments.TryGetValue(key, out var payment))
        {
            payment = new MhcpPayment
            {
                File = Source,
                PayerId = _payerId,
                PayeeName = header.Groups["payee"].Value.Trim(),
                PayeeId = header.Groups["payee_id"].Value,
                VendorNumber = header.Groups["vendor"].Value,
                ProductionDate = ReportDateValue(header.Groups["prod"].Value),
                CheckNumber = check,
                CheckDate = ReportDateValue(header.Groups["chkdt"].Value),
            };
            _payments[key] = payment;
            _paymentOrder.Add(key);
        }

        if (payment.PayerId.Length == 0 && _payerId.Length > 0)
        {
            payment.PayerId = _payerId;
        }

        return payment;
    }

    /// <summary>
    /// The status is whatever CLAIM STATUS line came last, carried forward to each claim until
    /// another appears; the line and table flag are reset so nothing from the previous claim
    /// carries over.
    /// </summary>
    private void StartClaim(Match header)
    {
        _line = null;
        _claim = new MhcpClaim
        {
            Payment = _payment!,
            Status = _status,
            Page = _page,
            Patient = header.Groups["name"].Value.Trim(),
            PatientId = header.Groups["pid"].Value,
            Contract = header.Groups["contract"].Value,
            PatientControlNumber = header.Groups["pcn"].Value,
            ClaimNumber = header.Groups["clm"].Value,
        };
        Claims.Add(_claim);
        _inTable = false;
    }

    /// <summary>
    /// ServiceTo falls back to the from date when DOS has a single token; Absorb then reads the
    /// adjustment and remark cells of the same row.
    /// </summary>
    private void NewLine(IReadOnlyDictionary<string, string> cells, string[] dates)
    {
        _line = new MhcpLine
        {
            Number = cells["LI"],
            ServiceFrom = ReportDateValue(dates[0]),
            ServiceTo = ReportDateValue(dates.Length > 1 ? dates[1] : dates[0]),
            ProcedureCode = cells["SVC"],
            Modifiers = cells["MOD"].Split(' ', StringSplitOptions.RemoveEmptyEntries),
            Charge = Money(cells["CHARGE"]),
            UnitsBilled = cells["NBR"],
            UnitsPaid = cells["PD_QTY"],
            Payment = Money(cells["PAYMENT"]),
        };
        _claim!.Lines.Add(_line);
        Absorb(cells);
    }

    /// <summary>
    /// Each row with a group, reason or amount adds one adjustment, whose amount is 0 when the cell
    /// is blank or not a number. Paid units and payment are set only while still empty, so the
    /// first non-blank value wins, while remarks from every row pile up.
    /// </summary>
    private void Absorb(IReadOnlyDictionary<string, string> cells)
    {
        if (_line is null)
        {
            return;
        }

        if (cells["GRP"].Length > 0 || cells["RSN"].Length > 0 || cells["ADJ_AMT"].Length > 0)
        {
            _line.Adjustments.Add(new MhcpAdjustment(
                cells["GRP"],
                cells["RSN"],
                Money(cells["ADJ_AMT"]) ?? 0m,
                cells["ADJ_QTY"]));
        }

        if (cells["PD_QTY"].Length > 0 && _line.UnitsPaid.Length == 0)
        {
            _line.UnitsPaid = cells["PD_QTY"];
        }

        if (cells["PAYMENT"].Length > 0 && _line.Payment is null)
        {
            _line.Payment = Money(cells["PAYMENT"]);
        }

        if (cells["REMARK"].Length > 0)
        {
            _line.Remarks.AddRange(cells["REMARK"].Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
    }

    /// <summary>
    /// The first cut is always 0, and each later cut is the midpoint of the gap between two dash
    /// runs; runs at 2–4 and 6–12 give cuts [0, 5].
    /// </summary>
    internal static IReadOnlyList<int> Boundaries(string ruler)
    {
        var runs = DashRun().Matches(ruler).Select(m => (Start: m.Index, End: m.Index + m.Length)).ToList();
        var cuts = new List<int> { 0 };
        for (var i = 0; i + 1 < runs.Count; i++)
        {
            cuts.Add((runs[i].End + runs[i + 1].Start) / 2);
        }

        return cuts;
    }

    /// <summary>
    /// The column at the last cut runs to the end of the line, and columns past the cut count get
    /// empty cells; offsets are clamped so short lines give empty trailing cells.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Slice(string line, IReadOnlyList<int> cuts)
    {
        var cells = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < Columns.Length; i++)
        {
            var start = i < cuts.Count ? cuts[i] : line.Length;
            var stop = i + 1 < cuts.Count ? cuts[i + 1] : line.Length;
            start = Math.Min(start, line.Length);
            stop = Math.Clamp(stop, start, line.Length);
            cells[Columns[i]] = line[start..stop].Trim();
        }

        return cells;
    }

    /// <summary>
    /// Commas are removed and only a leading sign and decimal point are allowed, so "1,234.50"
    /// gives 1234.50 while "$5" or "5-" gives null.
    /// </summary>
    internal static decimal? Money(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var cleaned = text.Replace(",", string.Empty, StringComparison.Ordinal).Trim();
        if (cleaned == ".00")
        {
            return 0.00m;
        }

        return decimal.TryParse(
            cleaned,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;
    }

    /// <summary>
    /// The three parts are read as month, day and year in the 2000s: "03-15-24" gives 2024-03-15,
    /// while "13-01-24" passes the pattern but fails to parse and gives null.
    /// </summary>
    internal static DateOnly? ReportDateValue(string? text)
    {
        if (string.IsNullOrEmpty(text) || !ReportDate().IsMatch(text))
        {
            return null;
        }

        var bits = text.Split('-');
        return DateOnly.TryParse(
            $"20{bits[2]}-{bits[0]}-{bits[1]}",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Underscore rules, dash-only rules, letterhead text and lines starting with two asterisks
    /// carry no data.
    /// </summary>
    private static bool Skippable(string line) =>
        Underline().IsMatch(line) || DashLine().IsMatch(line) || Letterhead().IsMatch(line) || Asterisks().IsMatch(line);

    [GeneratedRegex(@"PAYEE:\s*(?<payee>.*?)\s+NPI PAYEE ID:\s*(?<payee_id>\S*)\s+VENDOR NBR:\s*(?<vendor>\S*)\s+PROD DATE:\s*(?<prod>\S*)\s+CHECK/EFT NBR:\s*(?<check>\S*)\s+CHK/EFT DT:\s*(?<chkdt>\S*)")]
    private static partial Regex PayeeHeader();

    [GeneratedRegex(@"PAYER ID #\s*(?<payer_id>\S+)")]
    private static partial Regex PayerId();

    [GeneratedRegex(@"^\s*CLAIM STATUS:\s*(?<status>.+?)\s*$")]
    private static partial Regex ClaimStatus();

    [GeneratedRegex(@"PATIENT:\s*(?<name>.*?)\s+PATIENT ID #:\s*(?<pid>\S*)\s+CONTRACT:\s*(?<contract>\S*)\s+PAT CTRL #:\s*(?<pcn>\S*)\s+CLM #:\s*(?<clm>\S+)")]
    private static partial Regex Patient();

    [GeneratedRegex(@"CLAIM TYPE:\s*(?<ctype>.*?)\s+PAYEE ID:\s*(?<payee_id>\S*)\s+AUTH/REF#\s*:\s*(?<auth>\S*)")]
    private static partial Regex ClaimType();

    [GeneratedRegex(@"REND PROV:\s*(?<rend>.*?)\s+REND PROV ID:\s*(?<rend_id>\S*)\s+PROV CTRL NBR:\s*(?<prov_ctrl>\S*)")]
    private static partial Regex Rendering();

    [GeneratedRegex(@"PAT RESP:\s*(?<pr>\S+)\s+TOTAL CHARGE:\s*(?<tc>\S+)\s+TOTAL ADJUST:\s*(?<ta>\S+)\s+TOTAL PAYMENT:\s*(?<tp>\S+)(?:\s+ORIG REF NBR:\s*(?<orig>\S+))?")]
    private static partial Regex Totals();

    [GeneratedRegex(@"PAYEE TAX ID:\s*(?<tin>[\d ]+?)\s*$")]
    private static partial Regex TaxId();

    [GeneratedRegex(@"PAYMENT AMOUNT:\s*(?<amt>\S+)")]
    private static partial Regex PaymentAmount();

    /// <summary>
    /// A ruler starts with a two-dash run followed by a run of six or more dashes.
    /// </summary>
    [GeneratedRegex(@"^\s*-{2}\s+-{6,}")]
    private static partial Regex Ruler();

    [GeneratedRegex(@"^\s*LI\s+DOS\s+")]
    private static partial Regex ColumnHeader();

    [GeneratedRegex(@"^\d\d-\d\d-\d\d$")]
    private static partial Regex ReportDate();

    [GeneratedRegex(@"-+")]
    private static partial Regex DashRun();

    [GeneratedRegex(@"^\s*_+\s*$")]
    private static partial Regex Underline();

    [GeneratedRegex(@"^\s*-+\s*$")]
    private static partial Regex DashLine();

    [GeneratedRegex(@"MINNESOTA HEALTH CARE PROGRAMS|PROVIDER RELATIONS|LAFAYETTE RD|^\s*CONTACT:|REMITTANCE ADVICE MESSAGE")]
    private static partial Regex Letterhead();

    [GeneratedRegex(@"^\s*\*\*")]
    private static partial Regex Asterisks();
}
