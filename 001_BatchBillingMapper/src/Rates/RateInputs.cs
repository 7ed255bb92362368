namespace BatchBilling.Mapper.Rates;

/// <summary>
/// Workbook-shaped input for the calibrated rate builder.
/// </summary>
public sealed record RateInputs
{
    /// <summary>
    /// These initialisers are the defaults for any instance built with an object initialiser or a
    /// with-expression. From copies only the wage, factor, overhead and day-count values. The
    /// framework key, county, capacity, staffing, day hours, overnight settings, add-on and
    /// budget-neutrality factor keep the values declared here unless the caller sets them.
    /// </summary>
    private readonly string _frameworkKey = "dwrs-residential-corporate-basic";
    /// <summary>
    /// The placeholder is a real string, not null, so an unset county and an explicitly null county
    /// are different values.
    /// </summary>
    private readonly string? _countyName = "Select County";
    private readonly int _licensedCapacity = 4;
    private readonly decimal _baseWage;
    private readonly decimal _competitiveWorkforceFactor;
    private readonly decimal _overnightWage;
    private readonly decimal _individualAsleepWage;
    private readonly decimal _supervisionWage;
    private readonly decimal _supervisionPercent;
    private readonly decimal _registeredNurseWage;
    private readonly decimal _licensedPracticalNurseWage;
    private readonly decimal _reliefPercent;
    /// <summary>
    /// Starts as StaffingAverages.None, not null, so readers of Staffing never see null unless a
    /// caller passes it in.
    /// </summary>
    private readonly StaffingAverages _staffing = StaffingAverages.None;
    /// <summary>
    /// Starts as DayHours.None for the same reason as the staffing default.
    /// </summary>
    private readonly DayHours _dayHours = DayHours.None;
    private readonly decimal _individualRemoteHours;
    private readonly bool _requiresAwakeOvernight;
    /// <summary>
    /// Defaults to 1 even while RequiresAwakeOvernight is false, so the count alone does not say
    /// whether awake overnight applies.
    /// </summary>
    private readonly int _residentsRequiringAwakeOvernight = 1;
    private readonly decimal _customizationHourlyAddOn;
    private readonly decimal _taxesAndWorkersComp;
    private readonly decimal _otherBenefits;
    private readonly decimal _transportationAnnual;
    private readonly decimal _generalAndAdministrative;
    private readonly decimal _programSupport;
    private readonly decimal _utilizationAndAbsence;
    /// <summary>
    /// Kept separate from ProgramSupport: From fills each one from its own constant, so one cannot
    /// stand in for the other.
    /// </summary>
    private readonly decimal _programSupportAnnual;
    /// <summary>
    /// A value of 1 leaves results unscaled until a caller overrides it. From never sets it.
    /// </summary>
    private readonly decimal _budgetNeutralityFactor = 1m;
    /// <summary>
    /// 365 applies only when From is not used, because From always copies the days-per-year value
    /// from the constants.
    /// </summary>
    private readonly decimal _daysPerYear = 365m;

    /// <summary>
    /// Versioned bundle identifier. Defaults to the shipped framework.
    /// </summary>
    public string FrameworkKey
    {
        get => _frameworkKey;
        // The init accessors write straight to the readonly fields. A with-expression copies every
        // field and then overwrites only the ones it names, so the defaults and any values From
        // set are kept.
        init => _frameworkKey = value;
    }

    /// <summary>
    /// Selected county. Defaults to the "Select County" placeholder.
    /// </summary>
    public string? CountyName
    {
        get => _countyName;
        init => _countyName = value;
    }

    /// <summary>
    /// Licensed bed census. Defaults to 4.
    /// </summary>
    public int LicensedCapacity
    {
        get => _licensedCapacity;
        init => _licensedCapacity = value;
    }

    /// <summary>
    /// Direct-care base wage, hourly.
    /// </summary>
    public decimal BaseWage
    {
        get => _baseWage;
        init => _baseWage = value;
    }

    /// <summary>
    /// Competitive workforce factor.
    /// </summary>
    public decimal CompetitiveWorkforceFactor
    {
        get => _competitiveWorkforceFactor;
        init => _competitiveWorkforceFactor = value;
    }

    /// <summary>
    /// Overnight-wake staff wage, hourly.
    /// </summary>
    public decimal OvernightWage
    {
        get => _overnightWage;
        init => _overnightWage = value;
    }

    /// <summary>
    /// Sleeping-overnight individual wage, hourly.
    /// </summary>
    public decimal IndividualAsleepWage
    {
        get => _individualAsleepWage;
        init => _individualAsleepWage = value;
    }

    /// <summary>
    /// Supervision-staff wage, hourly.
    /// </summary>
    public decimal SupervisionWage
    {
        get => _supervisionWage;
        init => _supervisionWage = value;
    }

    /// <summary>
    /// Supervision-staff percentage (0-1).
    /// </summary>
    public decimal SupervisionPercent
    {
        get => _supervisionPercent;
        init => _supervisionPercent = value;
    }

    /// <summary>
    /// Registered-nurse wage, hourly.
    /// </summary>
    public decimal RegisteredNurseWage
    {
        get => _registeredNurseWage;
        init => _registeredNurseWage = value;
    }

    /// <summary>
    /// Licensed-practical-nurse wage, hourly.
    /// </summary>
    public decimal LicensedPracticalNurseWage
    {
        get => _licensedPracticalNurseWage;
        init => _licensedPracticalNurseWage = value;
    }

    /// <summary>
    /// Relief percentage (0-1).
    /// </summary>
    public decimal ReliefPercent
    {
        get => _reliefPercent;
        init => _reliefPercent = value;
    }

    /// <summary>
    /// Staffing-table averages.
    /// </summary>
    public StaffingAverages Staffing
    {
        get => _staffing;
        init => _staffing = value;
    }

    /// <summary>
    /// Weekly-hours matrix by day of week.
    /// </summary>
    public DayHours DayHours
    {
        get => _dayHours;
        init => _dayHours = value;
    }

    /// <summary>
    /// Individual remote-support override. Zero by default.
    /// </summary>
    public decimal IndividualRemoteHours
    {
        get => _individualRemoteHours;
        init => _individualRemoteHours = value;
    }

    /// <summary>
    /// Awake-overnight requirement flag.
    /// </summary>
    public bool RequiresAwakeOvernight
    {
        get => _requiresAwakeOvernight;
        init => _requiresAwakeOvernight = value;
    }

    /// <summary>
    /// Number of residents requiring an awake overnight staff bundle. Defaults to 1.
    /// </summary>
    public int ResidentsRequiringAwakeOvernight
    {
        get => _residentsRequiringAwakeOvernight;
        init => _residentsRequiringAwakeOvernight = value;
    }

    /// <summary>
    /// Optional hourly add-on. Defaults to 0.
    /// </summary>
    public decimal CustomizationHourlyAddOn
    {
        get => _customizationHourlyAddOn;
        init => _customizationHourlyAddOn = value;
    }

    /// <summary>
    /// Taxes-and-workers-comp load factor.
    /// </summary>
    public decimal TaxesAndWorkersComp
    {
        get => _taxesAndWorkersComp;
        init => _taxesAndWorkersComp = value;
    }

    /// <summary>
    /// Copied as-is from the framework constants by From, with no range check here.
    /// </summary>
    public decimal OtherBenefits
    {
        get => _otherBenefits;
        init => _otherBenefits = value;
    }

    /// <summary>
    /// Annual transportation allowance (taken from the first configured transport option).
    /// </summary>
    public decimal TransportationAnnual
    {
        // From takes the annual amount of the first transport option only and ignores the rest.
        // With no options it uses 0, so an empty list can't throw an index error.
        get => _transportationAnnual;
        init => _transportationAnnual = value;
    }

    /// <summary>
    /// Copied as-is from the framework constants by From.
    /// </summary>
    public decimal GeneralAndAdministrative
    {
        get => _generalAndAdministrative;
        init => _generalAndAdministrative = value;
    }

    /// <summary>
    /// Copied as-is from the framework constants by From. This is a separate value from
    /// ProgramSupportAnnual.
    /// </summary>
    public decimal ProgramSupport
    {
        get => _programSupport;
        init => _programSupport = value;
    }

    /// <summary>
    /// Copied as-is from the framework constants by From, with no range check here.
    /// </summary>
    public decimal UtilizationAndAbsence
    {
        get => _utilizationAndAbsence;
        init => _utilizationAndAbsence = value;
    }

    /// <summary>
    /// Copied as-is from the framework constants by From. This is a separate value from
    /// ProgramSupport.
    /// </summary>
    public decimal ProgramSupportAnnual
    {
        get => _programSupportAnnual;
        init => _programSupportAnnual = value;
    }

    /// <summary>
    /// Budget-neutrality factor. Defaults to 1.
    /// </summary>
    public decimal BudgetNeutralityFactor
    {
        get => _budgetNeutralityFactor;
        // From leaves this at 1. A different factor has to be set after conversion, for example
        // with a with-expression.
        init => _budgetNeutralityFactor = value;
    }

    /// <summary>
    /// Days per year. Defaults to 365.
    /// </summary>
    public decimal DaysPerYear
    {
        get => _daysPerYear;
        init => _daysPerYear = value;
    }

    /// <summary>
    /// Converts a loaded <see cref="FrameworkConstants"/> into the engine's
    /// <see cref="RateInputs"/> shape.
    /// </summary>
    public static RateInputs From(FrameworkConstants constants)
        => new()
        {
            BaseWage = constants.BaseWage,
            CompetitiveWorkforceFactor = constants.CompetitiveWorkforceFactor,
            OvernightWage = constants.OvernightWage,
            IndividualAsleepWage = constants.IndividualAsleepWage,
            SupervisionWage = constants.SupervisionWage,
            SupervisionPercent = constants.SupervisionPercent,
            RegisteredNurseWage = constants.RegisteredNurseWage,
            LicensedPracticalNurseWage = constants.LicensedPracticalNurseWage,
            ReliefPercent = constants.ReliefPercent,
            TaxesAndWorkersComp = constants.TaxesAndWorkersComp,
            OtherBenefits = constants.OtherBenefits,
            TransportationAnnual = constants.TransportOptions.Count > 0
                ? constants.TransportOptions[0].AnnualAmount
                : 0m,
            GeneralAndAdministrative = constants.GeneralAndAdministrative,
            ProgramSupport = constants.ProgramSupport,
            UtilizationAndAbsence = constants.UtilizationAndAbsence,
            ProgramSupportAnnual = constants.ProgramSupportAnnual,
            DaysPerYear = constants.DaysPerYear,
        };
}
