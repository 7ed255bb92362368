/*
 * Holds one calendar month, checks whether a date falls in it, and derives its first and last days
 * and its invariant-culture labels.
 */
using System.Globalization;

namespace BatchBilling.Mapper.Validate;

public readonly record struct BillingMonth(int Year, int Month)
{
    public static BillingMonth Of(DateOnly date) => new(date.Year, date.Month);

    public bool Covers(DateOnly date) => date.Year == Year && date.Month == Month;

    public DateOnly FirstDay => new(Year, Month, 1);

    /// <summary>
    /// DaysInMonth accounts for leap years: February 2024 ends on the 29th.
    /// </summary>
    public DateOnly LastDay => new(Year, Month, DateTime.DaysInMonth(Year, Month));

    public string Label => FirstDay.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    public string Key => FirstDay.ToString("yyyy-MM", CultureInfo.InvariantCulture);
}
