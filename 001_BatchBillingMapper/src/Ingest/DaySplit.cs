namespace BatchBilling.Mapper.Ingest;

public sealed record MultiDayRow(int RowNumber, DateOnly Start, DateOnly End, decimal Charge, int Units)
{
    public int Days => End.DayNumber - Start.DayNumber + 1;

    public decimal PerDayTotal => Charge * Days;

    public decimal AcrossTheSpanTotal => Charge;
}

public sealed record DaySplitRefusal(int RowNumber, int Units, int Days, string Reason);

/// <summary>How a row spanning several days becomes one row a day.</summary>
public enum DaySplit
{
    /// <summary>Every day carries the row's full charge and units.</summary>
    PerCalendarDay,
    /// <summary>The row's charge and units are shared out over its days.</summary>
    DivideAcrossTheSpan,
}
