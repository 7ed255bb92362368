using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace BatchBilling.Remit.X12;
/// <summary>
/// Pure readers shared by the X12 interpreters.
///
/// Malformed data comes back as null or an empty value rather than an
/// exception, so one interpreter can serve both valid and broken documents.
/// </summary>
public static class Elements
{
    /// <summary>
    /// Parse a numeric element into its value, returning null where
    /// it cannot be parsed rather than throwing.
    /// </summary>
    public static decimal? ToDecimal(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        // NumberStyles.Float accepts a leading sign, a decimal point and an exponent, so "-12.50"
        // and "1E2" parse, while thousands separators like "1,000" do not. InvariantCulture keeps
        // "." as the decimal mark whatever the machine's locale.
        return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;
    }
    /// <summary>
    /// Dated segments (DTM02, DTP03) arrive as a fixed eight-digit
    /// CCYYMMDD string. Anything else is treated as absent.
    /// </summary>
    public static DateOnly? ToDate(string value)
    {
        // The length and all-digit checks reject strings such as "2024-1-5" or " 20240105" before
        // parsing. TryParseExact then rejects impossible dates like "20240231", so every malformed
        // value comes back as null.
        return string.IsNullOrEmpty(value) || value.Length != 8 || !value.All(char.IsDigit) ? null : DateOnly.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : null;
    }
    /// <summary>
    /// Build a person name from an NM1. Entity type qualifier 2 in NM102 is
    /// a non-person entity, where the single value in NM103 is the whole
    /// name.
    /// </summary>
    public static PersonName Name(Segment nm1)
    {
        if (nm1 == null)
        {
            return PersonName.Empty;
        }
        var last = nm1.Element(3);
        var first = nm1.Element(4);
        var middle = nm1.Element(5);
        var suffix = nm1.Element(7);
        // For a non-person entity only NM103 is used as the display value. Otherwise the non-empty
        // parts are joined with single spaces, so a missing middle name leaves no double space:
        // "JANE", "", "DOE", "JR" gives "JANE DOE JR".
        var display = nm1.Element(2) == "2"
            ? last
            : string.Join(' ',
                new string[] { first, middle, last, suffix }
                    .Where(p => p.Length > 0));
        // NM108 and NM109 are passed through unchanged alongside the name parts.
        return new PersonName(last,first,middle,suffix,nm1.Element(8),nm1.Element(9),display);
    }
    /// <summary>
    /// Read every reason-code and amount triple in a CAS segment.
    /// </summary>
    public static IReadOnlyList<Adjustment> Adjustments(Segment segment)
    {
        var group = segment.Element(1);
        var adjustments = new List<Adjustment>();
        // A CAS segment repeats reason, amount and quantity in groups of three starting at element
        // 2. With segment length 8 the loop reads triples at elements 2, 5 and 8, and the triple
        // at 8 reads its amount and quantity from elements 9 and 10.
        for (var i = 2; i < segment.Length; i += 3)
        {
            var reason = segment.Element(i);
            var amount = ToDecimal(segment.Element(i + 1));
            var quantity = ToDecimal(segment.Element(i + 2));
            // A triple with neither a reason nor a parseable amount is skipped as unused. A reason
            // with an unparseable amount is still kept.
            if (reason.Length == 0 && !amount.HasValue)
            {
                continue;
            }
            // The amount defaults to 0 when unparseable, while the quantity stays null when
            // absent.
            adjustments.Add(new Adjustment(group, reason, amount ?? 0, quantity));
        }
        return adjustments;
    }
}
