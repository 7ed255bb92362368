using System.Globalization;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Preview;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.App.Session;

/// <summary>
/// Corrections and added days: the batch changed on screen, never the workbook. A corrected row
/// keeps the row as it was read, so the correction can be undone and the changes log can say
/// what each value was and is.
/// </summary>
public sealed partial class BatchSession
{
  /// <summary>
  /// The workbook rows that were corrected, as they were read, by their place in Rows. Added days
  /// are always appended after the workbook's rows and only they are ever removed, so a workbook
  /// row keeps its place.
  /// </summary>
  private readonly Dictionary<int, ImportRow> _originals = new();

  /// <summary>The row numbers of the days added here; DayAddition numbers each one apart.</summary>
  private readonly HashSet<int> _added = new();

  /// <summary>Where each changed line came from, by line key, for the preview.</summary>
  private readonly Dictionary<string, RowOrigin> _origins = new(StringComparer.Ordinal);

  /// <summary>
  /// The rows the changes above were made to. An import replaces Rows, and the changes then belong
  /// to rows that are gone.
  /// </summary>
  private IReadOnlyList<ImportRow>? _changedRows;

  /// <summary>
  /// What differs from the workbook: one change per corrected row, naming every field that moved,
  /// and one per added day.
  /// </summary>
  public IReadOnlyList<RowChange> Changes => ReferenceEquals(_changedRows, Rows)
    ? Rows.Select(Change).OfType<RowChange>().ToList()
    : [];

  /// <summary>Whether the line is as the workbook says, corrected here, or a day added here.</summary>
  public RowOrigin OriginOf(string lineKey) =>
    ReferenceEquals(_changedRows, Rows) && _origins.TryGetValue(lineKey, out var origin)
      ? origin
      : RowOrigin.Workbook;

  /// <summary>Strikes several lines out, or puts them back, and reassembles once.</summary>
  public void SetIncluded(IReadOnlyCollection<string> lineKeys, bool included,
    StrikeReason reason = StrikeReason.NotServed)
  {
    foreach (var key in lineKeys)
    {
      if (included) _excluded.Remove(key);
      else _excluded[key] = reason;
    }
    Reassemble();
  }

  /// <summary>
  /// Corrects the one row behind a line. Fields whose meaning is unchanged are passed over, so a
  /// form that sends every field changes only what was typed.
  /// </summary>
  public EditOutcome Edit(string lineKey, IReadOnlyList<KeyValuePair<string, string>> edits)
  {
    ForgetStaleChanges();
    var at = IndexesOf(lineKey);
    if (at.Count == 0) return EditOutcome.No("That line is no longer in the batch.");
    // Rows sharing a key are added together into one claim line, so no one row is that line.
    if (at.Count > 1)
      return EditOutcome.No($"That line is {at.Count} rows of the workbook added together, so it cannot be " +
                            "corrected here. Correct the workbook and import it again.");

    var index = at[0];
    var row = Rows[index];
    var edited = row;
    foreach (var (field, value) in edits)
    {
      var text = value?.Trim() ?? string.Empty;
      if (text == ValueOf(row, field)) continue;
      if (RowEdits.Refuse(field, text) is { } why) return EditOutcome.No(why);
      if (Written(field, text) is not { } written)
        return EditOutcome.No($"\"{text}\" cannot be read as the {field.ToLowerInvariant()}.");
      if (written == ValueOf(row, field)) continue;
      // The end date of a one-day row moves with its service date.
      edited = string.Equals(field, RowEdits.ServiceDateField, StringComparison.OrdinalIgnoreCase)
        && RowEdits.TryDate(written, out var day)
          ? RowEdits.WithServiceDate(edited, day)
          : RowEdits.With(edited, field, written);
    }
    if (ReferenceEquals(edited, row)) return EditOutcome.No("Nothing has been changed.");

    var key = KeyOf(edited);
    if (key != lineKey && IndexesOf(key).Count > 0)
      return EditOutcome.Merges("That client already has a line with that procedure on that day, and the two would " +
                                "become one line on the claim. Correct that line instead, or untick one of them.");

    if (!_added.Contains(row.RowNumber)) _originals.TryAdd(index, row);
    var rows = Rows.ToList();
    rows[index] = edited;
    MoveStrike(lineKey, key);
    Changed(rows);
    return EditOutcome.Done;
  }

  /// <summary>Puts a corrected line back to what the workbook says.</summary>
  public EditOutcome UndoEdit(string lineKey)
  {
    ForgetStaleChanges();
    var index = IndexesOf(lineKey).FirstOrDefault(_originals.ContainsKey, -1);
    if (index < 0) return EditOutcome.No("That line has no correction to undo.");

    var original = _originals[index];
    var key = KeyOf(original);
    if (key != lineKey && IndexesOf(key).Count > 0)
      return EditOutcome.Merges("Another line now stands on the day and procedure this one was corrected from. " +
                                "Change or remove that line first.");

    var rows = Rows.ToList();
    rows[index] = original;
    _originals.Remove(index);
    MoveStrike(lineKey, key);
    Changed(rows);
    return EditOutcome.Done;
  }

  /// <summary>
  /// Adds one day per date from <paramref name="from"/> to <paramref name="to"/>, copied from the
  /// line's row; a day the import already has for that procedure is skipped and said so.
  /// </summary>
  public AddOutcome AddDays(string lineKey, DateOnly from, DateOnly to, int? units = null, decimal? charge = null)
  {
    ForgetStaleChanges();
    if (IndexesOf(lineKey) is not [var template, ..]) return AddOutcome.No("That line is no longer in the batch.");

    var days = DayAddition.Days(new DaysToAdd(Rows[template], from, to, units, charge), Rows);
    if (days.Problem is { } problem) return AddOutcome.No(problem);
    if (days.Count > 0)
    {
      _added.UnionWith(days.Rows.Select(r => r.RowNumber));
      Changed([.. Rows, .. days.Rows]);
    }
    return new AddOutcome(days.Count, days.Total, days.Skipped);
  }

  /// <summary>Takes out a day added here. False when the line is not an added day.</summary>
  public bool RemoveAddedDay(string lineKey)
  {
    ForgetStaleChanges();
    var gone = Rows.Where(r => _added.Contains(r.RowNumber) && KeyOf(r) == lineKey).ToList();
    if (gone.Count == 0) return false;

    foreach (var row in gone) _added.Remove(row.RowNumber);
    // An added day is never given a key another row has, so its strike goes with it.
    _excluded.Remove(lineKey);
    Changed(Rows.Where(r => !gone.Contains(r)).ToList());
    return true;
  }

  private void ForgetStaleChanges()
  {
    if (ReferenceEquals(_changedRows, Rows)) return;
    _originals.Clear();
    _added.Clear();
    _origins.Clear();
  }

  /// <summary>Takes the changed rows in and checks and assembles the batch again from them.</summary>
  private void Changed(List<ImportRow> rows)
  {
    Rows = rows;
    _changedRows = rows;
    // A row corrected back to what it was is a workbook row again.
    foreach (var index in _originals.Keys.Where(i => Moved(_originals[i], rows[i]).Count == 0).ToList())
      _originals.Remove(index);

    _origins.Clear();
    foreach (var index in _originals.Keys) _origins[KeyOf(rows[index])] = RowOrigin.Edited;
    foreach (var row in rows.Where(r => _added.Contains(r.RowNumber))) _origins[KeyOf(row)] = RowOrigin.Added;

    // The rows are no longer the ones validated, so they are checked again before anything trusts them.
    if (Mapping is not null)
      Validation = new ImportValidator(Mapping, DateOnly.FromDateTime(DateTime.Today)).Validate(Rows, BilledMonths());
    Reassemble();
  }

  private RowChange? Change(ImportRow row, int index)
  {
    if (_added.Contains(row.RowNumber))
      return Described(RowChangeKind.Added, row, ChargeRule.ChargeField, string.Empty,
        ValueOf(row, ChargeRule.ChargeField));
    if (!_originals.TryGetValue(index, out var was)) return null;

    var moved = Moved(was, row);
    return moved.Count == 0
      ? null
      : Described(RowChangeKind.Edited, row, string.Join(", ", moved),
        string.Join(", ", moved.Select(f => ValueOf(was, f))),
        string.Join(", ", moved.Select(f => ValueOf(row, f))));
  }

  private static RowChange Described(RowChangeKind kind, ImportRow row, string field, string from, string to)
  {
    var r = RowRecordFactory.ToRecord(row);
    return new RowChange(kind, row.RowNumber, r.ClientId, r.LastName + ", " + r.FirstName,
      r.StartDate, r.ProcedureCode, field, from, to);
  }

  private static List<string> Moved(ImportRow was, ImportRow now) =>
    RowEdits.Editable.Where(f => ValueOf(was, f) != ValueOf(now, f)).ToList();

  /// <summary>A field as the batch reads it, written the way RowEdits writes it.</summary>
  private static string ValueOf(ImportRow row, string field)
  {
    if (string.Equals(field, RowEdits.ServiceDateField, StringComparison.OrdinalIgnoreCase))
      return RowEdits.DateText(RowRecordFactory.ToRecord(row).StartDate);
    if (string.Equals(field, ChargeRule.UnitsField, StringComparison.OrdinalIgnoreCase))
      return RowEdits.CountText(ChargeRule.Units(row));
    if (string.Equals(field, ChargeRule.ChargeField, StringComparison.OrdinalIgnoreCase))
      return RowEdits.MoneyText(ChargeRule.Of(row));
    return row[field].Trim();
  }

  /// <summary>Typed text as it is written into the row, or null when it cannot be read.</summary>
  private static string? Written(string field, string text)
  {
    if (string.Equals(field, RowEdits.ServiceDateField, StringComparison.OrdinalIgnoreCase))
      return RowEdits.TryDate(text, out var day) ? RowEdits.DateText(day) : null;
    if (string.Equals(field, ChargeRule.UnitsField, StringComparison.OrdinalIgnoreCase))
      return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var units) && units > 0
        ? RowEdits.CountText(units) : null;
    if (string.Equals(field, ChargeRule.ChargeField, StringComparison.OrdinalIgnoreCase))
      return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var charge) && charge >= 0
        ? RowEdits.MoneyText(charge) : null;
    return text;
  }

  private void MoveStrike(string from, string to)
  {
    if (from != to && _excluded.Remove(from, out var reason)) _excluded[to] = reason;
  }

  private List<int> IndexesOf(string lineKey) =>
    Enumerable.Range(0, Rows.Count).Where(i => KeyOf(Rows[i]) == lineKey).ToList();

  private static string KeyOf(ImportRow row)
  {
    var r = RowRecordFactory.ToRecord(row);
    return Key(r.ClientId, r.StartDate, r.ProcedureCode);
  }
}
