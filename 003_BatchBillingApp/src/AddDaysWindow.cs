/*
 * A dialog that collects a first and last day, plus optional units and charge, for copying one
 * preview line onto new days, and hands them to the caller's apply delegate. The window only
 * checks what was typed; the delegate decides what is added and answers with an AddOutcome.
 * Outcome is set only when that answer reports Applied, so the caller reads it after the window
 * closes to learn whether anything changed. Any refusal, from the form or from the delegate,
 * replaces the explanation in the note and turns it red.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BatchBilling.App.Session;
using BatchBilling.Mapper.Preview;

namespace BatchBilling.App;

/// <summary>
/// Adding days to the open batch, copied from one line: the first and last day, and the units and
/// charge when they differ from that line's. Like a correction, it changes the batch, not the
/// spreadsheet.
/// </summary>
public sealed class AddDaysWindow : Window
{
    /// <summary>
    /// Called with the first day, the last day, and units and charge, where null means keep the
    /// template line's own value; the two days are passed in the order chosen.
    /// </summary>
    private readonly Func<DateOnly, DateOnly, int?, decimal?, AddOutcome> _apply;
    private readonly CalendarDatePicker _from = new() { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CalendarDatePicker _to = new() { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _units = new() { Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _charge = new() { Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>What the add did, once days were added; null when the window was cancelled.</summary>
    public AddOutcome? Outcome { get; private set; }

    public AddDaysWindow(PreviewLine template, Func<DateOnly, DateOnly, int?, decimal?, AddOutcome> apply)
    {
        // The template fills the defaults, the watermarks and the wording, so it is required.
        ArgumentNullException.ThrowIfNull(template);
        _apply = apply;

        Title = "Batch Billing — add days";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The day after the line is the likeliest one missing.
        var next = template.ServiceDate.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Both pickers start on the same day, so accepting them unchanged asks for one day: a line
        // dated 14 Mar gives 15 Mar to 15 Mar.
        _from.SelectedDate = next;
        _to.SelectedDate = next;
        // Blank boxes keep the line's own units and charge; the watermark says what they are.
        _units.Watermark = template.Units.ToString(CultureInfo.InvariantCulture);
        _charge.Watermark = Money.Format(template.Charge);
        _note.Text = $"Each day is a copy of {template.Name}'s {template.ProcedureCode} on {template.ServiceDate:dd MMM yyyy}. " +
                     "Leave units and charge blank to keep that line's. A day this import already has is not added again.";

        // IsDefault lets Enter save, and IsCancel lets Escape close the window with Outcome still
        // null.
        var save = new Button { Content = "Add the days", Padding = new Thickness(18, 6), IsDefault = true };
        save.Click += OnSave;
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(18, 6), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        cancel.Click += (_, _) => Close();

        // Labels sit in a 150-wide column and the inputs fill the rest, one auto-height row per
        // field.
        var form = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("150,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            Margin = new Thickness(0, 16, 0, 0),
        };
        Field(form, 0, "First day", _from);
        Field(form, 1, "Last day", _to);
        Field(form, 2, "Units", _units);
        Field(form, 3, "Charge", _charge);

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                new TextBlock { Text = $"{template.Name} — add days", FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                form,
                new Border { Margin = new Thickness(0, 20, 0, 0), Padding = new Thickness(12), Background = Brushes.WhiteSmoke, Child = _note },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 20, 0, 0),
                    Children = { save, cancel },
                },
            },
        };
    }

    /// <summary>
    /// Puts the label in column 0 and the box in column 1 of the row; the first row gets no top gap
    /// and later rows 12, and the label copies the box's margin so the two line up.
    /// </summary>
    private static void Field(Grid form, int row, string label, Control box)
    {
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(text, row);
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        box.Margin = new Thickness(0, row == 0 ? 0 : 12, 0, 0);
        text.Margin = box.Margin;
        form.Children.Add(text);
        form.Children.Add(box);
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        // A cleared picker stops here, before the delegate is called.
        if (_from.SelectedDate is not { } from || _to.SelectedDate is not { } to)
        {
            Refused("Choose the first and the last day.");
            return;
        }

        int? units = null;
        if (!string.IsNullOrWhiteSpace(_units.Text))
        {
            // Whole numbers only, read invariantly after trimming: " 3 " gives 3, while "0", "-1"
            // and "2.5" are refused.
            if (!int.TryParse(_units.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var typed) || typed < 1)
            {
                Refused("Units must be a whole number of at least 1, or blank to keep the line's.");
                return;
            }
            units = typed;
        }

        decimal? charge = null;
        if (!string.IsNullOrWhiteSpace(_charge.Text))
        {
            // Leading dollar signs are stripped and NumberStyles.Number accepts thousands
            // separators, so "$1,186.75" gives 1186.75; zero is accepted, a negative amount is
            // not.
            if (!decimal.TryParse(_charge.Text.Trim().TrimStart('$'), NumberStyles.Number, CultureInfo.InvariantCulture, out var typed) || typed < 0)
            {
                Refused("The charge must be an amount such as 186.75, or blank to keep the line's.");
                return;
            }
            charge = typed;
        }

        // The time of day from the pickers is dropped.
        var outcome = _apply(DateOnly.FromDateTime(from.Date), DateOnly.FromDateTime(to.Date), units, charge);
        if (!outcome.Applied)
        {
            // Nothing was added: a refusal, or every day was already there.
            Refused(outcome.Problem ?? string.Join(" ", outcome.Skipped.Select(s => s.Reason)));
            return;
        }

        // Set before Close, so the caller sees it as soon as the window has closed.
        Outcome = outcome;
        Close();
    }

    private void Refused(string why)
    {
        // Nothing resets the colour, so the note stays red after the first refusal.
        _note.Foreground = Brushes.Firebrick;
        _note.Text = why;
    }
}
