/*
 * Derives per-unit payment rates from report rows and summarises them. Items keeps rows with a
 * nonzero payment, positive units and a date, and records each as a RateItem whose rate is the
 * absolute payment over units. MonthlyTables groups those items by payer, patient, year and month
 * into a monthly table plus a per-rate breakdown. AddPatientRates writes combined units and rate
 * onto existing patient rows in place. Both rely on UnitRate, which reports one rate or the
 * Multiple marker rather than an average.
 */
using System.Globalization;

namespace BatchBilling.Remit.Tables;

/// <summary>
/// One Rates tab item.
/// </summary>
/// <param name="File">Remittance file.</param>
/// <param name="Check">Check number.</param>
/// <param name="Payer">Trimmed payer ID, or payer name when the ID is blank; the aggregation key.</param>
/// <param name="Rate">round(|paid| / units, 4, ToEven).</param>
public sealed record RateItem(string File, string Check, string Payer, string PatientId,
    string Name, DateOnly Date, decimal Paid, decimal Units, decimal Rate);

public static class RateReports
{
    /// <summary>
    /// Returned in place of a decimal rate, so Unit Rate cells hold a decimal, this string or null.
    /// </summary>
    public const string Multiple = "MULTIPLE";
    /// <summary>
    /// Decimal places for the calculated unit rate.
    /// </summary>
    public const int RatePlaces = 4;

    /// <summary>
    /// compute_rate_items: blank or zero payment, non-positive units or no date: no item.
    /// </summary>
    public static IReadOnlyList<RateItem> Items(IEnumerable<Row> rows,
        string idColumn, string dateColumn, string paidColumn, string unitsColumn,
        string checkColumn, Func<Row, string> nameOf)
    {
        var items = new List<RateItem>();
        foreach (var row in rows)
        {
            var paid = row.Number(paidColumn);
            var units = row.Number(unitsColumn);
            var date = row.Date(dateColumn);
            // Negative payments are kept but zero is skipped, and units must be positive, so the
            // division below never divides by zero.
            if (paid is null or 0m || units is null or <= 0m || date is null) continue;

            var payer = row.Text("Payer ID");
            // The payer columns are fixed names, not parameters; trimming comes after the blank
            // check, so an ID of only spaces becomes an empty payer rather than the name.
            if (payer.Length == 0) payer = row.Text("Payer Name");
            items.Add(new RateItem(row.Text("File"), row.Text(checkColumn), payer.Trim(),
                row.Text(idColumn), nameOf(row), date.Value, paid.Value, units.Value,
                Math.Round(Math.Abs(paid.Value) / units.Value, RatePlaces, MidpointRounding.ToEven)));
        }
        return items;
    }

    /// <summary>
    /// unit_rate_repr: one rate, or "MULTIPLE" - never an average.
    /// </summary>
    public static object? UnitRate(IEnumerable<decimal> rates)
    {
        // Decimal equality ignores trailing zeros, so 2.5 and 2.50 count as one rate.
        var distinct = rates.Distinct().ToList();
        return distinct.Count switch
        {
            0 => null,
            1 => distinct[0],
            _ => Multiple,
        };
    }

    /// <summary>
    /// build_monthly_rate_tables: one row per payer/patient/month with units paid and unit rate.
    /// Patient Name is deterministic across claims (most common, first-seen).
    /// </summary>
    public static (IReadOnlyList<Row> Monthly, IReadOnlyList<Row> ByMonthRate) MonthlyTables(
        IReadOnlyList<RateItem> items)
    {
        // The key ignores file and check, so one patient's items from several checks in the same
        // month combine.
        var groups = new Dictionary<(string Payer, string Patient, int Year, int Month), MonthGroup>();
        var order = new List<(string Payer, string Patient, int Year, int Month)>();
        // payer, patient, year, month
        foreach (var it in items)
        {
            var key = (it.Payer, it.PatientId, it.Date.Year, it.Date.Month);
            if (!groups.TryGetValue(key, out var group))
            {
                group = new MonthGroup();
                groups[key] = group;
                order.Add(key);
            }
            group.Add(it);
        }

        var monthly = new List<Row>();
        var byRate = new List<Row>();
        foreach (var key in order)
        {
            var g = groups[key];
            var name = g.DisplayName();
            // A local function, so each call starts a fresh Row and the monthly and per-rate rows
            // never share cells.
            Row Base() => new Row().Set("Payer ID", key.Payer).Set("Patient ID", key.Patient)
                .Set("Patient Name", name).Set("Year", key.Year)
                .Set("Month", MonthName(key.Month)).Set("Month Number", key.Month);

            monthly.Add(Base().Set("Total Units", g.Units).Set("Total Payment", g.Paid)
                .Set("Unit Rate", UnitRate(g.RateOrder)));
            // More than one rate here is the case where UnitRate returned Multiple, so the
            // breakdown covers every such monthly row; its units and payments add up to the
            // monthly totals.
            if (g.RateOrder.Count > 1)
            {
                // only when a patient-month had more than one rate
                foreach (var rate in g.RateOrder)
                {
                    var (units, paid) = g.ByRate[rate];
                    byRate.Add(Base().Set("Unit Rate", rate).Set("Units at Rate", units)
                        .Set("Payment at Rate", paid));
                }
            }
        }
        return (Sorted(monthly), Sorted(byRate));
    }

    /// <summary>
    /// add_unit_rate_columns_to_patient_rows: stamp each Patient Totals row with its check and
    /// patient's combined units and rate.
    /// </summary>
    public static void AddPatientRates(IEnumerable<Row> patientRows, IReadOnlyList<RateItem> items,
        string idColumn, string checkColumn)
    {
        var byCheckPatient = new Dictionary<(string File, string Check, string Patient),
            (decimal Units, List<decimal> Rates)>();
        foreach (var it in items)
        {
            var key = (it.File, it.Check, it.PatientId);
            if (!byCheckPatient.TryGetValue(key, out var cell))
            {
                cell = (0m, []);
            }
            cell.Units += it.Units;
            if (!cell.Rates.Contains(it.Rate)) cell.Rates.Add(it.Rate);
            // cell is a copy of the tuple, so the Units change is kept only by this write-back;
            // the Rates list is shared by reference.
            byCheckPatient[key] = cell;
        }

        foreach (var row in patientRows)
        {
            // File is a fixed column but check and ID are parameters; they must name the same
            // columns Items read, or rows will not find their items.
            var key = (row.Text("File"), row.Text(checkColumn), row.Text(idColumn));
            if (byCheckPatient.TryGetValue(key, out var cell))
            {
                row.Set("Total Units", cell.Units).Set("Unit Rate", UnitRate(cell.Rates));
            }
            else
            {
                // Setting nulls still adds the columns, so every patient row carries Total Units
                // and Unit Rate even without rate items.
                row.Set("Total Units", null).Set("Unit Rate", null);
            }
        }
    }

    /// <summary>
    /// Within a patient-month, decimal rates sort before the Multiple string because false orders
    /// before true, then by rate ascending; missing years and months sort as zero.
    /// </summary>
    private static IReadOnlyList<Row> Sorted(List<Row> rows) => rows
        .OrderBy(r => r.Text("Patient Name"), StringComparer.Ordinal)
        .ThenBy(r => (int?)r["Year"] ?? 0).ThenBy(r => (int?)r["Month Number"] ?? 0)
        .ThenBy(r => r["Unit Rate"] is string)
        .ThenBy(r => (r["Unit Rate"] as decimal?) ?? 0m)
        .ThenBy(r => r.Text("Payer ID"), StringComparer.Ordinal)
        .ThenBy(r => r.Text("Patient ID"), StringComparer.Ordinal).ToList();

    /// <summary>
    /// Full English month name, e.g. 3 gives March.
    /// </summary>
    private static string MonthName(int month) =>
        CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month);

    private sealed class MonthGroup
    {
        public List<decimal> RateOrder { get; } = [];
        public Dictionary<decimal, (decimal Units, decimal Paid)> ByRate { get; } = new();
        private readonly Dictionary<string, int> _names = new(StringComparer.Ordinal);
        private readonly List<string> _nameOrder = [];
        public decimal Units { get; private set; }
        public decimal Paid { get; private set; }

        public void Add(RateItem item)
        {
            if (!_names.TryAdd(item.Name, 1)) _names[item.Name]++;
            else _nameOrder.Add(item.Name);
            Units += item.Units;
            Paid += item.Paid;
            if (!ByRate.TryGetValue(item.Rate, out var pair))
            {
                pair = (0m, 0m);
                // A rate seen for the first time is appended, so RateOrder keeps first-seen order
                // for the breakdown rows.
                RateOrder.Add(item.Rate);
            }
            ByRate[item.Rate] = (pair.Units + item.Units, pair.Paid + item.Paid);
        }

        public string DisplayName()
        {
            if (_nameOrder.Count == 0) return string.Empty;
            var best = _nameOrder[0];
            foreach (var name in _nameOrder)
            {
                if (_names[name] > _names[best]) best = name;
            }
            return best;
        }
    }
}
