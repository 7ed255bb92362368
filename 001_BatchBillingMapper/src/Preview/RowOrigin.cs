namespace BatchBilling.Mapper.Preview;

/// <summary>Where a preview line came from: the workbook (the default), a correction, or an added day.</summary>
public enum RowOrigin
{
    Workbook,
    Edited,
    Added,
}
