using System.Globalization;

namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// How a visit's charge is worked out: the stated total when the row carries one, otherwise
/// the unit rate times the units.
/// </summary>
public static class ChargeRule
{
    public const string ChargeField = "Charge";
    public const string UnitRateField = "Unit Rate";
    public const string UnitsField = "Units";

    /// <summary>The stated total when there is one, else the rate times the quantity, else nothing.</summary>
    public static decimal Of(ImportRow row)
    {
        // A stated total wins over rate times units, even when both are present.
        if (row.Has(ChargeField))
            return Money(row[ChargeField]);
        // A row with neither a total nor a rate is charged zero.
        if (!row.Has(UnitRateField))
            return 0m;

        // With a rate of 12.50 and 4 units the charge is 50.00.
        return Money(row[UnitRateField]) * Units(row);
    }

    public static bool IsStated(ImportRow row)
        => row.Has(ChargeField) || row.Has(UnitRateField);

    public static decimal? RateOf(ImportRow row)
        => row.Has(UnitRateField) ? Money(row[UnitRateField]) : null;

    /// <summary>
    /// A missing or unreadable units value counts as one unit, so a stated rate is never multiplied
    /// by zero.
    /// </summary>
    public static int Units(ImportRow row)
        => int.TryParse(row[UnitsField], NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 1;

    /// <summary>
    /// Unreadable money text becomes zero rather than failing the row.
    /// </summary>
    private static decimal Money(string value)
        => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
}
