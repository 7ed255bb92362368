using System.Globalization;

namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// The day-span reading of a row: a row whose End Date lies after its Service
/// Date describes a service over several days.
///
/// Pure, and deterministic: no clock, no store.
/// </summary>
public static class DayExpansion
{
    private const string ServiceDateField = "Service Date";
    private const string EndDateField = "End Date";
    private const string UnitsField = "Units";
    private const string ChargeField = "Charge";

    /// <summary>
    /// The span a row describes, or <c>null</c> when it describes none.
    ///
    /// A row describes a span only when both dates are present, both are real,
    /// and the end is <i>after</i> the start.
    ///
    /// <c>End Date == Service Date</c> records something on its own day and is
    /// not a span. An end <i>before</i> the start is not a span either.
    /// </summary>
    public static MultiDayRow? Span(ImportRow row)
    {
        // A blank or whitespace-only date on either side means no span, before any parsing is
        // tried.
        if (!row.Has(ServiceDateField) || !row.Has(EndDateField)) return null;

        // An unparseable date is treated as no span rather than an error, so the row passes
        // through unchanged.
        if (!TryDate(row[ServiceDateField], out var start)) return null;
        if (!TryDate(row[EndDateField], out var end)) return null;

        // Equal dates are a single day, not a span; an end before the start is ignored rather than
        // reported.
        return end <= start
            ? null
            : new MultiDayRow(row.RowNumber, start, end, ChargeRule.Of(row), ChargeRule.Units(row));
    }

    /// <summary>Every row that describes a span, in file order. The others are
    /// left out entirely.</summary>
    public static IReadOnlyList<MultiDayRow> Spans(IEnumerable<ImportRow> rows) =>
        rows.Select(Span).Where(s => s is not null).Select(s => s!).ToList();

    /// <summary>
    /// Why a row cannot be divided by the units it carries — <c>null</c> when it
    /// can, or when it is not a span at all.
    ///
    /// Fewer units than days means some day would carry <i>nothing</i> — a
    /// service line worth zero.
    /// </summary>
    public static DaySplitRefusal? CannotDivide(ImportRow row)
    {
        var span = Span(row);
        if (span is null) return null;
        // Units equal to days gives exactly one unit per day, which is allowed; only fewer units
        // than days is refused.
        if (span.Units >= span.Days) return null;

        return new DaySplitRefusal(
            span.RowNumber,
            span.Units,
            span.Days,
            $"{span.Units} unit(s) cannot be divided across {span.Days} days — some days would " +
            "carry none. Bill each day the amount the row shows, or correct the row.");
    }

    /// <summary>The spanned rows that <see cref="CannotDivide"/> refuses, in file order.</summary>
    public static IReadOnlyList<DaySplitRefusal> CannotDivideAny(IEnumerable<ImportRow> rows) =>
        rows.Select(CannotDivide).Where(r => r is not null).Select(r => r!).ToList();

    /// <summary>
    /// One row per day of each span, in date order.
    ///
    /// Each replacement row carries its own day as both Service Date and End
    /// Date, so a second expansion returns them unchanged. They keep the source
    /// row's number.
    ///
    /// A non-span row is returned <b>unchanged</b> — not copied, not renumbered,
    /// not moved.
    /// </summary>
    public static IReadOnlyList<ImportRow> Split(ImportRow row, DaySplit how)
    {
        var span = Span(row);
        // Returning the same instance keeps non-span rows identical, so SplitAll leaves them
        // exactly as they were.
        if (span is null) return new[] { row };

        var days = span.Days;
        // PerCalendarDay bills the full charge on every day; otherwise the charge is divided so the days
        // sum to the row's total.
        decimal[] charges = how == DaySplit.PerCalendarDay ? Repeat(span.Charge, days) : Share(span.Charge, days);
        int[] units = how == DaySplit.PerCalendarDay ? Repeat(span.Units, days) : Share(span.Units, days);

        var rows = new List<ImportRow>(days);
        for (var day = 0; day < days; day++)
        {
            // Written as ISO yyyy-MM-dd under the invariant culture, so TryDate reads it back on
            // the next pass in any locale.
            var date = span.Start.AddDays(day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The copy keeps the source row's comparer, so lookups on the new row match the
            // original's key casing.
            var values = new Dictionary<string, string>(row.Values, Comparer(row))
            {
                [ServiceDateField] = date,
                [EndDateField] = date,
            };

            // Charge "when it exists": writing one where the source had none
            // would *invent* a charge.
            if (row.Values.ContainsKey(ChargeField))
            {
                // Always two decimals, invariant culture, so the separator is a dot whatever the
                // machine's locale.
                values[ChargeField] = charges[day].ToString("0.00", CultureInfo.InvariantCulture);
            }

            if (row.Values.ContainsKey(UnitsField))
            {
                values[UnitsField] = units[day].ToString(CultureInfo.InvariantCulture);
            }

            // The with-expression keeps RowNumber, so every day of a span points back to the same
            // source row.
            rows.Add(row with { Values = values });
        }

        return rows;
    }

    /// <summary>Every span in the file divided, other rows untouched, in file order.</summary>
    public static IReadOnlyList<ImportRow> SplitAll(IEnumerable<ImportRow> rows, DaySplit how) =>
        rows.SelectMany(r => Split(r, how)).ToList();

    /// <summary>
    /// The comparer <paramref name="row"/>'s own <c>Values</c> dictionary uses.
    ///
    /// Copying onto the framework's <c>OrdinalIgnoreCase</c> would <b>throw</b>
    /// on the same name in a different case, so a row carrying both spellings
    /// would be refused rather than split.
    /// </summary>
    private static IEqualityComparer<string> Comparer(ImportRow row) => RowEdits.ComparerOf(row);

    private static decimal[] Repeat(decimal value, int times) => Enumerable.Repeat(value, times).ToArray();

    private static int[] Repeat(int value, int times) => Enumerable.Repeat(value, times).ToArray();

    /// <summary>
    /// Divide at the cent, by whole cents — so the days sum to <i>exactly</i>
    /// what the row charged.
    ///
    /// Rounding each day of 0.29 ÷ 3 gives 0.10, 0.10, 0.10 = 0.30, which is
    /// not the row's charge. Dealing out cents keeps the sum exact:
    /// 29 = 9·3 + 2, so 10, 10, 9 = 29.
    /// </summary>
    private static decimal[] Share(decimal total, int days)
    {
        // The charge in whole cents; a charge with fractions of a cent is rounded first, e.g.
        // 0.295 becomes 30.
        var cents = decimal.Round(total * 100m, 0, MidpointRounding.AwayFromZero);
        // Truncation, not rounding, so each × days never exceeds the total and extra is never
        // negative for a positive charge.
        var each = decimal.Truncate(cents / days);
        // The leftover cents, fewer than days, go one each to the earliest days.
        var extra = (int)(cents - each * days);

        return Enumerable.Range(0, days)
            .Select(day => (each + (day < extra ? 1m : 0m)) / 100m)
            .ToArray();
    }

    private static int[] Share(int total, int days)
    {
        // With 7 units over 3 days: each = 2, extra = 1, giving 3, 2, 2.
        var each = total / days;
        var extra = total % days;

        return Enumerable.Range(0, days).Select(day => each + (day < extra ? 1 : 0)).ToArray();
    }

    /// <summary>
    /// Parsed invariant first, then in the current locale.
    /// </summary>
    private static bool TryDate(string value, out DateOnly date) =>
        DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
        || DateOnly.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
}
