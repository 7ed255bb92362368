namespace BatchBilling.Mapper.Validate;

using System.Collections.Generic;
using System.Linq;

/// <summary>Validation result. Generation is possible only when there are zero blocking errors.</summary>
public sealed record ValidationResult
{
    /// <summary>Builds a result from the given failures.</summary>
    public static ValidationResult From(IEnumerable<ValidationFailure> failures) =>
        new() { Failures = failures.ToArray() };

    /// <summary>
    /// From copies the failures into an array, so later changes to the source sequence are not
    /// seen.
    /// </summary>
    public required IReadOnlyList<ValidationFailure> Failures { get; init; }

    public IEnumerable<ValidationFailure> Blocking =>
        Failures.Where(f => f.Severity == Severity.Blocking);

    public IEnumerable<ValidationFailure> Warnings =>
        Failures.Where(f => f.Severity == Severity.Warning);

    /// <summary>
    /// True for an empty failure list; warnings alone never block generation.
    /// </summary>
    public bool CanGenerate => !Blocking.Any();
}
