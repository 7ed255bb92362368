namespace BatchBilling.Mapper.Validate;

/// <summary>A blocking failure stops the batch; a warning is shown and the batch goes on.</summary>
public enum Severity
{
    Blocking,
    Warning,
}
