namespace BatchBilling.Mapper.Validate;

using System.Globalization;

/// <summary>Location, column name, and human-readable description of a validation failure.</summary>
public sealed record ValidationFailure
{
    /// <summary>
    /// Row number as given; ToString prints it with invariant culture, so it never gets locale
    /// group separators.
    /// </summary>
    public required int RowNumber { get; init; }

    public required string Field { get; init; }

    /// <summary>
    /// Null when the failure is not tied to one column; ToString then omits the column part.
    /// </summary>
    public int? Column { get; init; }

    public required string Message { get; init; }

    /// <summary>Blocking by default, Warning only when explicitly set.</summary>
    public Severity Severity { get; init; } = Severity.Blocking;

    /// <summary>
    /// Two formats, e.g. "row 12, column 3 (Amount): ..." or "row 12 (Amount): ...".
    /// </summary>
    public override string ToString() =>
        Column is { } col
            ? $"row {RowNumber.ToString(CultureInfo.InvariantCulture)}, column {col} ({Field}): {Message}"
            : $"row {RowNumber.ToString(CultureInfo.InvariantCulture)} ({Field}): {Message}";
}
