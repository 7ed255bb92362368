using System.Collections.Generic;
using System.ComponentModel;
using BatchBilling.Mapper.Ingest;

namespace BatchBilling.App;

/// <summary>
/// One required schema field, as the matching screen shows it: its name, whether it is
/// required, the kind of value it takes, and the column the person has chosen for it.
/// </summary>
public sealed class FieldRow : INotifyPropertyChanged
{
    /// <summary>What belongs under this field, as the schema names it.</summary>
    public required string FieldName { get; init; }

    /// <summary>
    /// What the person sees in its place, where the file gives a plainer name for the column
    /// - or null where the schema name is what they should see.
    /// </summary>
    public string? Heading { get; init; }

    /// <summary>What the screen calls this field - the plainer name where there is one, otherwise the schema name.</summary>
    public string Label => string.IsNullOrWhiteSpace(Heading) ? FieldName : Heading;

    /// <summary>Whether every batch has to send this.</summary>
    public required bool Required { get; init; }

    /// <summary>The kind of value a column has to hold for this field.</summary>
    public required ImportDataType DataType { get; init; }

    /// <summary>The shortest value a column can hold for this field, in characters - zero where there is none.</summary>
    public required int MinLength { get; init; }

    /// <summary>The longest value a column can hold for this field, in characters - zero where there is none.</summary>
    public required int MaxLength { get; init; }

    /// <summary>The columns the person may choose for this field.</summary>
    public required IReadOnlyList<ColumnOption> Available { get; init; }

    /// <summary>What the screen shows for whether this is required - nothing where it is not.</summary>
    public string RequiredText => Required ? "yes" : string.Empty;

    /// <summary>The kind of value this field has to hold, in words the person can follow.</summary>
    public string TypeText => DataType switch
    {
        ImportDataType.Decimal => "a number",
        ImportDataType.Currency => "an amount",
        ImportDataType.Date => "a date",
        _ => "text"
    };

    /// <summary>
    /// Starts at ColumnOption.None rather than null, so Chosen.Number in ToChoice can be read
    /// before the person has picked anything.
    /// </summary>
    private ColumnOption _chosen = ColumnOption.None;

    /// <summary>The column the person has chosen for this field - with nothing, where there is no fitting column.</summary>
    public ColumnOption Chosen
    {
        get => _chosen;
        set
        {
            // Reference comparison, not value equality: only assigning the very same option
            // instance is ignored, so picking a different option object always notifies the screen
            // even if it looks alike.
            if (ReferenceEquals(_chosen, value))
            {
                return;
            }

            // The new choice is stored before the event is raised, so a handler that reads Chosen
            // already sees the column just picked.
            _chosen = value;
            // The name passed is nameof(Chosen), so a binding to Chosen updates; a property named
            // differently would not be refreshed by this event.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Chosen)));
        }
    }

    /// <summary>The column the person chose for this field, as the matching step takes it - by its number.</summary>
    public FieldChoice ToChoice() =>
        new(FieldName, Required, MinLength, MaxLength, DataType, Chosen.Number, Heading);

    /// <summary>Raised when the person chooses a different column for this field.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}
