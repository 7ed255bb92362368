using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using BatchBilling.App.Session;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Preview;

namespace BatchBilling.App;

/// <summary>
/// Correcting one line of the open batch.
///
/// The change is keyed on the client, the service date and the procedure, not on the
/// figures being replaced, so correcting a charge of £262.50 to £186.75 leaves the same
/// key. What it does not do is touch the spreadsheet; that is said on the window.
/// </summary>
public partial class EditLineWindow : Window
{
    private readonly PreviewLine _line;
    private readonly Func<IReadOnlyList<KeyValuePair<string, string>>, EditOutcome> _apply;

    /// <summary>True when the correction was made.</summary>
    public bool Corrected { get; private set; }

    /// <summary>The line's key once the correction has been made.</summary>
    public string Key { get; private set; }

    public EditLineWindow(PreviewLine line, Func<IReadOnlyList<KeyValuePair<string, string>>, EditOutcome> apply)
    {
        ArgumentNullException.ThrowIfNull(line);
        InitializeComponent();

        // _line must be assigned before the boxes are filled, because setting their text fires
        // OnTextChanged, and Describe reads _line.
        _line = line;
        _apply = apply;
        Key = line.Key;

        Headline.Text = $"{line.Name} — {line.ServiceDate:dd MMM yyyy}";
        // The date goes in at midnight; Day() takes only its date part back.
        DayBox.SelectedDate = line.ServiceDate.ToDateTime(TimeOnly.MinValue);
        UnitsBox.Text = line.Units.ToString(CultureInfo.InvariantCulture);
        ChargeBox.Text = RowEdits.MoneyText(line.Charge);
        ProcedureBox.Text = line.ProcedureCode;
        AgreementBox.Text = line.AgreementNumber ?? string.Empty;

        Describe();
    }

    /// <summary>
    /// What the operator has asked for, as the sheet's own fields. The date is sent empty
    /// when none is chosen.
    /// </summary>
    private List<KeyValuePair<string, string>> Edits()
    {
        // The keys are the sheet's own column names; the agreement number goes under "Prior
        // Authorization Number".
        return
        [
            new("Service Date", Day() is { } day ? RowEdits.DateText(day) : null),
            new("Units", UnitsBox.Text),
            new("Charge", ChargeBox.Text),
            new("Procedure Code", ProcedureBox.Text),
            new("Prior Authorization Number", AgreementBox.Text),
        ];
    }

    private DateOnly? Day() =>
        DayBox.SelectedDate is { } chosen ? DateOnly.FromDateTime(chosen.Date) : null;

    private void OnDayChanged(object sender, DatePickerSelectedValueChangedEventArgs e) => Describe();

    private void OnTextChanged(object sender, TextChangedEventArgs e) => Describe();

    /// <summary>
    /// The line as it would stand if saved, beside the line itself, so the operator sees what
    /// is changing before they commit to it.
    /// </summary>
    private void Describe()
    {
        // A failed save turns the note red; the next edit resets it to black so the preview does
        // not look like an error.
        NoteText.Foreground = Brushes.Black;

        string units = UnitsBox.Text?.Trim() ?? string.Empty;
        string charge = ChargeBox.Text?.Trim() ?? string.Empty;

        string before = $"{_line.Units} unit(s), {Money.Format(_line.Charge)}, {_line.ServiceDate:dd MMM yyyy}, {_line.ProcedureCode}";
        // A charge that is not yet a number previews as zero money rather than as the text typed.
        string after = $"{(units.Length == 0 ? "—" : units)} unit(s), {(charge.Length == 0 ? "—" : Money.Format(Amount(charge)))}, {Day()?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? "—"}, {(ProcedureBox.Text?.Trim() is { Length: > 0 } code ? code : "—")}";

        // This is a text comparison. Units are not parsed, so "2" and "2.0" count as a change. The
        // agreement number is not previewed, so changing only it still reads "Nothing has been
        // changed yet".
        NoteText.Text = before == after
            ? $"This line bills {before}. Nothing has been changed yet."
            : $"{before}\nbecomes\n{after}";
    }

    /// <summary>
    /// The amount read locale-independently, falling back to zero when the text is not yet
    /// a number, so the preview never throws mid-typing.
    /// </summary>
    private static decimal Amount(string text) =>
        decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amount) ? amount : 0m;

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // All five fields are sent every time, including ones the operator did not change.
        EditOutcome outcome = _apply(Edits());

        if (!outcome.Applied)
        {
            NoteText.Foreground = Brushes.Firebrick;
            NoteText.Text = outcome.Problem ?? "That correction could not be made.";
            return;
        }

        // The key falls back to the old one when the date or procedure is empty. Otherwise it is
        // client|yyyyMMdd|procedure.
        Corrected = true;

        // A date or procedure correction changes the key; a units or charge one does not.
        Key = Day() is { } day && ProcedureBox.Text?.Trim() is { Length: > 0 } procedure
            ? $"{_line.ClientId}|{day:yyyyMMdd}|{procedure}"
            : _line.Key;

        Close(true);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
