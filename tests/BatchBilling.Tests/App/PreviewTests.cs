/*
 * Tests the Preview tab after a one-month import of client A1 on the 6th and 7th and B2 on the
 * 6th. Covered are grouping and subtotals by client, filtering, exporting only the shown lines,
 * striking the clients not shown, correcting and undoing a line, adding and removing copied days,
 * and the units window's count against an agreement. Each test opens a fresh Journey, opens row
 * menu items and child windows by control name, and reads results back from the rows and summary
 * texts. AddDays is the shared helper that opens the add-days window from a row and confirms a
 * range.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using BatchBilling.App;
using BatchBilling.Data;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Preview;
using Xunit;

namespace BatchBilling.Tests.App;

/// <summary>The Preview tab after an import of Smith on the 6th and 7th and Jones on the 6th.</summary>
public class PreviewTests
{
    [AvaloniaFact]
    public async Task A_search_hides_the_other_clients_its_lines_export_and_everyone_else_can_be_skipped()
    {
        using var journey = new Journey(Journey.OneMonth);
        journey.Open();
        journey.Import();

        // Subtotalled by client, as the tab opens: one group each, with its total.
        var groups = ((DataGridCollectionView)journey.Grid.ItemsSource!).Groups!.OfType<DataGridCollectionViewGroup>()
            .Select(g => (PreviewGroup)g.Key).ToList();
        Assert.Equal(["Jones, Bob", "Smith, Ann"], groups.Select(g => g.Label).Order());
        // A1's subtotal is two lines of one unit each at 100, so 200 formatted by Money.Format.
        Assert.Equal("2 line(s)   2 unit(s)   " + BatchBilling.App.Money.Format(200m), groups.Single(g => g.Label == "Smith, Ann").Summary);

        journey.Named<TextBox>("FilterBox").Text = "smith";
        // The filter is applied asynchronously, so the test waits until exactly A1's two rows are
        // shown before reading the summaries.
        await Journey.Until(() => journey.Shown().Count == 2);
        Assert.All(journey.Shown(), r => Assert.Equal("A1", r.Line.ClientId));
        Assert.Equal("2 of 3 line(s) shown", journey.Text("FilterSummary"));
        Assert.Matches(@"shown\s+2 line\(s\)[^\n]*\n\s+hidden\s+1 line\(s\)", journey.Text("PreviewTotals"));

        var export = Path.Combine(journey.Folder, "preview.xlsx");
        // The export writes only the shown lines: A1's label appears once per line, twice in all,
        // and B2 not at all.
        Assert.True(journey.Window.ExportPreview(export));
        var cells = Journey.Cells(export);
        Assert.Equal(2, cells.Count(c => c == "Smith, Ann"));
        Assert.DoesNotContain("Jones, Bob", cells);

        // Skip others strikes every line the filter hides, after an OK confirmation, with the
        // reason NotThisBatch. The totals then split into 2 lines to bill and 1 not billed.
        Journey.Click(journey.Named<Button>("SkipOthersButton"));
        Journey.Press(journey.Window, "OK");
        var jones = journey.Rows.Single(r => r.Line.ClientId == "B2");
        Assert.Equal((false, StrikeReason.NotThisBatch), (jones.Included, jones.Reason));
        Assert.Matches(@"To bill\s+2 line\(s\)\s+2 unit\(s\)", journey.Text("PreviewTotals"));
        Assert.Matches(@"Not billed\s+1 line\(s\)", journey.Text("PreviewTotals"));
        Assert.Matches(@"Not billed\s+1\r?\n", journey.Text("GenerateSummary"));

        // Clearing the filter shows all three lines again and empties the filter summary. The
        // totals also drop their shown and hidden split.
        Journey.Click(journey.Named<Button>("ClearFilterButton"));
        Assert.Equal(3, journey.Shown().Count);
        Assert.Equal("", journey.Text("FilterSummary"));
        Assert.DoesNotContain("hidden", journey.Text("PreviewTotals"));
    }

    [AvaloniaFact]
    public void A_line_is_corrected_and_undone_and_days_are_added_and_removed()
    {
        using var journey = new Journey(Journey.OneMonth);
        journey.Open();
        journey.Import();
        PreviewRow Smith(int day) => journey.Rows.Single(r => r.Line.ClientId == "A1" && r.ServiceDate == Journey.Day(day));

        journey.OnRow(Smith(6), "CorrectLineItem");
        var edit = Journey.Shown<EditLineWindow>(journey.Window);
        var charge = edit.FindControl<TextBox>("ChargeBox")!;
        // An empty charge is refused, the window shows RowEdits' refusal note, and the test then
        // saves a valid 150.00.
        charge.Text = "";
        Journey.Click(edit.FindControl<Button>("SaveButton")!);
        Assert.Equal(RowEdits.Refuse("Charge", ""), edit.FindControl<TextBlock>("NoteText")!.Text);
        charge.Text = "150.00";
        Journey.Click(edit.FindControl<Button>("SaveButton")!);
        // A saved correction marks the row Edited and changes its amount to 150.
        Assert.Equal(("Edited", 150m), (Smith(6).Source, Smith(6).Amount));

        journey.OnRow(Smith(6), "UndoEditItem");
        // Undo restores the empty Source and the imported 100.
        Assert.Equal((string.Empty, 100m), (Smith(6).Source, Smith(6).Amount));

        // Jones on the 7th and 8th, copied from the 6th.
        AddDays(journey, journey.Rows.Single(r => r.Line.ClientId == "B2"), 7, 8);
        var added = journey.Rows.Where(r => r.Source == "Added").ToList();
        Assert.Equal([Journey.Day(7), Journey.Day(8)], added.Select(r => r.ServiceDate));
        Assert.All(added, r => Assert.Equal("B2", r.Line.ClientId));
        // Removing the first added day leaves only the 8th among the added rows.
        journey.OnRow(added[0], "RemoveAddedDayItem");
        Assert.Equal([Journey.Day(8)], journey.Rows.Where(r => r.Source == "Added").Select(r => r.ServiceDate));

        // Smith's 6th to 8th: the 6th and 7th are billed already.
        AddDays(journey, Smith(6), 6, 8);
        Assert.Single(journey.Rows, r => r.Line.ClientId == "A1" && r.Source == "Added");
        Assert.Contains(Journey.Day(6).ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) +
                        " is already in this import for H2015, so it was not added again.", journey.Text("StatusText"));
    }

    /// <summary>
    /// Opens the add-days window from a template row's menu. The first date picker is the start and
    /// the second the end of the range. The range is confirmed by pressing "Add the days" through
    /// the main window.
    /// </summary>
    private static void AddDays(Journey journey, PreviewRow template, int from, int to)
    {
        journey.OnRow(template, "AddDaysItem");
        var add = Journey.Shown<AddDaysWindow>(journey.Window);
        var days = add.GetLogicalDescendants().OfType<CalendarDatePicker>().ToList();
        days[0].SelectedDate = Journey.Day(from).ToDateTime(TimeOnly.MinValue);
        days[1].SelectedDate = Journey.Day(to).ToDateTime(TimeOnly.MinValue);
        Journey.Press(journey.Window, "Add the days");
    }

    [AvaloniaFact]
    public void The_units_window_counts_the_units_billed_against_the_agreement_and_saves_an_edited_one()
    {
        using var journey = new Journey(Journey.OneMonth);
        journey.Open();
        var agreements = new DbClientAgreementStore(new Connections(journey.Records));
        // An agreement for A1 with 10 authorised units is saved before the import, so the units
        // window has a contract figure to count against.
        agreements.Save(new ClientAgreement(Journey.Provider.SubmitterId, "A1", "AG-1", 10, "", DateTimeOffset.UtcNow,
            Journey.First, Journey.First.AddMonths(3), AuthorizedUnits: 10));
        journey.Import();

        Journey.Click(journey.Named<Button>("UnitsButton"));
        var units = Journey.Shown<UnitsWindow>(journey.Window);
        var smith = units.FindControl<DataGrid>("Grid")!.ItemsSource!.Cast<UnitRow>().Single(r => r.ClientId == "A1");
        // A1 has two imported days, so 2 units are billed against 10, leaving 8.
        Assert.Equal((2, 10, "8"), (smith.Billed, smith.ContractUnits, smith.RemainingText));

        // Editing the contract text saves it to the agreement store at once. Remaining becomes 40
        // - 2 = 38.
        smith.ContractText = "40";
        Assert.Equal(40, agreements.For(Journey.Provider.SubmitterId)["A1"].AuthorizedUnits);
        Assert.Equal("38", smith.RemainingText);
    }
}
