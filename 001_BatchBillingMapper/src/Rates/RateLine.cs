namespace BatchBilling.Mapper.Rates;

/// <summary>
/// One line of a rate breakdown: Cell is the worksheet coordinate the figure
/// comes from, Amount is the figure, and IsHours marks lines that carry an
/// hours figure.
/// </summary>
public sealed record RateLine(string Cell, string Label, decimal Amount)
{
    /// <summary>
    /// <c>true</c> when the line carries an hours figure rather than a
    /// dollar figure.
    /// </summary>
    public bool IsHours { get; init; }
}

/// <summary>
/// One cost-of-living adjustment step for the per-hour wage arithmetic.
/// Amount is the rise caused by this step alone; RunningTotal is what the
/// per-hour wage is after this step.
/// </summary>
public sealed record ColaStep(string Label, decimal Percent, decimal Amount, decimal RunningTotal);
