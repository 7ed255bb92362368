namespace BatchBilling.Mapper.Ingest;

/// <summary>Whether a preview change corrected a row or added one.</summary>
public enum RowChangeKind
{
    Edited,
    Added,
}
