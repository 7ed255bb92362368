/*
 * Edits a staffing pattern through two grids of text boxes: 24 hour bands by seven days, each day
 * with an awake and an asleep column, and five daily staff rows by seven days. Each box carries a
 * tag giving its place; when its text changes, the handler parses it, stores the figure in the
 * pattern, recounts the totals and averages and raises PatternChanged. Range fill, range clear,
 * week clear and Ctrl+D change the pattern first and then redraw every box from it. The boxes must
 * exist before Show or Redraw runs, and Redraw sets _binding so the handlers ignore its own
 * writes. Totals and averages are read from the pattern, not from the box text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BatchBilling.Mapper.Rates;

namespace BatchBilling.App;

/// <summary>
/// The staffing template, typed from the keyboard.
///
/// Shared staffing is entered hour by hour, awake and asleep, for each of the seven days; the other
/// kinds of staff are entered as hours a day in a second grid below it.
///
/// Every cell is an ordinary text box, laid out as a Grid and edited the way a grid is edited.
/// Tab moves across, Enter and the arrow keys move down and up, and Ctrl+D carries a cell down its day.
/// </summary>
public partial class StaffingGrid : UserControl
{
    /// <summary>
    /// Hour bands per day; band b is the row for hour b, so band 7 is 07:00, matching the labels
    /// built in FillBandChoices.
    /// </summary>
    private const int Bands = 24;
    private const int Days = 7;

    /// <summary>
    /// Indexed [band, day]; the awake and asleep arrays share the same indices, and Box picks
    /// between them from a cell's Awake flag.
    /// </summary>
    private readonly TextBox[,] _awake = new TextBox[Bands, Days];
    private readonly TextBox[,] _asleep = new TextBox[Bands, Days];
    /// <summary>
    /// Sized from DailyRowNames, whose order must match the row numbers in the DailyValues switch,
    /// or a typed figure lands in the wrong staff kind.
    /// </summary>
    private readonly TextBox[,] _daily = new TextBox[DailyRowNames.Length, Days];
    private readonly TextBlock[] _awakeTotals = new TextBlock[Days];
    private readonly TextBlock[] _asleepTotals = new TextBlock[Days];

    private static readonly string[] DailyRowNames =
    {
        "Shared remote (awake)",
        "Individual 1:1 awake",
        "Individual 1:1 asleep",
        "Registered nurse",
        "Licensed practical nurse",
    };

    private StaffingPattern _pattern = new();
    /// <summary>
    /// True only while Redraw is writing text into the boxes, so the TextChanged handlers do not
    /// treat those writes as edits.
    /// </summary>
    private bool _binding;

    public StaffingGrid()
    {
        // Must run first: the Build methods add columns and children to HourlyHost and WeeklyHost,
        // which come from the markup, and Show needs the boxes they create.
        InitializeComponent();
        BuildHourly();
        BuildDaily();
        FillBandChoices();
        Show(new StaffingPattern());
    }

    /// <summary>Raised whenever a reader changes a figure, and never while Show is loading one in — a display must not be read back as an edit.</summary>
    public event EventHandler? PatternChanged;

    /// <summary>The pattern as the rate table holds it.</summary>
    public StaffingPattern Pattern => _pattern;

    /// <summary>
    /// Load a pattern. Everything stored is shown as it is — the figures are never rounded
    /// beyond two places on display.
    /// </summary>
    public void Show(StaffingPattern pattern)
    {
        // Stores the given pattern as the one all later edits are written into, then refreshes
        // every box and total from it.
        _pattern = pattern;
        Redraw();
    }

    public void SetEditable(bool editable)
    {
        HourlyHost.IsEnabled = editable;
        WeeklyHost.IsEnabled = editable;
        ApplyButton.IsEnabled = editable;
        ClearRangeButton.IsEnabled = editable;
        ClearWeekButton.IsEnabled = editable;
    }

    // ---- Construction ---------------------------------------------------------

    private void BuildHourly()
    {
        // Column 0 holds the band labels; each day then takes two 46-wide columns, awake at 1 + 2d
        // and asleep at 2 + 2d, so Wednesday (d = 2) uses columns 5 and 6.
        HourlyHost.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        for (var d = 0; d < Days; d++)
        {
            HourlyHost.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(46)));
            HourlyHost.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(46)));
        }
        // Rows 0 and 1 are the day and Awake/Asleep headers, rows 2 to 25 the bands, and row 26
        // (Bands + 2) the day totals, 27 rows in all.
        for (var r = 0; r < Bands + 3; r++)
        {
            HourlyHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (var d = 0; d < Days; d++)
        {
            var day = new TextBlock
            {
                Text = StaffingPattern.DayNames[d], FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2),
            };
            Grid.SetRow(day, 0);
            // The day name spans both of that day's columns; Header is called without a host here,
            // so the returned block is added by this method.
            Grid.SetColumn(day, 1 + d * 2);
            Grid.SetColumnSpan(day, 2);
            HourlyHost.Children.Add(day);

            HourlyHost.Children.Add(Header("Awake", 1, 1 + d * 2));
            HourlyHost.Children.Add(Header("Asleep", 1, 2 + d * 2));
        }

        for (var b = 0; b < Bands; b++)
        {
            // Night hours, before 06:00 and from 22:00, are labelled in grey.
            var label = new TextBlock
            {
                Text = StaffingPattern.BandNames[b],
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                FontSize = 11,
                Foreground = b < 6 || b >= 22 ? Brushes.SlateGray : Brushes.Black,
            };
            Grid.SetRow(label, b + 2);
            Grid.SetColumn(label, 0);
            HourlyHost.Children.Add(label);

            for (var d = 0; d < Days; d++)
            {
                _awake[b, d] = HourCell(b, d, awake: true);
                _asleep[b, d] = HourCell(b, d, awake: false);
            }
        }

        var totalLabel = new TextBlock
        {
            Text = "Day total", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 8, 0),
        };
        Grid.SetRow(totalLabel, Bands + 2);
        Grid.SetColumn(totalLabel, 0);
        HourlyHost.Children.Add(totalLabel);

        for (var d = 0; d < Days; d++)
        {
            // Totals sit under their own columns in the last row; Total does not add them to a
            // grid, so they are added just below.
            _awakeTotals[d] = Total(Bands + 2, 1 + d * 2);
            _asleepTotals[d] = Total(Bands + 2, 2 + d * 2);
            HourlyHost.Children.Add(_awakeTotals[d]);
            HourlyHost.Children.Add(_asleepTotals[d]);
        }
    }

    private void BuildDaily()
    {
        // One label column, then one 92-wide column per day; row 0 holds day names and the staff
        // rows start at row 1.
        WeeklyHost.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        for (var d = 0; d < Days; d++)
        {
            WeeklyHost.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(92)));
        }
        for (var r = 0; r < DailyRowNames.Length + 1; r++)
        {
            WeeklyHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (var d = 0; d < Days; d++)
        {
            // Passing WeeklyHost makes Header add the block itself, so the returned value is not
            // needed.
            Header(StaffingPattern.DayNames[d], 0, d + 1, WeeklyHost);
        }

        for (var r = 0; r < DailyRowNames.Length; r++)
        {
            var label = new TextBlock { Text = DailyRowNames[r], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetRow(label, r + 1);
            Grid.SetColumn(label, 0);
            WeeklyHost.Children.Add(label);

            for (var d = 0; d < Days; d++)
            {
                _daily[r, d] = DailyCell(r, d);
            }
        }
    }

    private TextBox HourCell(int band, int day, bool awake)
    {
        var box = NewBox();
        // The tag is how the shared handlers and key handling learn which band, day and column a
        // box edits.
        box.Tag = new CellRef(band, day, awake);
        box.TextChanged += OnHourChanged;
        box.KeyDown += OnHourKey;
        // Only asleep cells get a right margin, leaving a gap after each day's pair of columns.
        box.Margin = new Thickness(0, 0, awake ? 0 : 6, 1);
        Grid.SetRow(box, band + 2);
        Grid.SetColumn(box, (awake ? 1 : 2) + day * 2);
        HourlyHost.Children.Add(box);
        return box;
    }

    private TextBox DailyCell(int row, int day)
    {
        var box = NewBox();
        box.Tag = new DailyRef(row, day);
        box.TextChanged += OnDailyChanged;
        box.Margin = new Thickness(0, 0, 6, 1);
        Grid.SetRow(box, row + 1);
        Grid.SetColumn(box, day + 1);
        WeeklyHost.Children.Add(box);
        return box;
    }

    private static TextBox NewBox() => new()
    {
        FontSize = 12, Padding = new Thickness(4, 2), TextAlignment = TextAlignment.Right, MinHeight = 22,
    };

    /// <summary>
    /// Places the block at the given row and column; it is added to host only when one is passed,
    /// otherwise the caller adds it.
    /// </summary>
    private static TextBlock Header(string text, int row, int column, Grid? host = null)
    {
        var block = new TextBlock
        {
            Text = text, FontSize = 11, Foreground = Brushes.DimGray, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 3),
        };
        Grid.SetRow(block, row);
        Grid.SetColumn(block, column);
        host?.Children.Add(block);
        return block;
    }

    private static TextBlock Total(int row, int column)
    {
        var block = new TextBlock
        {
            FontSize = 11, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 6, 0),
        };
        Grid.SetRow(block, row);
        Grid.SetColumn(block, column);
        return block;
    }

    /// <summary>
    /// The hour choices for the range fit, one per band; 07:00 to 14:00 is selected to begin with.
    /// </summary>
    private void FillBandChoices()
    {
        // The same list is given to both pickers, so a selected index equals a band number for
        // either end of the range.
        var labels = new List<string>(Bands);
        for (var b = 0; b < Bands; b++)
        {
            // Formats the hour with two digits before the band name, for example band 7 gives
            // "07:00" followed by its name.
            labels.Add($"{b:00}:00   {StaffingPattern.BandNames[b]}");
        }
        FromBand.ItemsSource = labels;
        ToBand.ItemsSource = labels;
        FromBand.SelectedIndex = 7;
        ToBand.SelectedIndex = 14;
        Coverage.SelectedIndex = 0;
    }

    // ---- Presentation ---------------------------------------------------------

    private void Redraw()
    {
        // Every Text assignment below raises TextChanged; with the flag set the handlers return at
        // once, so no figure is read back into the pattern and PatternChanged is not raised.
        _binding = true;
        for (var b = 0; b < Bands; b++)
        {
            for (var d = 0; d < Days; d++)
            {
                _awake[b, d].Text = Display(_pattern.SharedAwakeAt(b, d));
                _asleep[b, d].Text = Display(_pattern.SharedAsleepAt(b, d));
            }
        }
        for (var r = 0; r < DailyRowNames.Length; r++)
        {
            var row = DailyValues(r);
            for (var d = 0; d < Days; d++)
            {
                _daily[r, d].Text = Display(row[d]);
            }
        }
        // Totals are recomputed after the flag is cleared, from the pattern rather than from the
        // text just written.
        _binding = false;
        Recount();
    }

    /// <summary>Zero reads as an empty cell, the way a blank one does.</summary>
    private static string Display(decimal value) =>
        value == 0 ? string.Empty : value.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Row numbers follow DailyRowNames; any row from 4 up falls to the licensed practical nurse
    /// figures.
    /// </summary>
    private decimal[] DailyValues(int row) => row switch
    {
        0 => _pattern.RemoteAwake,
        1 => _pattern.IndividualAwake,
        2 => _pattern.IndividualAsleep,
        3 => _pattern.RegisteredNurse,
        _ => _pattern.LicensedPracticalNurse,
    };

    // ---- Editing --------------------------------------------------------------

    private void OnHourChanged(object? sender, TextChangedEventArgs e)
    {
        // A box that fails to parse leaves the pattern holding whatever it had for that cell
        // before, and neither the totals nor the event are updated.
        if (_binding || sender is not TextBox box || box.Tag is not CellRef at || !Read(box, out var staff))
        {
            return;
        }
        if (at.Awake)
        {
            _pattern.SetSharedAwake(at.Band, at.Day, staff);
        }
        else
        {
            _pattern.SetSharedAsleep(at.Band, at.Day, staff);
        }
        Changed();
    }

    private void OnDailyChanged(object? sender, TextChangedEventArgs e)
    {
        if (_binding || sender is not TextBox box || box.Tag is not DailyRef at || !Read(box, out var staff))
        {
            return;
        }
        // Stores the figure at the day's index in the array DailyValues returns for this row.
        DailyValues(at.Row)[at.Day] = staff;
        Changed();
    }

    /// <summary>
    /// A cell that does not read as a non-negative number is marked in red and left out of the
    /// pattern; an empty cell reads as zero.
    /// </summary>
    private static bool Read(TextBox box, out decimal value)
    {
        // Whitespace is trimmed, so a box holding only spaces counts as empty and reads as zero.
        var text = box.Text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            box.ClearValue(TextBox.ForegroundProperty);
            value = 0;
            return true;
        }

        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value) && value >= 0)
        {
            box.ClearValue(TextBox.ForegroundProperty);
            return true;
        }

        // Parse failures and negatives alike turn the text red; value is reset to zero but the
        // callers ignore it when false is returned.
        box.Foreground = Brushes.Firebrick;
        value = 0;
        return false;
    }

    /// <summary>
    /// Used for single-cell edits, where the boxes already show the new text, so only the totals
    /// need refreshing before listeners hear of the change.
    /// </summary>
    private void Changed()
    {
        Recount();
        PatternChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Day totals and averages both come from the pattern, so a red box still counts with the value
    /// last accepted for it.
    /// </summary>
    private void Recount()
    {
        for (var d = 0; d < Days; d++)
        {
            _awakeTotals[d].Text = Hours(_pattern.SharedAwakeOnDay(d));
            _asleepTotals[d].Text = Hours(_pattern.SharedAsleepOnDay(d));
        }

        // The averages are formatted to at most two places here, for example 7.5 shows as "7.5"
        // and 8 as "8".
        var averages = _pattern.Averages;
        AveragesText.Text =
            $"Daily averages, over seven days — shared awake {Hours(averages.SharedAwake)}, shared asleep {Hours(averages.SharedAsleep)}, " +
            $"remote {Hours(averages.SharedRemote)}, individual awake {Hours(averages.IndividualAwake)}, individual asleep {Hours(averages.IndividualAsleep)}, " +
            $"RN {Hours(averages.RegisteredNurse)}, LPN {Hours(averages.LicensedPracticalNurse)} hours a day. " +
            $"These are derived here rather than typed. The rate is built from them rounded to two places, as the workbook's own hour cells " +
            $"are — Rate totals shows the figures it used.";
    }

    private static string Hours(decimal value) => value.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Enter and Down move down the day, Up moves up it, and Ctrl+D copies the cell over every one
    /// below it in the same day.
    /// </summary>
    private void OnHourKey(object? sender, KeyEventArgs e)
    {
        // Only hourly boxes subscribe to this handler; the tag check also guards against a box
        // without a CellRef.
        if (sender is not TextBox box || box.Tag is not CellRef at)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Enter or Key.Down:
                // The band is clamped, so Enter or Down on band 23 keeps focus in band 23 rather
                // than leaving the grid; the day and awake or asleep column stay the same.
                FocusCell(at with { Band = Math.Min(at.Band + 1, Bands - 1) });
                e.Handled = true;
                break;
            case Key.Up:
                FocusCell(at with { Band = Math.Max(at.Band - 1, 0) });
                e.Handled = true;
                break;
            // Marked handled so the key is not also typed into the box as the letter D.
            case Key.D when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                FillDown(at);
                e.Handled = true;
                break;
        }
    }

    private void FocusCell(CellRef cell)
    {
        Box(cell).Focus();
    }

    /// <summary>
    /// Looks up the box for a cell from its Awake flag and indices; the indices must be in range,
    /// which the clamping in OnHourKey keeps.
    /// </summary>
    private TextBox Box(CellRef cell) => cell.Awake ? _awake[cell.Band, cell.Day] : _asleep[cell.Band, cell.Day];

    private void FillDown(CellRef from)
    {
        // The copied figure is the one stored in the pattern, not the box's text, so a red box
        // copies its last accepted value.
        var staff = from.Awake ? _pattern.SharedAwakeAt(from.Band, from.Day) : _pattern.SharedAsleepAt(from.Band, from.Day);
        for (var b = from.Band + 1; b < Bands; b++)
        {
            Set(b, from.Day, from.Awake, staff);
        }

        // A full redraw shows the filled cells and, with _binding set, keeps their text writes
        // from being read back; at band 23 nothing is filled but the redraw and event still
        // happen.
        Redraw();
        PatternChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Set(int band, int day, bool awake, decimal staff)
    {
        if (awake)
        {
            _pattern.SetSharedAwake(band, day, staff);
        }
        else
        {
            _pattern.SetSharedAsleep(band, day, staff);
        }
    }

    // ---- Range fit and week ---------------------------------------------------

    private void OnWeekdays(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        SetDays(mon: true, tue: true, wed: true, thu: true, fri: true, sat: false, sun: false);

    private void OnWeekend(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        SetDays(mon: false, tue: false, wed: false, thu: false, fri: false, sat: true, sun: true);

    private void OnEveryDay(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        SetDays(mon: true, tue: true, wed: true, thu: true, fri: true, sat: true, sun: true);

    /// <summary>
    /// Only ticks the day boxes; nothing in the pattern changes until a fill or clear is applied.
    /// </summary>
    private void SetDays(bool mon, bool tue, bool wed, bool thu, bool fri, bool sat, bool sun)
    {
        DayMon.IsChecked = mon;
        DayTue.IsChecked = tue;
        DayWed.IsChecked = wed;
        DayThu.IsChecked = thu;
        DayFri.IsChecked = fri;
        DaySat.IsChecked = sat;
        DaySun.IsChecked = sun;
    }

    private void OnFill(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // An empty or blank staff box fails to parse here and is marked red, unlike a grid cell,
        // where empty reads as zero.
        if (!decimal.TryParse(StaffBox.Text?.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var staff) || staff < 0)
        {
            StaffBox.Foreground = Brushes.Firebrick;
            return;
        }
        StaffBox.ClearValue(TextBox.ForegroundProperty);
        Apply(staff);
    }

    /// <summary>
    /// Clearing uses the same chosen days, band range and coverage choice as a fill, with zero
    /// staff.
    /// </summary>
    private void OnClearRange(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Apply(0);

    private void Apply(decimal staff)
    {
        // Day indices come from the ticked boxes, the band range from the two pickers' indices,
        // and the fourth argument is true for every coverage choice except index 1.
        _pattern.Fill(ChosenDays(), FromBand.SelectedIndex, ToBand.SelectedIndex, Coverage.SelectedIndex != 1, staff);
        Redraw();
        PatternChanged?.Invoke(this, EventArgs.Empty);
    }

    private IEnumerable<int> ChosenDays()
    {
        // Index 0 is DayMon through index 6 for DaySun; the days are yielded lazily, in that
        // order, as the pattern reads them.
        CheckBox[] boxes = { DayMon, DayTue, DayWed, DayThu, DayFri, DaySat, DaySun };
        for (var day = 0; day < boxes.Length; day++)
        {
            if (boxes[day].IsChecked == true)
            {
                yield return day;
            }
        }
    }

    private void OnClearWeek(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Clears the shared figures for the whole week, then redraws so every hourly box and total
        // reflects it.
        _pattern.ClearShared();
        Redraw();
        PatternChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Where an hourly cell sits.</summary>
    private readonly record struct CellRef(int Band, int Day, bool Awake);

    /// <summary>Where a daily cell sits.</summary>
    private readonly record struct DailyRef(int Row, int Day);
}
