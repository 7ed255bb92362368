using System.Globalization;

namespace BatchBilling.App;

/// <summary>
/// Formatting for money, so a dollar column reads like one. It uses a fixed dollar pattern
/// rather than the machine's locale, so an amount looks the same whatever region Windows is set to.
/// </summary>
internal static class Money
{
  /// <summary>
  /// Group sizes of three with a comma give 1234567.5m as "$1,234,567.50"; two decimal digits means
  /// values are rounded to cents for display only.
  /// </summary>
  private static readonly NumberFormatInfo Dollars = new()
  {
    CurrencySymbol = "$",
    CurrencyDecimalSeparator = ".",
    CurrencyGroupSeparator = ",",
    CurrencyGroupSizes = new[] { 3 },
    CurrencyDecimalDigits = 2,
    CurrencyPositivePattern = 0, // $n
    CurrencyNegativePattern = 1, // -$n
  };

  /// <summary>
  /// Negative amounts come out as "-$12.50" because of pattern 1, not in parentheses as some
  /// locales would show them.
  /// </summary>
  public static string Format(decimal amount) => amount.ToString("C", Dollars);
}
