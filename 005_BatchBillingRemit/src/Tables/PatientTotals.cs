/*
 * Rolls claim-level rows up into one summary row per file, check trace and patient ID. Build walks
 * the claims once. It creates a Group the first time a key appears and feeds every claim,
 * including that first one, to the group's Add, which tallies counts, money, names and statuses.
 * Each group then becomes a Row whose identifying columns come from its first claim. The rows are
 * sorted by file, check, chosen display name and patient ID with ordinal comparison.
 */
using BatchBilling.Remit.Tables;

namespace BatchBilling.Remit.Tables;

/// <summary>
/// Patient Totals: claim counts rolled up by file, check and Patient ID, the per-patient
/// summary of the remittance.
/// </summary>
public static class PatientTotals
{
    public static IReadOnlyList<Row> Build(IEnumerable<Row> claimRows)
    {
        // Keys are read with Text, so a missing or non-string cell becomes an empty string, and
        // claims lacking a patient ID share one group per file and check.
        var groups = new Dictionary<(string File, string Check, string Patient), Group>();
        var order = new List<(string, string, string)>();
        foreach (var row in claimRows)
        {
            var key = (row.Text("File"), row.Text("Check/EFT Trace #"), row.Text("Patient ID"));
            if (!groups.TryGetValue(key, out var group))
            {
                // Payment date and payer name are taken from this first claim only; later claims
                // in the group do not change them.
                group = new Group(row);
                groups[key] = group;
                order.Add(key);
            }
            group.Add(row);
        }

        return order.Select(key => groups[key].ToRow())
            .OrderBy(r => r.Text("File"), StringComparer.Ordinal)
            .ThenBy(r => r.Text("Check/EFT Trace #"), StringComparer.Ordinal)
            .ThenBy(r => r.Text("Patient Name"), StringComparer.Ordinal)
            .ThenBy(r => r.Text("Patient ID"), StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Per-key accumulator whose sums are plain running totals, so claim order matters only for the
    /// header columns and for breaking name ties.
    /// </summary>
    private sealed class Group
    {
        private readonly Row _first;
        private readonly Dictionary<string, int> _names = new(StringComparer.Ordinal);
        private readonly List<string> _nameOrder = [];
        private readonly Dictionary<string, int> _statuses = new(StringComparer.Ordinal);
        private int Claims { get; set; }
        private int Lines { get; set; }
        private decimal Charge { get; set; }
        private decimal PatientResponsibility { get; set; }
        private decimal Paid { get; set; }

        public Group(Row first) => _first = first;

        public void Add(Row claim)
        {
            var name = TableBuilder.Join(claim.Text("Patient Last Name"), claim.Text("Patient First Name"));
            if (!_names.TryAdd(name, 1)) _names[name]++;
            else _nameOrder.Add(name);

            var status = claim.Text("Claim Status Desc");
            // A blank description falls back to the status code, so one patient's summary can mix
            // descriptions and codes.
            if (status.Length == 0) status = claim.Text("Claim Status Code");
            if (!_statuses.TryAdd(status, 1)) _statuses[status]++;

            Claims++;
            // Absent cells count as zero in every total here.
            Lines += (int?)claim["Service Line Count"] ?? 0;
            Charge += claim.Number("Claim Total Charge") ?? 0m;
            PatientResponsibility += claim.Number("Claim Patient Responsibility") ?? 0m;
            Paid += claim.Number("Claim Paid Amount") ?? 0m;
        }

        public Row ToRow()
        {
            return new Row()
                .Set("File", _first["File"])
                .Set("Check/EFT Trace #", _first["Check/EFT Trace #"])
                .Set("Payment Date", _first["Payment Date"])
                .Set("Payer Name", _first["Payer Name"])
                .Set("Patient ID", _first["Patient ID"])
                .Set("Patient Name", DisplayName())
                .Set("Claim Count", Claims)
                .Set("Claims by Status",
                    string.Join(", ", _statuses.OrderBy(s => s.Key, StringComparer.Ordinal)
                        .Select(s => $"{s.Key}={s.Value}")))
                .Set("Service Line Count", Lines)
                .Set("Total Charge", Charge)
                .Set("Patient Responsibility", PatientResponsibility)
                .Set("Total Payment", Paid);
        }

        private string DisplayName()
        {
            if (_nameOrder.Count == 0) return string.Empty;
            var best = _nameOrder[0];
            foreach (var name in _nameOrder)
            {
                // Strict comparison keeps the earlier name on a tie: names seen in the order A, B,
                // B, A end with A.
                if (_names[name] > _names[best]) best = name;
            }
            return best;
        }
    }
}
