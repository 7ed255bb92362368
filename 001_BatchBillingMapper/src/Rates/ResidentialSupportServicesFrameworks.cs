
/*
 * Builds a residential support services rate breakdown from RateInputs. It first derives an hourly
 * wage with the competitive workforce factor. Shared staffing is costed per resident by dividing
 * by licensed capacity, while individual staffing is costed at full hours. Supervision,
 * customization, nursing and relief are then added on top. Every step appends labelled RateLine
 * entries, with hour lines flagged IsHours, and the direct and remote subtotals go to
 * RateGrossUp.Finish together with those lines. The DayHours records supply extra daily hours that
 * are added to shared and individual awake staffing.
 */
namespace BatchBilling.Mapper.Rates;

/// <summary>
/// Residential support services — Corporate Basic framework.
/// </summary>
public sealed class CorporateBasicFramework : IRateFramework
{
    public const string Key = "dwrs-residential-corporate-basic";

    public CorporateBasicFramework(FrameworkConstants constants)
    {
        Constants = constants;
    }

    /// <summary>
    /// The explicit interface member returns the same constant, so lookups through IRateFramework
    /// and the static Key always agree.
    /// </summary>
    string IRateFramework.Key => Key;

    public string DisplayName => "Residential Support Services — Corporate Basic";

    public FrameworkConstants Constants { get; }

    public RateBreakdown Build(RateInputs inputs)
    {
        var lines = new List<RateLine>();
        // Licensed capacity is floored at 1, so shared costs never divide by zero; a capacity of 0
        // or less costs shared hours as if for one resident.
        var divisor = Math.Max(inputs.LicensedCapacity, 1);

        // Wage with competitive workforce factor.
        var wagePerHour = RateMath.Round2((inputs.BaseWage * inputs.CompetitiveWorkforceFactor) + inputs.BaseWage);
        lines.Add(new RateLine("C6", "Total wage per hour of service", wagePerHour));

        // --- Shared (home-regular) awake staffing: add the daily regularly-home hours. ---
        var sharedAwakeHours = RateMath.Round2(inputs.Staffing.SharedAwake + inputs.DayHours.RegularlyHome.HoursPerDay(divisor));
        var sharedAwakeTotal = sharedAwakeHours * wagePerHour / divisor;
        lines.Add(new RateLine("D10", "Shared daytime awake hours", sharedAwakeHours) { IsHours = true });
        lines.Add(new RateLine("D14", "Shared daytime awake, per resident", sharedAwakeTotal));

        // --- Shared remaining/asleep staffing ---
        var sharedRemainingHours = RateMath.Round2(inputs.Staffing.SharedAsleep);
        // Overnight hours are priced at OvernightWage rather than the factored wage, and they are
        // still split across residents.
        var sharedRemainingTotal = inputs.OvernightWage * sharedRemainingHours / divisor;
        lines.Add(new RateLine("C18", "Shared overnight hours", sharedRemainingHours) { IsHours = true });
        lines.Add(new RateLine("D18", "Shared overnight, per resident", sharedRemainingTotal));

        // --- Awake overnight customization ---
        decimal customizationAwake = 0m;
        if (inputs.RequiresAwakeOvernight)
        {
            // The number of residents is floored at 1 to avoid dividing by zero. With a wage of
            // 18, an overnight wage of 12 and 3 residents, the add-on is 2 per hour, so 10
            // overnight hours give 20.
            var residentsNeedingAwake = Math.Max(inputs.ResidentsRequiringAwakeOvernight, 1);
            var customizationAddOn = RateMath.Round2((wagePerHour - inputs.OvernightWage) / residentsNeedingAwake);
            customizationAwake = sharedRemainingHours * customizationAddOn;
        }
        // This line is added even when awake overnight is not required; it then holds 0.
        lines.Add(new RateLine("D22", "Awake overnight customization", customizationAwake));

        // --- Shared remote staffing ---
        var sharedRemoteHours = RateMath.Round2(inputs.Staffing.SharedRemote);
        var sharedRemoteTotal = wagePerHour * sharedRemoteHours / divisor;
        lines.Add(new RateLine("D26", "Shared remote hours", sharedRemoteHours) { IsHours = true });
        lines.Add(new RateLine("D30", "Shared remote, per resident", sharedRemoteTotal));

        // --- Individual on-site awake staffing (not a regularly-home resident) ---
        var individualAwakeHours = RateMath.Round2(inputs.Staffing.IndividualAwake + inputs.DayHours.NotRegularlyHome.HoursPerDay);
        // Individual hours are not divided by capacity, so the whole cost lands on this resident.
        var individualAwakeTotal = individualAwakeHours * wagePerHour;
        lines.Add(new RateLine("D34", "Individual on-site awake hours", individualAwakeHours) { IsHours = true });
        lines.Add(new RateLine("E34", "Individual on-site awake", individualAwakeTotal));

        // --- Individual asleep staffing ---
        var individualAsleepHours = RateMath.Round2(inputs.Staffing.IndividualAsleep);
        var individualAsleepTotal = individualAsleepHours * inputs.IndividualAsleepWage;
        lines.Add(new RateLine("D38", "Individual asleep hours", individualAsleepHours) { IsHours = true });
        lines.Add(new RateLine("E38", "Individual asleep", individualAsleepTotal));

        // --- Individual remote staffing ---
        var individualRemoteHours = RateMath.Round2(inputs.IndividualRemoteHours);
        var individualRemoteTotal = wagePerHour * individualRemoteHours;
        lines.Add(new RateLine("D42", "Individual remote hours", individualRemoteHours) { IsHours = true });
        lines.Add(new RateLine("E42", "Individual remote", individualRemoteTotal));

        // --- Supervision across all direct-care hours ---
        var directCareHours =
            (sharedAwakeHours / divisor) +
            (sharedRemainingHours / divisor) +
            (sharedRemoteHours / divisor) +
            individualAwakeHours +
            individualAsleepHours +
            individualRemoteHours;
        // Shared hours enter the supervision base as per-resident shares, while individual hours
        // count in full. SupervisionPercent is multiplied in as given.
        var supervisionTotalHours = directCareHours * inputs.SupervisionPercent;
        var supervisionCost = supervisionTotalHours * inputs.SupervisionWage;
        lines.Add(new RateLine("D46", "Supervision hours", supervisionTotalHours) { IsHours = true });
        lines.Add(new RateLine("E46", "Direct care supervision", supervisionCost));

        // --- Staffing customization (hourly add-on) ---
        // Applies the add-on against the on-site hours (shared-regular awake/remaining + individual awake/asleep).
        var customizationHours = inputs.CustomizationHourlyAddOn > 0m
            ? individualAwakeHours + individualAsleepHours + (sharedAwakeHours / divisor) + (sharedRemainingHours / divisor)
            : 0m;
        var customizationCost = customizationHours * inputs.CustomizationHourlyAddOn;
        lines.Add(new RateLine("D50", "Customization hours", customizationHours) { IsHours = true });
        lines.Add(new RateLine("E50", "Staffing customization", customizationCost));

        // --- Nursing ---
        var nurseHours = RateMath.Round2(inputs.Staffing.RegisteredNurse);
        var nurseTotal = inputs.RegisteredNurseWage * nurseHours;
        var practicalHours = RateMath.Round2(inputs.Staffing.LicensedPracticalNurse);
        var practicalTotal = inputs.LicensedPracticalNurseWage * practicalHours;
        lines.Add(new RateLine("D55", "RN hours", nurseHours) { IsHours = true });
        lines.Add(new RateLine("E55", "RN", nurseTotal));
        lines.Add(new RateLine("D59", "LPN hours", practicalHours) { IsHours = true });
        lines.Add(new RateLine("E59", "LPN", practicalTotal));

        // --- Relief staffing (percent of service staffing, all categories together) ---
        var reliefTotal = inputs.ReliefPercent * (
            sharedAwakeTotal +
            sharedRemainingTotal +
            customizationAwake +
            individualAwakeTotal +
            individualAsleepTotal +
            supervisionCost +
            customizationCost +
            nurseTotal +
            practicalTotal);
        lines.Add(new RateLine("F63", "Relief staffing", reliefTotal));

        // --- Category subtotals ---
        var directStaffing = individualAwakeTotal
            + individualAsleepTotal
            + customizationAwake
            + supervisionCost
            + sharedAwakeTotal
            + customizationCost
            + nurseTotal
            + practicalTotal
            + reliefTotal
            + sharedRemainingTotal;

        var remoteStaffing = sharedRemoteTotal + individualRemoteTotal;

        lines.Add(new RateLine("C68", "Total staffing", directStaffing));
        lines.Add(new RateLine("C71", "Total remote shared staffing", remoteStaffing));

        // Both subtotals and the accumulated lines are handed on, and the breakdown comes from
        // RateGrossUp.Finish.
        return RateGrossUp.Finish(inputs, this, directStaffing, remoteStaffing, lines);
    }
}

/// <summary>
/// How many hours a home resident is home which affects how an individuals staffing can be calculated.
/// </summary>
public sealed record DayHours
{
    /// <summary>
    /// A shared default instance; since the record has init-only properties, it can be reused.
    /// </summary>
    public static readonly DayHours None = new();
    /// <summary>
    /// How many hours if regularly home.
    /// </summary>
    public RegularlyHomeHours RegularlyHome { get; init; } = new();
    
    /// <summary>
    /// How many hours if not regularly home.
    /// </summary>
    public NotRegularlyHomeHours NotRegularlyHome { get; init; } = new();
}

/// <summary>
/// Details about regularly home hours.
/// </summary>
public sealed record RegularlyHomeHours
{
    public decimal HoursPerWeek { get; init; }
    /// <summary>
    /// When this is set to 0 or less, the guard in HoursPerDay returns 0 instead of dividing.
    /// </summary>
    public int ResidentsHomeInTheDay { get; init; } = 1; // safety to prevent any division by zero
    public decimal HoursPerDay(int licensedCapacity)
    {
        // Weekly hours are turned into daily hours per resident home in the day, then multiplied
        // by capacity (floored at 1). For example, 21 / 7 / 3 × 2 = 2.
        return ResidentsHomeInTheDay > 0 ? HoursPerWeek / 7 / ResidentsHomeInTheDay * Math.Max(licensedCapacity, 1) : 0;
    }
}
/// <summary>
/// Details about not regularly home hours.
/// </summary>
public sealed record NotRegularlyHomeHours
{
    public decimal UnexpectedDaysPerYear { get; init; }
    public decimal HoursPerOccurrence { get; init; } = 8;
    public decimal ServiceDaysPerYear { get; init; } = 365;
    /// <summary>
    /// For example, 10 unexpected days at 8 hours each gives 80 hours a year.
    /// </summary>
    public decimal AnnualHours => UnexpectedDaysPerYear * HoursPerOccurrence;
    /// <summary>
    /// The annual hours are spread over the service days, so 80 / 365 is about 0.22 hours a day;
    /// when ServiceDaysPerYear is 0 or less, the result is 0.
    /// </summary>
    public decimal HoursPerDay => ServiceDaysPerYear > 0 ? AnnualHours / ServiceDaysPerYear : 0;
}

/// <summary>
/// These are positional value records, so two options with the same label and amount compare equal.
/// </summary>
public sealed record TransportOption(string Label, decimal AnnualAmount);
public sealed record CustomizationOption(string Label, decimal HourlyAddOn);
