namespace BatchBilling.Remit.Pdf;

/// <summary>
/// Characters come out of the content stream already in reading order. On a page that has
/// rotated the artwork the text lays its rows along the page's <EM>other</EM> axis: at 90°
/// every row shares an X and the rows step along Y, so sorting by Y again scatters the columns
/// back together — which is precisely the "grid but flat" trap. The rows are whatever stays
/// constant along the reading direction, so that is what this rebuilds them along.
/// </summary>
public static class PageLines
{
    // Characters on one row are within a glyph height of each other.
    private const double LineTolerance = 1.5;

    // Fall back to six points a character when a page's spacing cannot be measured.
    private const double DefaultPitch = 6.0;

    /// <summary>
    /// Returns one string per text row, top row first, with interior blanks rebuilt from the column
    /// grid and trailing blanks trimmed.
    /// </summary>
    public static IReadOnlyList<string> Rebuild(IReadOnlyList<Glyph> glyphs, int rotation)
    {
        ArgumentNullException.ThrowIfNull(glyphs);

        // Whitespace glyphs are dropped because spacing is rebuilt from positions; a page of only
        // whitespace yields no rows.
        List<Glyph> characters = glyphs.Where(g => !char.IsWhiteSpace(g.Text)).ToList();
        if (characters.Count == 0) return [];

        bool sideways = rotation is 90 or 270;

        // The coordinate a row shares, and the one its characters are laid out along.
        double LineCoordinate(Glyph g) => sideways ? g.X : g.Y;
        double ColumnCoordinate(Glyph g) => sideways ? g.Y : g.X;

        // Each glyph is compared with the previous one, not the row's first, so small steps under
        // tolerance chain into one row.
        List<List<Glyph>> lines = Cluster(characters, LineCoordinate);
        // Pitch and origin are measured over the whole page, not per row, so every row shares one
        // column grid.
        List<double> positions = characters.Select(ColumnCoordinate).Order().ToList();
        double pitch = Pitch(positions);
        double origin = positions[0];

        // A page rotated by 90° reads its rows in descending order.
        bool reversed = rotation == 90;
        // Only 90 reads descending; 0, 180 and 270 all read ascending.
        List<List<Glyph>> ordered = (reversed
            ? lines.OrderByDescending(l => LineCoordinate(l[0]))
            : lines.OrderBy(l => LineCoordinate(l[0]))).ToList();

        List<string> rows = [];
        foreach (List<Glyph> line in ordered)
        {
            Dictionary<int, char> cells = [];
            foreach (Glyph g in line)
            {
                // With origin 72 and pitch 6, a glyph at 90 lands in cell (90 - 72) / 6 = 3. Two
                // glyphs rounding to the same cell keep the later one.
                cells[(int)Math.Round((ColumnCoordinate(g) - origin) / pitch, MidpointRounding.ToEven)] = g.Text;
            }
            // Every cluster holds at least one glyph, so cells is never empty here.
            int width = cells.Keys.Max() + 1;
            char[] row = new char[width];
            for (int i = 0; i < width; i++) row[i] = cells.TryGetValue(i, out char c) ? c : ' ';
            rows.Add(new string(row).TrimEnd());
        }
        return rows;
    }

    /// <summary>Group characters whose Y (or X, on a rotated page) agree within tolerance.</summary>
    private static List<List<Glyph>> Cluster(List<Glyph> characters, Func<Glyph, double> axis)
    {
        List<Glyph> sorted = characters.OrderBy(axis).ToList();
        List<List<Glyph>> lines = [];
        double? current = null;
        foreach (Glyph g in sorted)
        {
            if (current is null || Math.Abs(axis(g) - current.Value) > LineTolerance)
                lines.Add([g]);
            else
                lines[^1].Add(g);
            current = axis(g);
        }
        return lines;
    }

    /// <summary>
    /// Column spacing is the commonest gap between two adjacent character positions on a page,
    /// rounded to 0.1pt; between equally common gaps the smaller one wins.
    /// </summary>
    private static double Pitch(List<double> positions)
    {
        Dictionary<double, int> gaps = [];
        for (int i = 1; i < positions.Count; i++)
        {
            double gap = positions[i] - positions[i - 1];
            // Gaps of 2pt or less and 12pt or more never vote.
            if (gap <= 2.0 || gap >= 12.0) continue;  // same column, or a gap between words
            double rounded = Math.Round(gap, 1);
            gaps[rounded] = gaps.TryGetValue(rounded, out int seen) ? seen + 1 : 1;
        }
        // With no gap inside the range, such as a single column, the default pitch applies.
        return gaps.Count == 0
            ? DefaultPitch
            : gaps.OrderByDescending(g => g.Value).ThenBy(g => g.Key).First().Key;
    }
}
