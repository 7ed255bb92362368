using System;
using System.Collections.Generic;
using System.Linq;

using BatchBilling.Mapper.Preview;

namespace BatchBilling.App;

/// <summary>A strike reason as offered to the reviewer when taking a row out, with the
/// words shown for it.</summary>
/// <param name="Value">the reason itself, as it is recorded against the row</param>
/// <param name="Label">the words the reviewer is shown for it, from <see cref="StrikeReasons.Label"/></param>
public sealed record ReasonChoice(StrikeReason Value, string Label)
{
    /// <summary>The reasons, in the order <see cref="StrikeReasons.All"/> gives them, each
    /// labelled by <see cref="StrikeReasons.Label"/>.</summary>
    public static readonly IReadOnlyList<ReasonChoice> All = StrikeReasons.All
        .Select((r) => new ReasonChoice(r, StrikeReasons.Label(r))).ToList();
}

/// <summary>One line of the preview as the grid holds it — a service line beside the
/// client, claim and month groups it sits under, with the reviewer's tick and reason.</summary>
public sealed class PreviewRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>Why this row is not in the upload if it has been taken out; set through
    /// <see cref="Reason"/>.</summary>
    private StrikeReason _reason;

    /// <summary>Whether the row is in the upload; set through <see cref="Included"/>.</summary>
    private bool _included = true;

    /// <summary>The line as the engine produced it, unchanged.</summary>
    public required PreviewLine Line { get; init; }

    /// <summary>The client group this row sits under.</summary>
    public required PreviewGroup ClientGroup { get; init; }

    /// <summary>The claim group this row sits under.</summary>
    public required PreviewGroup ClaimGroup { get; init; }

    /// <summary>The month group this row sits under.</summary>
    public required PreviewGroup MonthGroup { get; init; }

    /// <summary>The key of the month this row falls in.</summary>
    public string MonthKey => Line.Month.Key;

    /// <summary>The key of the line.</summary>
    public string Key => Line.Key;

    /// <summary>The client this line belongs to.</summary>
    public string Client => Line.Name;

    /// <summary>The claim this line belongs to.</summary>
    public string ClaimId => Line.ClaimId;

    /// <summary>The procedure code the line bills under.</summary>
    public string ProcedureCode => Line.ProcedureCode;

    /// <summary>The number of units the line bills for.</summary>
    public int Units => Line.Units;

    /// <summary>The day the service fell on.</summary>
    public DateOnly ServiceDate => Line.ServiceDate;

    /// <summary>The service date as text — day, abbreviated month, year.</summary>
    public string Date
        => Line.ServiceDate.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The charge as a number, for sorting the <see cref="Charge"/> column.</summary>
    public decimal Amount => Line.Charge;

    /// <summary>The charge as it is shown.</summary>
    public string Charge => Money.Format(Line.Charge);

    /// <summary>Which source the line came from, as it is shown.</summary>
    public string Source
        => RowOrigins.Label(Line.Origin);

    /// <summary>The line with its current tick and reason on it.</summary>
    public PreviewLine Current => Line with { Included = _included, Reason = _reason };

    /// <summary>Whether the line is in the upload.</summary>
    public bool Included
    {
        get => _included;
        set
        {
            // Skipping an unchanged value means a two-way binding that writes back the same tick
            // raises no events.
            if (_included == value)
            {
                return;
            }

            // Putting a row back in leaves _reason as it was, so Current then carries the last
            // reason picked.
            _included = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Included)));
            // CanExplain is worked out from _included and has no setter, so its change has to be
            // raised here. Without this the reason picker would keep its old enabled state.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanExplain)));
        }
    }

    /// <summary>Why this line is not in the upload.</summary>
    public StrikeReason Reason
    {
        get => _reason;
        set
        {
            // The reason picker writes back through a two-way binding. An unchanged value returns
            // before any event, so that write is not echoed back to the picker.
            if (_reason == value)
            {
                return;
            }

            // Nothing here checks Included. Only the picker's IsEnabled keeps a reason from being
            // chosen for a row still in the upload.
            _reason = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Reason)));
        }
    }

    /// <summary>Whether a reason can be given — only for a line that has been taken out.</summary>
    public bool CanExplain => !_included;

    /// <inheritdoc/>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A level of the preview's grouping — one client, claim, or month, with its label
/// and a summary shown beside it.</summary>
public sealed class PreviewGroup : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>The key that identifies the level.</summary>
    public required string Key { get; init; }

    /// <summary>The level's label as the grid shows it — a client name, a claim id, or a month.</summary>
    public required string Label { get; init; }

    /// <summary>The summary written beside the label.</summary>
    private string _summary = string.Empty;

    /// <summary>Whether the level is open.</summary>
    private bool _expanded = true;

    /// <summary>Whether the level is open.</summary>
    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            // As with the other setters, an unchanged value raises no event.
            if (_expanded == value)
            {
                return;
            }

            _expanded = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    // The label, followed by the summary when there is one.
    public override string ToString()
        => Summary.Length == 0 ? Label : $"{Label}   {Summary}";

    /// <summary>The summary written beside the label.</summary>
    public string Summary
    {
        get => _summary;
        set
        {
            // Equal text returns before any event, so writing the same summary again notifies no
            // one.
            if (_summary == value)
            {
                return;
            }

            _summary = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Summary)));
        }
    }

    /// <inheritdoc/>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A spreadsheet column as offered for selection, by its position.</summary>
/// <param name="Number">the 1-based position of the column, or <c>null</c> for the option
/// that names no column</param>
/// <param name="Text">the text shown for the option</param>
public sealed record ColumnOption(int? Number, string Text)
{
    /// <summary>The option that names no column.</summary>
    public static readonly ColumnOption None = new(null, "— not in my spreadsheet —");
}
