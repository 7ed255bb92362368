namespace BatchBilling.Mapper.Validate;

/// <summary>Validation rule: a column and the requirement it must meet.</summary>
public sealed record Rule(string Column, string Requirement);
