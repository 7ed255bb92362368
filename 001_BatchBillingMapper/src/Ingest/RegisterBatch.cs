namespace BatchBilling.Mapper.Ingest;

/// <summary>A client the register could not bill as it stands, or billed with a warning.</summary>
public sealed record RegisterNote(string ClientId, string ClientName, string Message);

/// <summary>The rows a register month gives, its notes, and the labels of the rows by number.</summary>
public sealed record RegisterBatch(
    IReadOnlyList<ImportRow> Rows,
    IReadOnlyList<RegisterNote> Notes,
    IReadOnlyDictionary<int, string> Labels);
