using BatchBilling.Remit.Findings;

namespace BatchBilling.Remit.X12;

/// <summary>The three delimiters announced by the ISA segment.</summary>
public readonly record struct Delimiters(char Element, char SubElement, char Segment);

/// <summary>One segment: a trimmed unit of elements ended by the segment terminator.</summary>
public sealed class Segment
{
    private readonly string[] _elements;

    public Segment(string[] elements, int position)
    {
        _elements = elements;
        Position = position;
    }

    /// <summary>1-based segment position in the file.</summary>
    public int Position { get; }

    /// <summary>Segment ID (element 0), e.g. "CLP". Empty for a segment that lost its ID.</summary>
    public string Tag => _elements.Length == 0 ? string.Empty : _elements[0];

    /// <summary>Element count including the segment ID at index 0.</summary>
    public int Length => _elements.Length;

    /// <summary>Element at <paramref name="index"/> (0 = segment ID), or "" past the end.</summary>
    public string Element(int index) => index >= 0 && index < _elements.Length ? _elements[index] : string.Empty;

    /// <summary>Splits a composite element on the sub-element delimiter; "" yields no parts.</summary>
    public IReadOnlyList<string> Composite(int index, Delimiters delimiters)
    {
        string value = Element(index);
        return value.Length == 0 ? Array.Empty<string>() : value.Split(delimiters.SubElement);
    }

    /// <summary>Human readable location for findings, e.g. "segment 42".</summary>
    public string Location => $"segment {Position}";
}

/// <summary>The result of tokenizing a raw X12 file into segments.</summary>
public sealed record TokenizedFile(IReadOnlyList<Segment> Segments, Delimiters Delimiters);

/// <summary>
/// Tokenizes X12 using the delimiters declared in the ISA segment (always byte 3 for
/// the element delimiter, byte 104 for the sub-element delimiter, byte 105 for the
/// segment terminator) — never hardcoded.
/// CR/LF and spaces around segment terminators are tolerated.
/// </summary>
public static class Tokenizer
{
    /// <summary>ISA is a fixed 106 characters and always self-terminates.</summary>
    public const int IsaLength = 106;

    /// <summary>
    /// The BOM is included so a file read with one still starts with "ISA".
    /// </summary>
    private static readonly char[] Leading = { '\uFEFF', ' ', '\r', '\n', '\t' };

    public static TokenizedFile? Tokenize(string raw, string source, FindingList findings)
    {
        // A UTF-8 BOM is not an X12 character and must not defeat the ISA sniff.
        string text = raw.TrimStart(Leading);
        if (!text.StartsWith("ISA", StringComparison.Ordinal))
        {
            findings.Error("X12_NO_ISA", "file does not start with an ISA segment; not an X12 file",
                source, string.Empty, string.Empty);
            return null;
        }
        // Delimiters are read at fixed positions 3, 104 and 105, so a shorter ISA cannot be read.
        if (text.Length < IsaLength)
        {
            findings.Error("X12_ISA_TRUNCATED", "ISA segment is shorter than its fixed 106 characters",
                source, string.Empty, string.Empty, "ISA");
            return null;
        }

        char elementDelimiter = text[3];
        char subElementDelimiter = text[104];
        char segmentTerminator = text[105];

        // Delimiters that repeat would make splitting ambiguous, so tokenizing stops.
        if (new HashSet<char> { elementDelimiter, subElementDelimiter, segmentTerminator }.Count < 3)
        {
            findings.Error("X12_DELIMITERS", "ISA element, sub-element and segment delimiters are not distinct",
                source, string.Empty, string.Empty, "ISA");
            return null;
        }
        if (char.IsLetterOrDigit(elementDelimiter) || char.IsLetterOrDigit(segmentTerminator) ||
            char.IsLetterOrDigit(subElementDelimiter))
        {
            findings.Error("X12_DELIMITERS", "an ISA delimiter is alphanumeric",
                source, string.Empty, string.Empty, "ISA");
            return null;
        }

        // The fixed ISA text before its segment terminator holds the segment ID and
        // exactly 16 elements.
        string[] isa = text[..(IsaLength - 1)].Split(elementDelimiter);
        if (isa.Length != 17)
        {
            // A wrong element count is only reported; tokenizing goes on, since the delimiters
            // were already read.
            findings.Error("X12_ISA_ELEMENTS", $"ISA has {isa.Length - 1} elements where 16 are required",
                source, string.Empty, string.Empty, "ISA");
        }

        var segments = new List<Segment>();
        // The ISA is split along with the rest, so it becomes segment 1.
        string[] parts = text.Split(segmentTerminator);
        for (int i = 0; i < parts.Length; i++)
        {
            string body = parts[i].Trim(' ', '\r', '\n', '\t');
            if (body.Length == 0)
            {
                continue;
            }
            // Positions count only non-empty segments, so blank text between terminators does not
            // shift later locations.
            segments.Add(new Segment(body.Split(elementDelimiter), segments.Count + 1));
        }
        return new TokenizedFile(segments, new Delimiters(elementDelimiter, subElementDelimiter, segmentTerminator));
    }

    /// <summary>Cheap sniff used by the file-type query: an ISA header and the text "835"
    /// within the first 2000 characters.</summary>
    public static bool LooksLike835(string raw)
    {
        string text = raw.TrimStart(Leading);
        if (!text.StartsWith("ISA", StringComparison.Ordinal))
        {
            return false;
        }
        string head = text.Length > 2000 ? text[..2000] : text;
        // Any "835" in the first 2000 characters counts, including in control numbers or IDs, so
        // this is only a hint.
        return head.Contains("835", StringComparison.Ordinal);
    }
}
