namespace BatchBilling.Mapper.Rates;

/// A week of staffing: twenty-four hour-bands of Shared Awake and Shared Asleep staff
/// per day, plus per-day rows for remote, individual and nursing staff.
public sealed class StaffingPattern
{
    /// <summary>
    /// The grids are Bands × Days, and BandNames and DayNames must each hold exactly that many
    /// labels.
    /// </summary>
    public const int Bands = 24;
    public const int Days = 7;

    // Day names, Monday first.
    public static readonly IReadOnlyList<string> DayNames =
        ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"];

    // Hour-band labels, starting at midnight.
    public static readonly IReadOnlyList<string> BandNames =
    [
        "mid-1",   "1-2",   "2-3",   "3-4",   "4-5",   "5-6",   "6-7",   "7-8",
        "8-9",     "9-10",  "10-11", "11-noon", "noon-1", "1-2",  "2-3",   "3-4",
        "4-5",     "5-6",   "6-7",   "7-8",   "8-9",   "9-10",  "10-11",  "11-mid",
    ];

    /// <summary>
    /// Cells are indexed [band, day], band first. The accessors and setters do no range check, so a
    /// band outside 0–23 or a day outside 0–6 throws IndexOutOfRangeException.
    /// </summary>
    readonly decimal[,] _sharedAwake = new decimal[Bands, Days];
    readonly decimal[,] _sharedAsleep = new decimal[Bands, Days];

    /// Remote-monitoring staff per day.
    public decimal[] RemoteAwake { get; } = new decimal[Days];

    /// Individual-specific staff per day.
    public decimal[] IndividualAwake { get; } = new decimal[Days];

    /// Individual-specific staff asleep per day.
    public decimal[] IndividualAsleep { get; } = new decimal[Days];

    /// Registered nurses per day.
    public decimal[] RegisteredNurse { get; } = new decimal[Days];

    /// Licensed practical nurses per day.
    public decimal[] LicensedPracticalNurse { get; } = new decimal[Days];

    /// Shared Awake for a band on a day.
    public decimal SharedAwakeAt(int band, int day) => _sharedAwake[band, day];

    /// Shared Asleep for a band on a day.
    public decimal SharedAsleepAt(int band, int day) => _sharedAsleep[band, day];

    /// Set one cell of the Shared Awake grid.
    public void SetSharedAwake(int band, int day, decimal staff) => _sharedAwake[band, day] = staff;

    /// Set one cell of the Shared Asleep grid.
    public void SetSharedAsleep(int band, int day, decimal staff) => _sharedAsleep[band, day] = staff;

    /// Total Shared Awake staff on a day.
    public decimal SharedAwakeOnDay(int day) => ColumnTotal(_sharedAwake, day);

    /// Total Shared Asleep staff on a day.
    public decimal SharedAsleepOnDay(int day) => ColumnTotal(_sharedAsleep, day);

    /// Shared Awake summed over the whole week.
    public decimal SharedAwakeWeekly => GridTotal(_sharedAwake);

    /// Shared Asleep summed over the whole week.
    public decimal SharedAsleepWeekly => GridTotal(_sharedAsleep);

    /// Daily averages — weekly total ÷ 7, per row.
    public StaffingAverages Averages => new()
    {
        SharedAwake = SharedAwakeWeekly / Days,
        SharedAsleep = SharedAsleepWeekly / Days,
        SharedRemote = RemoteAwake.Sum() / Days,
        IndividualAwake = IndividualAwake.Sum() / Days,
        IndividualAsleep = IndividualAsleep.Sum() / Days,
        RegisteredNurse = RegisteredNurse.Sum() / Days,
        LicensedPracticalNurse = LicensedPracticalNurse.Sum() / Days,
    };

    /// Hour-bands a span of staffing covers, wrapping overnight past band 23.
    public static IEnumerable<int> BandsBetween(int fromBand, int toBand)
    {
        // Out-of-range ends are clamped, not rejected: -3 becomes 0 and 30 becomes 23.
        var from = Math.Clamp(fromBand, 0, Bands - 1);
        var to = Math.Clamp(toBand, 0, Bands - 1);
        // Both ends are inclusive, so equal ends give one band.
        if (from <= to)
        {
            for (var band = from; band <= to; band++) yield return band;
            yield break;
        }
        // Overnight span: 22 to 2 yields 22, 23, 0, 1, 2. An end one band before the start, such
        // as 5 to 4, covers all 24.
        for (var band = from; band < Bands; band++) yield return band;
        for (var band = 0; band <= to; band++) yield return band;
    }

    /// Write a level across a band span on the selected days.
    public void Fill(IEnumerable<int> days, int fromBand, int toBand, bool awake, decimal staff)
    {
        // The span is materialized once so the iterator is not rerun for every day.
        var bands = BandsBetween(fromBand, toBand).ToArray();
        foreach (var day in days)
        {
            // Days outside 0–6 are skipped silently, and a repeated day rewrites the same cells.
            if (day is < 0 or >= Days) continue;
            foreach (var band in bands)
            {
                // This overwrites the cell rather than adding to it.
                if (awake) _sharedAwake[band, day] = staff;
                else _sharedAsleep[band, day] = staff;
            }
        }
    }

    /// Clear both Shared grids.
    public void ClearShared()
    {
        // Per-day remote, individual and nursing rows are kept.
        Array.Clear(_sharedAwake);
        Array.Clear(_sharedAsleep);
    }

    /// A copy of the whole pattern.
    public StaffingPattern Copy()
    {
        // The array properties are getter-only, so values are copied into the copy's own arrays,
        // and no array is shared with the source.
        var copy = new StaffingPattern();
        for (var band = 0; band < Bands; band++)
            for (var day = 0; day < Days; day++)
            {
                copy._sharedAwake[band, day] = _sharedAwake[band, day];
                copy._sharedAsleep[band, day] = _sharedAsleep[band, day];
            }
        Array.Copy(RemoteAwake, copy.RemoteAwake, Days);
        Array.Copy(IndividualAwake, copy.IndividualAwake, Days);
        Array.Copy(IndividualAsleep, copy.IndividualAsleep, Days);
        Array.Copy(RegisteredNurse, copy.RegisteredNurse, Days);
        Array.Copy(LicensedPracticalNurse, copy.LicensedPracticalNurse, Days);
        return copy;
    }

    static decimal ColumnTotal(decimal[,] grid, int day)
    {
        var total = 0m;
        for (var band = 0; band < Bands; band++) total += grid[band, day];
        return total;
    }

    /// <summary>
    /// This sums all 168 cells. Averages divides the result by 7, so one staff in every band gives
    /// 168, a daily average of 24.
    /// </summary>
    static decimal GridTotal(decimal[,] grid)
    {
        var total = 0m;
        for (var day = 0; day < Days; day++) total += ColumnTotal(grid, day);
        return total;
    }
}

/// Daily averages for every staffing row of one rate.
public sealed record StaffingAverages
{
    public static readonly StaffingAverages None = new();

    public decimal SharedAwake { get; init; }
    public decimal SharedAsleep { get; init; }
    public decimal SharedRemote { get; init; }
    public decimal IndividualAwake { get; init; }
    public decimal IndividualAsleep { get; init; }
    public decimal RegisteredNurse { get; init; }
    public decimal LicensedPracticalNurse { get; init; }
}
