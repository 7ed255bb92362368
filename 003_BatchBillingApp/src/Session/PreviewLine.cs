namespace BatchBilling.App.Session;

/// <summary>
/// la linea de una claim en un preview.
/// </summary>
public sealed record PreviewLine(
    string Key,
    string LastName,
    string FirstName,
    string ClaimId,
    DateOnly ServiceDate,
    string ProcedureCode,
    int Units,
    decimal Charge,
    bool Included);
