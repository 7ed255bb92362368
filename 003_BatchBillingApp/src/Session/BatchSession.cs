using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Group;
using BatchBilling.Mapper.Preview;
using BatchBilling.Mapper.Report;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.App.Session;

/// <summary>
/// Everything one batch needs, gathered in one place so the project is visible and so
/// nothing is held in a window. Import → preview that group → generate that group.
/// </summary>
public sealed partial class BatchSession
{
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true, Converters = { new JsonStringEnumConverter() }
  };

  public IReadOnlyList<ImportRow> Rows { get; private set; } = [];
  public ImportMapping? Mapping { get; private set; }
  public BillingProvider? Provider { get; private set; }
  public Payer Payer { get; private set; } = Payer.MinnesotaDhs;
  public string? WorkbookName { get; private set; }
  public bool IsSplitByMonth { get; private set; }
  public BillingMonth? BilledMonth { get; private set; }
  public IReadOnlyList<MonthBatch> Months { get; private set; } = [];
  public IReadOnlyList<BillingMonthSpan> MonthsCovered { get; private set; } = [];
  public ValidationResult? Validation { get; private set; }

  public bool IsValid => Validation?.CanGenerate == true;
  public SubmissionIdentity? Identity => Provider is null ? null : new(Provider.SubmitterId, Payer.Id);
  public bool HasImport => Mapping is not null && WorkbookName is not null;

  public int ClientCount => Months
    .SelectMany(m => m.Batch.Subscribers)
    .Select(s => s.ClientId)
    .Distinct(StringComparer.Ordinal)
    .Count();

  public int ClaimCount => Months.Sum(m => m.Batch.ClaimCount);
  public int LineCount => Months.Sum(m => m.Batch.LineCount);
  public decimal Total => Months.Sum(m => m.Batch.Total);

  /// <summary>Reads the workbook with its saved mapping and validates it.</summary>
  public void Import(string workbookPath, string mapPath, BillingProvider provider,
    MultiDayDecision? askAboutRanges = null, MultiMonthDecision? askAboutMonths = null)
  {
    Mapping = Load<ImportMapping>(mapPath);
    Provider = provider;
    Payer = Payer.MinnesotaDhs;

    using var stream = File.OpenRead(workbookPath);
    Rows = new WorkbookReader().Read(stream, Mapping);
    WorkbookName = Path.GetFileName(workbookPath);
    // A new workbook forgets earlier strikes and earlier output, since the keys belong to the
    // previous rows.
    _excluded.Clear();
    Generated = [];

    // Rows spanning several days are split into one row per day before the month split, so each
    // row that reaches the month step has a single date and falls in exactly one month.
    SplitRows(askAboutRanges);               // before months: a row can't straddle a month
    SplitMonths(askAboutMonths);
    // Validation gets the billed months before anything is grouped, because whether a row lies in
    // the period is still open at this point. Today's date is passed in rather than read inside
    // the validator.
    Validation = new ImportValidator(Mapping, DateOnly.FromDateTime(DateTime.Today))
      .Validate(Rows, BilledMonths());
    // Batches are rebuilt from the current rows and the current strike list, so an import always
    // starts with nothing struck out.
    Reassemble();
  }

  /// <summary>Offers to turn rows that span several days into one row per day.</summary>
  private void SplitRows(MultiDayDecision? ask)
  {
    MultiDayRowsSplit = 0;
    if (ask is null) return;

    var spans = DayExpansion.Spans(Rows);
    if (spans.Count == 0) return;

    // Returning null means the person declined, and the rows stay as read. MultiDayRowsSplit then
    // stays zero.
    var split = ask(spans, DayExpansion.CannotDivideAny(Rows));
    if (split is null) return;

    Rows = DayExpansion.SplitAll(Rows, split.Value);
    // This counts the multi-day rows that were split, not the rows that result from splitting
    // them.
    MultiDayRowsSplit = spans.Count;
  }

  public int MultiDayRowsSplit { get; private set; }

  /// <summary>The months reported on. All of them, or the one named — built from data
  /// before anything is grouped, when whether a row is in the period is still a
  /// question.</summary>
  private IReadOnlyList<BillingMonth> BilledMonths() => IsSplitByMonth
    ? MonthsCovered.Select(m => m.Month).ToList()
    : BilledMonth is { } m ? [m] : [];

  /// <summary>Every claim line, for the Preview window to show and the person to strike out.</summary>
  public IReadOnlyList<PreviewLine> Preview() => (_excluded.Count == 0 ? Months : Batches(withStruck: true))
    .SelectMany(month => month.Batch.Subscribers
      .SelectMany(s => s.Claims.SelectMany(c =>
        c.Lines.Select(l => new PreviewLine(
          Key(s.ClientId, l), s.ClientId, s.Details.LastName, s.Details.FirstName,
          c.ClaimId, l.ServiceDate, l.ProcedureCode, l.Units, l.Charge,
          !_excluded.ContainsKey(Key(s.ClientId, l)), ReasonFor(Key(s.ClientId, l)),
          AgreementNumber: l.PriorAuthorization, Origin: OriginOf(Key(s.ClientId, l))))))
      .OrderBy(l => l.LastName, StringComparer.OrdinalIgnoreCase)
      .ThenBy(l => l.FirstName, StringComparer.OrdinalIgnoreCase)
      .ThenBy(l => l.ServiceDate))
    .ToList();

  /// <summary>Strikes a line out, or puts it back. Everything after flows from this.</summary>
  public void SetIncluded(string lineKey, bool included, StrikeReason reason = StrikeReason.NotServed)
  {
    // Putting a line back removes its reason as well. Striking it again later starts from the
    // reason supplied at that time.
    if (included) _excluded.Remove(lineKey);
    else _excluded[lineKey] = reason;
    Reassemble();
  }

  public void SetReason(string lineKey, StrikeReason reason)
  {
    // Only a line that is already struck can be given a reason, so this call can never strike a
    // line. No reassembly is needed because the batches do not change.
    if (_excluded.ContainsKey(lineKey)) _excluded[lineKey] = reason;
  }

  /// <summary>
  /// An unstruck line reports Manual, so the caller must check inclusion before reading the reason.
  /// </summary>
  public StrikeReason ReasonFor(string lineKey) =>
    _excluded.TryGetValue(lineKey, out var r) ? r : StrikeReason.NotServed;

  public int ExcludedCount => _excluded.Count;

  /// <summary>The files the last generation wrote.</summary>
  public IReadOnlyList<GeneratedFile> Generated { get; private set; } = [];

  /// <summary>Writes one file per reporting month.</summary>
  public IReadOnlyList<GeneratedFile> Generate(string outputDirectory, IControlNumberAllocator allocator, bool isTest = false)
  {
    // Generated is cleared before the checks, so a refused run never leaves the previous run's
    // files listed.
    Generated = [];
    if (Provider is null || Months.Count == 0)
      throw new InvalidOperationException("Nothing imported.");

    // Validation is the one place allowed to say no; everything after trusts it.
    if (!IsValid)
      throw new InvalidOperationException("The batch has not passed validation.");

    Directory.CreateDirectory(outputDirectory);
    var written = new List<GeneratedFile>(Months.Count);
    // Generated points at the list while it fills. If one month throws, the months already written
    // are still reported.
    Generated = written;

    foreach (var month in Months)
      written.Add(Write(month, outputDirectory, allocator, isTest));

    return written;
  }

  private GeneratedFile Write(
    MonthBatch month,
    string outputDirectory,
    IControlNumberAllocator allocator,
    bool isTest)
  {
    // Each month gets its own control numbers, so an interchange id is never repeated.
    var controls = allocator.Reserve(Identity!.Value);
    var constants = new X12Constants();
    var builder = new InterchangeBuilder(constants, Provider!, Payer);

    // Start date is the earliest service date in the month. A month with no lines falls back to
    // its first day, so Min never runs on an empty sequence.
    var parameters = new BatchParameters
    {
      StartDate = month.Batch.Subscribers
        .SelectMany(s => s.Claims)
        .SelectMany(c => c.Lines)
        .Select(l => l.ServiceDate)
        .DefaultIfEmpty(month.Month.FirstDay)
        .Min(),
      BillingDays = 1,
      ControlNumbers = controls,
      GeneratedUtc = DateTime.UtcNow,
      IsTest = isTest
    };

    var file = builder.Build(month.Batch.Subscribers, parameters);
    var path = Path.Combine(OutputLayout.Under(outputDirectory).ClaimFiles(), builder.FileName(parameters));
    File.WriteAllBytes(path, Encoding.ASCII.GetBytes(file));

    // A second copy of the same lines, on a person's desk. A warning is no
    // reason to throw away a file that validated: it is recorded and the
    // file still reports success.
    var (spreadsheet, warning) = WriteReadableCopy(month, path, parameters, constants);
    // Struck days are gathered per month, so the not-billed entries for each claim file name only
    // that month's days.
    var struck = StruckRows(month.Month);
    var (notBilled, notBilledWarning, struckCount) =
      WriteNotBilled(outputDirectory, Path.GetFileName(path), parameters, struck);
    var changes = ChangesIn(month.Month);
    var (changed, changedWarning) = WriteChanges(outputDirectory, Path.GetFileName(path), parameters, changes);
    return new GeneratedFile(month.Month, path, controls, month.Batch, struck,
      spreadsheet, warning, notBilled, notBilledWarning, struckCount, changes, changed, changedWarning);
  }

  /// <summary>
  /// A readable CSV copy of the month, beside the claim file. A failure comes back
  /// as a warning rather than an exception.
  /// </summary>
  private (string? Path, string? Warning) WriteReadableCopy(
    MonthBatch month, string claimFilePath, BatchParameters parameters, X12Constants constants)
  {
    try
    {
      var path = Path.ChangeExtension(claimFilePath, ".csv");
      var csv = BatchCsv.Build(month.Batch.Subscribers, parameters, Provider!, Payer, constants);
      File.WriteAllText(path, csv, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
      return (path, null);
    }
    catch (Exception error)
    {
      return (null, error.Message);
    }
  }

  /// <summary>
  /// The days left out, in the output folder's workbooks folder. Added to rather than
  /// overwritten: a batch that gets corrected and resent, or the same month prepared
  /// first on one day and again on the next, must not lose what it said before.
  /// </summary>
  private (string? Path, string? Warning, int Count) WriteNotBilled(
    string outputDirectory,
    string claimFileName,
    BatchParameters parameters,
    IReadOnlyList<StruckDay> struck)
  {
    // With nothing struck, no workbook is touched and no count is reported.
    if (struck.Count == 0) return (null, null, 0);
    try
    {
      var path = OutputLayout.Under(outputDirectory).WorkbookPath("Not billed.xlsx");
      // The existing log is read into memory and the whole workbook is rewritten, so earlier
      // entries are carried forward rather than replaced.
      var existing = File.Exists(path) ? File.ReadAllBytes(path) : null;
      using var output = new MemoryStream();
      using (var previous = existing is null ? null : new MemoryStream(existing))
        NotBilledWorkbook.Append(previous, output, struck, parameters, claimFileName, WorkbookName);
      File.WriteAllBytes(path, output.ToArray());
      return (path, null, struck.Count);
    }
    catch (Exception error)
    {
      // The count is zero on failure, so the caller never reports days as logged when the log was
      // not written.
      return (null, error.Message, 0);
    }
  }

  /// <summary>Every day struck out in the month, with the reason it was struck.</summary>
  private IReadOnlyList<StruckDay> StruckRows(BillingMonth month) =>
    Mapping is null
      ? new List<StruckDay>()
      : Rows.Select(RowRecordFactory.ToRecord)
        .Where(r => _excluded.ContainsKey(Key(r.ClientId, r.StartDate, r.ProcedureCode)))
        .Where(r => !IsSplitByMonth || month.Covers(r.StartDate))
        .Select(r => new StruckDay(r, ReasonFor(Key(r.ClientId, r.StartDate, r.ProcedureCode))))
        .ToList();

  private void Reassemble()
  {
    if (Mapping is null) return;

    // Struck-off days never reach the batches.
    Months = Batches(withStruck: false);
  }

  /// <summary>The rows grouped by month; with the struck days too for the preview, which shows them unticked.</summary>
  private IReadOnlyList<MonthBatch> Batches(bool withStruck)
  {
    var all = Rows.Select(RowRecordFactory.ToRecord)
      .Where(r => withStruck || !_excluded.ContainsKey(Key(r.ClientId, r.StartDate, r.ProcedureCode)))
      .ToList();

    return IsSplitByMonth
      ? MonthBatches.ByMonth(all)
      : MonthBatches.AsOne(all, BilledMonth);
  }

  private readonly Dictionary<string, StrikeReason> _excluded =
    new(StringComparer.Ordinal);

  private static string Key(string clientId, ServiceLine line)
    => Key(clientId, line.ServiceDate, line.ProcedureCode);

  /// <summary>
  /// A line is identified by client, day and procedure. For example, client A12 on 3 March 2024
  /// with code T1019 gives "A12|20240303|T1019". Two rows with the same client, day and procedure
  /// share a key and are struck or kept together.
  /// </summary>
  private static string Key(string clientId, DateOnly date, string procedure)
    => $"{clientId}|{date:yyyyMMdd}|{procedure}";

  /// <summary>Lets the setup window read a saved mapping without going through Import.</summary>
  public static ImportMapping LoadMapping(string path) => Load<ImportMapping>(path);

  private static T Load<T>(string path)
  {
    var text = File.ReadAllText(path);
    var parsed = JsonSerializer.Deserialize<T>(text, JsonOptions);
    // A file containing only a JSON null is rejected here instead of returning null to the caller.
    return parsed ?? throw new InvalidOperationException($"{Path.GetFileName(path)} is empty.");
  }
}
