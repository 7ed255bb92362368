using System.Globalization;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Report;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.App.Session;

/// <summary>Where the days billed come from: this month's workbook, or the register kept in Batch Billing.</summary>
public enum BillingSource
{
  Workbook,
  Register
}

/// <summary>
/// The answer to a workbook that has days in several months: one claim file per month, or
/// everything billed as the one <see cref="Month"/>.
/// </summary>
public sealed record MonthSplit(bool ByMonth, BillingMonth? Month = null);

/// <summary>The register import, the month step, and how a row is named on the problems list.</summary>
public sealed partial class BatchSession
{
  /// <summary>The register month last imported; null once a workbook is imported.</summary>
  private RegisterBatch? _register;

  /// <summary>True when the rows came from the register rather than a workbook.</summary>
  public bool IsFromRegister => _register is not null;

  /// <summary>
  /// Where a row is, in words a person can find it by: the client and day for a register row,
  /// the spreadsheet row for a workbook's.
  /// </summary>
  public string DescribeRow(int rowNumber) =>
    _register is not null && _register.Labels.TryGetValue(rowNumber, out var label)
      ? label
      : "Row " + rowNumber.ToString(CultureInfo.InvariantCulture);

  /// <summary>
  /// Bills one month from the register: the rows the register gives are checked with the map
  /// and assembled as a workbook's would be, under that one month.
  /// </summary>
  public void Import(RegisterBatch register, BillingMonth month, string mapPath, BillingProvider provider)
  {
    Mapping = Load<ImportMapping>(mapPath);
    Provider = provider;
    Payer = Payer.MinnesotaDhs;

    Rows = register.Rows;
    _register = register;
    WorkbookName = "Clients and agreements, " + month.Label;
    // As with a workbook, a new import forgets earlier strikes and earlier output.
    _excluded.Clear();
    Generated = [];

    // The register gives one row per day, all inside the month asked for.
    MultiDayRowsSplit = 0;
    IsSplitByMonth = false;
    BilledMonth = month;
    MonthsCovered = MonthSpans(Rows).Months;

    Validation = new ImportValidator(Mapping, DateOnly.FromDateTime(DateTime.Today))
      .Validate(Rows, BilledMonths());
    Reassemble();
  }

  /// <summary>
  /// Decides which months the workbook's rows are billed under. One month is billed as it is;
  /// with several, the person is asked, and without an answer each month gets its own file.
  /// </summary>
  private void SplitMonths(MultiMonthDecision? ask)
  {
    // Only a workbook import comes through here, so the rows are no longer the register's.
    _register = null;

    var (months, undated) = MonthSpans(Rows);
    MonthsCovered = months;
    IsSplitByMonth = false;
    BilledMonth = months.Count == 1 ? months[0].Month : null;
    if (months.Count < 2) return;

    var answer = ask?.Invoke(months, undated) ?? new MonthSplit(ByMonth: true);
    IsSplitByMonth = answer.ByMonth;
    // Billed as one month without naming it, the latest month is the one billed.
    BilledMonth = answer.ByMonth ? null : answer.Month ?? months[^1].Month;
  }

  /// <summary>
  /// The months the rows fall in, oldest first, and the numbers of the rows whose service date
  /// cannot be read.
  /// </summary>
  private static (IReadOnlyList<BillingMonthSpan> Months, IReadOnlyList<int> Undated) MonthSpans(IReadOnlyList<ImportRow> rows)
  {
    var records = rows.Select(RowRecordFactory.ToRecord).ToList();
    // An unreadable date comes back as the default date, so such rows belong to no month.
    var months = records
      .Where(r => r.StartDate != default)
      .GroupBy(r => BillingMonth.Of(r.StartDate))
      .OrderBy(g => g.Key.FirstDay)
      .Select(g => new BillingMonthSpan(g.Key, g.Count(),
        g.Select(r => r.ClientId).Distinct(StringComparer.Ordinal).Count(),
        g.Sum(r => r.Units), g.Sum(r => r.Charge), g.Min(r => r.StartDate), g.Max(r => r.StartDate)))
      .ToList();
    var undated = records.Where(r => r.StartDate == default).Select(r => r.RowNumber).ToList();
    return (months, undated);
  }

  /// <summary>The changes made in the preview to the month's days.</summary>
  private IReadOnlyList<RowChange> ChangesIn(BillingMonth month) =>
    Changes.Where(c => !IsSplitByMonth || month.Covers(c.Day)).ToList();

  /// <summary>
  /// The changes made in the preview, added to the changes workbook beside the not-billed log.
  /// A failure comes back as a warning; the claim file is already written.
  /// </summary>
  private (string? Path, string? Warning) WriteChanges(
    string outputDirectory,
    string claimFileName,
    BatchParameters parameters,
    IReadOnlyList<RowChange> changes)
  {
    if (changes.Count == 0) return (null, null);
    try
    {
      var path = OutputLayout.Under(outputDirectory).WorkbookPath(ChangesWorkbook.FileName);
      var existing = File.Exists(path) ? File.ReadAllBytes(path) : null;
      using var output = new MemoryStream();
      using (var previous = existing is null ? null : new MemoryStream(existing))
        ChangesWorkbook.Append(previous, output, changes, parameters, claimFileName, WorkbookName ?? string.Empty);
      File.WriteAllBytes(path, output.ToArray());
      return (path, null);
    }
    catch (Exception error)
    {
      return (null, error.Message);
    }
  }
}
