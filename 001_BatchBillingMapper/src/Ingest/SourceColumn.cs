namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// A column exactly as the source data presents it — its position, its
/// heading, and what it holds on the first data row — <b>without deciding
/// what any of it means</b>, and with a letter the user can say aloud.
/// </summary>
public sealed record SourceColumn(int Number, string Heading, string FirstValue)
{
    /// <summary>Spreadsheet style — 1=A, 26=Z, 27=AA — so a user can say
    /// <i>"the eighth column is the one I mean"</i> and mean H.</summary>
    public string Describe()
    {
        var letters = ColumnLetter(Number);
        // A headerless column is described by its letter alone.
        var named = string.IsNullOrWhiteSpace(Heading) ? letters : $"{letters} — {Heading}";

        return string.IsNullOrWhiteSpace(FirstValue) ? named : $"{named}  ({Trim(FirstValue)})";
    }

    /// <summary>
    /// Longer values show 17 characters and an ellipsis, keeping the description at 18 characters
    /// of value.
    /// </summary>
    private static string Trim(string value) => value.Length > 18 ? value[..17] + "…" : value;

    public static string ColumnLetter(int number)
    {
        var letters = string.Empty;
        // Bijective base 26: subtracting 1 before dividing gives 26 → Z rather than A0, and 27 →
        // AA.
        for (; number > 0; number = (number - 1) / 26)
        {
            // Zero or a negative number skips the loop and yields an empty string.
            var remainder = (number - 1) % 26;
            letters = (char)('A' + remainder) + letters;
        }

        return letters;
    }
}
