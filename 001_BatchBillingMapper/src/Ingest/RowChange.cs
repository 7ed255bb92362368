namespace BatchBilling.Mapper.Ingest;

/// <summary>One change made to a row: which day, which column, and the values before and after.</summary>
public sealed record RowChange(
    RowChangeKind Kind,
    int RowNumber,
    string ClientId,
    string ClientName,
    DateOnly Day,
    string ProcedureCode,
    string Field,
    string From,
    string To);
