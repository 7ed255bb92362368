using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BatchBilling.Mapper.Ingest;

namespace BatchBilling.App;

// Surfaces the rows that cover more than one service day and asks the user to
// decide how they bill. The window itself never splits a row — it only reports
// the decision.
public partial class MultiDayWindow : Window
{
    /// <summary>
    /// Null means the user stopped the batch; otherwise the caller applies this split to every
    /// listed row.
    /// </summary>
    public DaySplit? Choice { get; private set; }

    public MultiDayWindow(IReadOnlyList<MultiDayRow> spans, IReadOnlyList<DaySplitRefusal> refusals)
    {
        InitializeComponent();
        // Cap to the working area rather than guessing a height: XAML elements
        // are DIPs, Screen.WorkingArea is physical pixels, so the height is
        // divided by the scale factor. Fall back to the primary screen.
        Opened += (_, _) =>
        {
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen is not null)
                MaxHeight = screen.WorkingArea.Height / screen.Scaling;
        };

        var totalDays = spans.Sum(s => s.Days);
        var perDayTotal = spans.Sum(s => s.PerDayTotal);
        var acrossTotal = spans.Sum(s => s.AcrossTheSpanTotal);
        // With one row, the wording names that row and its days. With several, it speaks of totals
        // across all of them.
        var single = spans.Count == 1;

        ChoicePrompt.Text = single ? "How should this row be billed?" : "How should these rows be billed?";
        Headline.Text = single
            ? $"Row {spans[0].RowNumber} covers {spans[0].Days} days, {Day(spans[0].Start)} to {Day(spans[0].End)}."
            : $"{spans.Count} rows cover more than one day — {totalDays} service days between them.";

        SpanGrid.ItemsSource = spans.Select(s => new
        {
            s.RowNumber,
            From = Day(s.Start),
            To = Day(s.End),
            s.Days,
            s.Units,
            Charge = Money.Format(s.Charge),
        }).ToList();

        PerDayText.Text = single ? "Bill each day the amount on the row" : "Bill each day the amount on its own row";
        PerDayDetail.Text = single
            ? $"{spans[0].Days} days at {Money.Format(spans[0].Charge)} — this batch would total {Money.Format(perDayTotal)}"
            : $"{totalDays} days in total — these rows would come to {Money.Format(perDayTotal)}";

        AcrossText.Text = single ? "Divide the row across its days" : "Divide each row across its own days";
        AcrossDetail.Text = single
            ? $"The total stays {Money.Format(acrossTotal)} — about {Money.Format(decimal.Round(acrossTotal / spans[0].Days, 2))} a day"
            : $"The totals do not change — these rows stay at {Money.Format(acrossTotal)}";

        // When a row cannot be divided across its days, billing each day is the
        // only split on offer, so there is nothing to choose: one line, one button
        // that does it, and Leave them alone is the way out.
        if (refusals.Count == 0) return;

        AcrossRadio.IsVisible = false;
        ChoicePrompt.IsVisible = false;
        PerDayRadio.IsVisible = false;
        SingleChoiceText.IsVisible = true;
        // Reuses the per-day wording built above, so this branch must stay after those
        // assignments.
        SingleChoiceText.Text = $"{PerDayText.Text} — {PerDayDetail.Text}.";
        ContinueButton.Content = "Bill each day";
        ContinueButton.IsEnabled = true;
        // Preset here because no radio is visible to pick one, and OnContinue returns without
        // closing while Choice is null.
        Choice = DaySplit.PerCalendarDay;

        RefusalBlock.IsVisible = true;
        RefusalText.Text = refusals.Count == 1
            ? $"Row {refusals[0].RowNumber} cannot be divided across its days. {refusals[0].Reason}"
            : $"{(refusals.Count == spans.Count ? "None of these rows" : $"{refusals.Count} of these rows")} can be divided across their days: they carry fewer units than days, so some days would carry none. " +
              "Billing each day the amount its row shows is the only split on offer here — otherwise leave them alone and correct the workbook.";
    }

    static string Day(System.DateOnly date) => date.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    void OnChoicePicked(object? sender, RoutedEventArgs e)
    {
        // Both radios share this handler. Whichever is checked decides the choice, and Continue is
        // enabled only after a pick.
        Choice = PerDayRadio.IsChecked == true ? DaySplit.PerCalendarDay : DaySplit.DivideAcrossTheSpan;
        ContinueButton.IsEnabled = true;
    }

    void OnContinue(object? sender, RoutedEventArgs e)
    {
        // Continue starts disabled, so Choice is normally set by now. This guard keeps a null
        // choice from closing the dialog as accepted.
        if (Choice is null) return;
        Close(true);
    }

    void OnLeaveAlone(object? sender, RoutedEventArgs e)
    {
        // The caller reads Choice after the dialog closes, so Leave alone must leave it null even
        // if a radio was picked first.
        Choice = null;
        Close(false);
    }
}
