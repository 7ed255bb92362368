namespace BatchBilling.Mapper.Ingest;

/// <summary>What a mapped column holds.</summary>
public enum ImportDataType
{
    Text,
    Date,
    Numeric,
    Decimal,
    Currency,
}
