using System;
using System.Collections.Generic;
using System.IO;
using BatchBilling.Remit.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace BatchBilling.App.Session
{
    // The PDF reading seam: each page's letters become glyphs, and the Remit's page
    // rebuilder turns them back into lines of text, one list per page.

    public static class PdfPages
    {
        public static IReadOnlyList<IReadOnlyList<string>> Read(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            using var document = PdfDocument.Open(stream);
            var pages = new List<IReadOnlyList<string>>();
            foreach (Page page in document.GetPages())
            {
                // One list per page, in document order, so page indexes line up with the PDF's.
                pages.Add(PageLines.Rebuild(Glyphs(page), Rotation(page)));
            }
            return pages;
        }

        private static IReadOnlyList<Glyph> Glyphs(Page page)
        {
            // PdfPig's origin is bottom-left; ours is top-left. Flip once, here.
            var height = page.Height;
            var glyphs = new List<Glyph>();
            foreach (Letter letter in page.Letters)
            {
                // Letters with no text give no glyph.
                if (letter.Value.Length == 0)
                {
                    continue;
                }
                var x = letter.Location.X;
                // For example, on a page 792 high a letter at Y 700 lands at 92 from the top.
                var y = height - letter.Location.Y;
                foreach (var c in letter.Value)
                {
                    // Whitespace characters are dropped; the rebuilder is handed only visible
                    // characters, all at the letter's one position.
                    if (!char.IsWhiteSpace(c))
                    {
                        glyphs.Add(new Glyph(c, x, y));
                    }
                }
            }
            return glyphs;
        }

        private static int Rotation(Page page)
        {
            // Normalises to 0..359: -90 becomes 270 and 450 becomes 90.
            var r = page.Rotation.Value % 360;
            return r < 0 ? r + 360 : r;
        }
    }
}
