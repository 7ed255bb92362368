namespace BatchBilling.Mapper.Preview;

/// Keeps or drops preview lines for the Search Bill field.
public static class PreviewFilter
{
    /// True when the query is empty or the line matches the chosen field.
    public static bool Matches(PreviewLine line, PreviewField field, string? query)
    {
        // Null, empty or blank queries keep every line.
        var q = query?.Trim();
        if (string.IsNullOrEmpty(q)) return true;

        // Any unlisted field value searches all fields.
        return field switch
        {
            PreviewField.Client => Has(line.Name, q) || Has(line.ClientId, q),
            PreviewField.Claim => Has(line.ClaimId, q),
            PreviewField.Date => MatchesDate(line.ServiceDate, q),
            PreviewField.Procedure => Has(line.ProcedureCode, q),
            _ => Has(line.Name, q) || Has(line.ClientId, q) || Has(line.ClaimId, q)
                 || Has(line.ProcedureCode, q) || MatchesDate(line.ServiceDate, q),
        };
    }

    /// <summary>
    /// This is a case-insensitive substring match, and the line's string fields must be non-null.
    /// </summary>
    static bool Has(string value, string query)
        => value.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// Date fields match an exact parse of the query, or any of the date's renderings containing it.
    static bool MatchesDate(DateOnly date, string query)
    {
        // An exact invariant-culture parse is tried first; a query parsing to another date still
        // gets the substring check.
        if (DateOnly.TryParse(query, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed) && parsed == date)
            return true;
        // Partial input matches any rendering, so a month name or a year alone finds the line.
        return Renderings(date).Any(r => r.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    /// Every way a date can be typed.
    static IEnumerable<string> Renderings(DateOnly date)
    {
        yield return date.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        yield return date.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        yield return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        yield return date.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        yield return date.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
}
