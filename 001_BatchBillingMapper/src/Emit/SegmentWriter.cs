using System.Text;

namespace BatchBilling.Mapper.Emit;

/// <summary>
/// Collects X12 segments: each is its id followed by its elements, joined by the element
/// separator and closed by the segment terminator. Null elements are written empty and trailing
/// empty elements are dropped.
/// </summary>
public sealed class SegmentWriter
{
    private readonly char _elementSeparator;
    private readonly char _segmentTerminator;
    private readonly StringBuilder _text = new();
    private int _transactionStart = -1;
    private int _segments;

    public SegmentWriter(char elementSeparator, char segmentTerminator)
    {
        _elementSeparator = elementSeparator;
        _segmentTerminator = segmentTerminator;
    }

    /// <summary>
    /// Segments since the last <see cref="BeginTransaction"/>, plus one for the SE segment that is
    /// about to close the set; so read before SE is appended it counts ST through SE.
    /// </summary>
    public int TransactionSegmentCount => _transactionStart < 0 ? 0 : _segments - _transactionStart + 1;

    /// <summary>Marks the next segment (ST) as the first of a transaction set.</summary>
    public void BeginTransaction() => _transactionStart = _segments;

    public void Append(string segmentId, params string?[] elements)
    {
        var count = elements.Length;
        while (count > 0 && string.IsNullOrEmpty(elements[count - 1])) count--;

        _text.Append(segmentId);
        for (var i = 0; i < count; i++)
        {
            _text.Append(_elementSeparator).Append(elements[i]);
        }
        _text.Append(_segmentTerminator);
        _segments++;
    }

    public string Render() => _text.ToString();
}
