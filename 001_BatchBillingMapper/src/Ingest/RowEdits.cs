using System.Globalization;

namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// Editing a service day inside the mapper.
/// <para>
/// A wrong date need not be corrected in the spreadsheet and the workbook picked up again.
/// <see cref="RowEdits"/> produces a new <see cref="ImportRow"/> with the column changed
/// rather than patching the existing row.
/// </para>
/// <para>
/// Only the columns in <see cref="Editable"/> are offered, and anything else is refused
/// rather than silently accepted — an edit that lands in a column nothing reads would change
/// a workbook on disk without changing what is billed.
/// </para>
/// </summary>
public static class RowEdits
{
    public const string ServiceDateField = "Service Date";
    public const string EndDateField = "End Date";
    public const string ProcedureCodeField = "Procedure Code";
    public const string AgreementNumberField = "Prior Authorization Number";

    /// <summary>The columns a day may be adjusted on, and the only ones.</summary>
    public static readonly IReadOnlyList<string> Editable = new[]
    {
        ServiceDateField,
        "Units",
        "Charge",
        ProcedureCodeField,
        AgreementNumberField,
    };

    /// <summary>
    /// The match ignores case, so "units" is accepted as the Units column.
    /// </summary>
    public static bool CanEdit(string field) =>
        Editable.Contains(field, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Why an edit would be refused, or <c>null</c> if it may stand. The screen calls this
    /// before applying, so an unacceptable value is caught by its own feedback rather than
    /// by an exception at the bottom of the stack.
    /// </summary>
    public static string? Refuse(string field, string? value)
    {
        if (!CanEdit(field))
        {
            return $"{field} cannot be changed here. Correct it in the workbook, or in Clients and agreements, and import again.";
        }
        // Only a blank value is refused for an editable column; its content is not checked here.
        if (!string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // A blank is refused: a day that should not be billed is unticked instead.
        return $"{field} cannot be emptied. Untick the day instead if it should not be billed — "
            + "that keeps it in the records, with a reason, and writes it to Not billed.xlsx.";
    }

    /// <summary>
    /// The same row with one column set to <paramref name="value"/>. A blank removes the
    /// column entirely rather than storing an empty string, because
    /// <see cref="ImportRow"/>'s indexer returns empty for an absent key and an empty value
    /// would read back the same while sorting apart under an ordinal comparer.
    /// <para>
    /// The original row is returned untouched where the value is unchanged, so no work flows
    /// downstream for an edit that edited nothing.
    /// </para>
    /// </summary>
    public static ImportRow With(ImportRow row, string field, string? value) =>
        With(row, new[] { new KeyValuePair<string, string>(field, value ?? string.Empty) });

    /// <summary>
    /// One dialog can move a day's service date and its end date together, so it saves as
    /// one edit rather than two. Each pair removes its column where the value is blank.
    /// </summary>
    public static ImportRow With(ImportRow row, IEnumerable<KeyValuePair<string, string>> edits)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(edits);

        // The row's own comparer, so a cell edited below is found again rather than added
        // beside itself under a different capitalisation.
        var values = new Dictionary<string, string>(row.Values, ComparerOf(row));

        var changed = false;
        foreach (var (field, value) in edits)
        {
            // Values are trimmed before comparing, so " 5" against a stored "5" is treated as no
            // change.
            var normalised = value?.Trim() ?? string.Empty;
            if (normalised.Length == 0)
            {
                // Remove returns false when the column was already absent, so blanking a missing
                // cell does not count as a change.
                changed |= values.Remove(field);
                continue;
            }
            if (!values.TryGetValue(field, out var existing) ||
                !string.Equals(existing, normalised, StringComparison.Ordinal))
            {
                values[field] = normalised;
                changed = true;
            }
        }

        if (!changed)
        {
            return row;
        }
        // A record "with" copy keeps the row number and every other property.
        return row with { Values = values };
    }

    /// <summary>Re-dates one day to a value already known to parse as a date.</summary>
    public static ImportRow WithServiceDate(ImportRow row, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(row);

        // A single-day row carries its end date too, and it moves with the service date.
        // Multi-day rows keep their end date.
        var keepsItsSpan = IsSingleDay(row);

        var text = DateText(day);
        var edits = new List<KeyValuePair<string, string>>(2)
        {
            new(ServiceDateField, text),
        };
        if (keepsItsSpan)
        {
            edits.Add(new KeyValuePair<string, string>(EndDateField, text));
        }

        return With(row, edits);
    }

    /// <summary>
    /// The same edit <see cref="WithServiceDate"/> makes, forced — the caller has already
    /// decided the row should collapse to one day, so the end date follows wherever the row
    /// carries one.
    /// </summary>
    public static ImportRow AsSingleDay(ImportRow row, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(row);
        var text = DateText(day);
        var edits = new List<KeyValuePair<string, string>>(2)
        {
            new(ServiceDateField, text),
        };
        // Only where the workbook already carries the column.
        if (row.Values.ContainsKey(EndDateField))
        {
            edits.Add(new KeyValuePair<string, string>(EndDateField, text));
        }
        return With(row, edits);
    }

    /// The comparer an edited row must use, so a cell this edits is found again by
    /// `ToRecord` rather than added a second time under a different capitalisation.
    public static IEqualityComparer<string> ComparerOf(ImportRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row backed by any other dictionary type falls back to a comparer that ignores case.
        return row.Values is Dictionary<string, string> d ? d.Comparer : StringComparer.OrdinalIgnoreCase;
    }

    /// <summary>
    /// Fixed invariant formats so written cells parse back under the invariant culture first in
    /// TryDate and Date.
    /// </summary>
    public static string DateText(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string MoneyText(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

    public static string CountText(int count) => count.ToString(CultureInfo.InvariantCulture);

    private static bool IsSingleDay(ImportRow row) =>
        row.Has(EndDateField)
        && TryDate(row[ServiceDateField], out var start)
        && TryDate(row[EndDateField], out var end)
        && start == end;

    /// <summary>
    /// Parsed under the invariant culture first, the way the rest of the mapper writes
    /// dates, with the current culture as a fallback for a hand-typed cell.
    /// </summary>
    public static bool TryDate(string? value, out DateOnly date) =>
        DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
        || DateOnly.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
}
