namespace BatchBilling.Data.Security;

/// <summary>
/// Refused and Failed are different cases: only Refused promises that no column was set to NULL.
/// </summary>
public enum MigrationResult
{
    /// <summary>Nothing protectable is present as plaintext.</summary>
    NothingToDo,

    /// <summary>Rows were sealed.</summary>
    Migrated,

    /// <summary>The key could not be read back — see message. Nothing was set to NULL.</summary>
    Refused,

    /// <summary>Something else went wrong mid-pass.</summary>
    Failed,
}
