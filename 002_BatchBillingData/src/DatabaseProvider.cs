namespace BatchBilling.Data;

/// <summary>
/// Which engine the database connection targets.
/// Checked once at connection-open time and never again — the existing array/scalar /
/// OUTPUT/scope SQL is left exactly as it was and runs against either engine unchanged.
/// </summary>
public enum DatabaseProvider
{
    /// <summary>
    /// Both values are in use, so neither can be removed or reordered without checking where the
    /// provider is compared.
    /// </summary>
    Sqlite,
    SqlServer,
}
