using System.Collections;

namespace BatchBilling.Remit.Tables;

/// <summary>
/// An ordered row of report cells: insertion order is the column order.
/// </summary>
public sealed class Row : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly List<string> _columns = [];
    private readonly Dictionary<string, object?> _cells = new(StringComparer.Ordinal);

    public Row()
    {
    }

    public Row(Row source) => Merge(source);

    public IReadOnlyList<string> Columns => _columns;

    public object? this[string column]
    {
        // An absent column reads as null, so Text gives empty and Number and Date give null.
        get => _cells.TryGetValue(column, out var value) ? value : null;
        set
        {
            // Only a new column is appended; overwriting keeps the column's original position.
            if (!_cells.ContainsKey(column)) _columns.Add(column);
            _cells[column] = value;
        }
    }

    public bool Has(string column) => _cells.ContainsKey(column);

    public Row Set(string column, object? value)
    {
        this[column] = value;
        return this;
    }

    /// <summary>
    /// Copies another row's cells onto this one in its order; existing columns keep their slot.
    /// </summary>
    public Row Merge(Row other)
    {
        // Columns new to this row are appended in the other row's order; values always take the
        // other row's.
        foreach (var column in other._columns) this[column] = other._cells[column];
        return this;
    }

    /// <summary>
    /// Ints widen to decimal; strings and other types read as missing rather than throwing.
    /// </summary>
    public decimal? Number(string column) => this[column] switch
    {
        decimal d => d,
        int i => i,
        _ => null,
    };

    /// <summary>
    /// Non-string values such as numbers or dates read as empty, not as formatted text.
    /// </summary>
    public string Text(string column) => this[column] as string ?? string.Empty;

    public DateOnly? Date(string column) => this[column] as DateOnly?;

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() =>
        _columns.Select(c => new KeyValuePair<string, object?>(c, _cells[c])).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class Rows
{
    /// <summary>
    /// The column names the rows use, in the order the rows first introduce them.
    /// </summary>
    public static IReadOnlyList<string> Headers(IEnumerable<Row> rows)
    {
        var headers = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            foreach (var column in row.Columns)
            {
                // The first row decides the leading columns; later rows only append columns not
                // seen before.
                if (seen.Add(column)) headers.Add(column);
            }
        }
        return headers;
    }
}
