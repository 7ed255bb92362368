namespace BatchBilling.App;

/// <summary>One row of the list of problems, in the shape the screen needs.</summary>
public sealed record ProblemRow(string Row, string Column, string Field, string Message, string Severity);
