using System.Globalization;

namespace BatchBilling.App;

/// <summary>
/// Renders a  dollar amount the way the report shows it: "$3.36", never the
/// red "($3.36)" that a money-going-out negative gets — in the Clients table a
/// contractor result is a payable, not a loss. One format for every money
/// figure in the app keeps the screens telling the same story.
/// </summary>
public static class Money
{
    /// <summary>
    /// The pattern is fixed here, not taken from the user's culture, so a figure reads "$1,234.50"
    /// on every machine whatever the regional settings say.
    /// </summary>
    private static readonly NumberFormatInfo Dollars = new()
    {
        CurrencySymbol       = "$",
        CurrencyDecimalSeparator = ".",
        CurrencyGroupSeparator   = ",",
        CurrencyGroupSizes       = [3],
        CurrencyDecimalDigits    = 2,
        CurrencyPositivePattern  = 0,   // $1.00
        CurrencyNegativePattern  = 1,   // -$1.00 — a number typed into a cell
    };

    /// <summary>
    /// Amounts round to two decimals on display only; the stored decimal keeps full precision, so
    /// 3.355 shows as "$3.36".
    /// </summary>
    public static string Format(decimal amount) => amount.ToString("C", Dollars);
}
