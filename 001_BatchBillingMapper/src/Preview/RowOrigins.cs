namespace BatchBilling.Mapper.Preview;

/// <summary>Where a grid row came from, named once — the Origin column, that column's popup, and any screen comparing rows all read this.</summary>
public static class RowOrigins
{
    /// <summary>"Added" or "Edited"; any other origin, <see cref="RowOrigin.Workbook"/> included, draws nothing.</summary>
    public static string Label(RowOrigin origin) => origin switch
    {
        RowOrigin.Edited => "Edited",
        RowOrigin.Added => "Added",
        _ => string.Empty,
    };
}
