namespace BatchBilling.Mapper.Ingest;

/// <summary>The kind of file an import map reads.</summary>
public enum ImportFileKind
{
    Excel,
    DelimitedText,
}
