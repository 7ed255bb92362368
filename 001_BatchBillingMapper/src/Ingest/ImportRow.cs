namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// One source row, read by a mapping: its position and its values, keyed by
/// field name.
///
/// A field with no column mapped to it <b>reads as empty</b> — not as a
/// missing-field error. Which fields are <i>required</i> is the mapping's
/// concern, not the row's.
/// </summary>
public sealed record ImportRow
{
    /// <summary>1-based source row number — used to point at a row that
    /// failed to map.</summary>
    public required int RowNumber { get; init; }

    /// <summary>
    /// Lookups follow this dictionary's own comparer, so whether field names match regardless of
    /// case depends on how it was built.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Values { get; init; }

    /// <summary>
    /// A field that is absent reads as empty text, never throwing, so callers need no key check.
    /// </summary>
    public string this[string field] => Values.TryGetValue(field, out var value) ? value : string.Empty;

    /// <summary>
    /// Whitespace-only counts as absent, the same test IsBlank applies to the whole row.
    /// </summary>
    public bool Has(string field) => !string.IsNullOrWhiteSpace(this[field]);

    /// <summary>
    /// True when nothing in the row holds a value.
    ///
    /// A blank row is not malformed: a client list is often set up with rows
    /// of space beneath the real data, for whoever adds next.
    /// </summary>
    public bool IsBlank => Values.Values.All(string.IsNullOrWhiteSpace);
}
