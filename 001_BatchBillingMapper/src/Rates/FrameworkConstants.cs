namespace BatchBilling.Mapper.Rates;

/// <summary>
/// Named rate constants used by the rate calculator. No policy value is
/// hard-coded inside a calculation. Every number that feeds a premium or
/// the program support add-on lives here.
///
/// <para>
/// These are reference data a county program manager can review and correct
/// without code knowledge. A rate-framework revision (a new effective date)
/// arrives as a new <see cref="FrameworkConstants"/> value.
/// </para>
/// </summary>
public sealed record FrameworkConstants
{
    /// <summary>
    /// The framework version key (e.g. <c>"2026-04"</c>).
    /// </summary>
    public required string Version { get; init; }

    /// <summary>
    /// The date from which this framework applies (inclusive).
    /// </summary>
    public required DateOnly EffectiveFrom { get; init; }

    /// <summary>
    /// Hourly wage before employer-paid taxes, workers' compensation, and
    /// other benefits.
    /// </summary>
    public decimal BaseWage { get; init; }

    /// <summary>
    /// Competitive-Workforce-Factor rate.
    /// </summary>
    public decimal CompetitiveWorkforceFactor { get; init; }

    /// <summary>
    /// Hourly rate for exempt overnight staff.
    /// </summary>
    public decimal OvernightWage { get; init; }

    /// <summary>
    /// Hourly rate for exempt individual-asleep staff.
    /// </summary>
    public decimal IndividualAsleepWage { get; init; }

    /// <summary>
    /// Supervision wage rate per hour.
    /// </summary>
    public decimal SupervisionWage { get; init; }

    /// <summary>
    /// Fraction of direct-service hours on which supervision is billed.
    /// </summary>
    public decimal SupervisionPercent { get; init; }

    /// <summary>
    /// Hourly rate for registered nurse hours.
    /// </summary>
    public decimal RegisteredNurseWage { get; init; }

    /// <summary>
    /// Hourly rate for licensed practical nurse hours.
    /// </summary>
    public decimal LicensedPracticalNurseWage { get; init; }

    /// <summary>
    /// Relief factor: the share of staff hours reserved as leave time.
    /// </summary>
    public decimal ReliefPercent { get; init; }

    /// <summary>
    /// Employer taxes and worker's compensation (FICA, FUI, SUI, and similar
    /// statutory employer taxes and premiums), applied to each
    /// direct-service staff pay rate.
    /// </summary>
    public decimal TaxesAndWorkersComp { get; init; }

    /// <summary>
    /// Other benefits (health/welfare, retirement, vacation and paid leave,
    /// and similar benefits), applied to each direct-service staff
    /// pay rate with <see cref="TaxesAndWorkersComp"/>.
    /// </summary>
    public decimal OtherBenefits { get; init; }

    /// <summary>
    /// Total benefit percentage applied to direct-service staff pay rates:
    /// <see cref="TaxesAndWorkersComp"/> plus <see cref="OtherBenefits"/>.
    /// </summary>
    public decimal BenefitPercent => TaxesAndWorkersComp + OtherBenefits;

    /// <summary>
    /// General and administrative (G&amp;A) percentage.
    /// </summary>
    public decimal GeneralAndAdministrative { get; init; }

    /// <summary>
    /// Program support allowance percentage.
    /// </summary>
    public decimal ProgramSupport { get; init; }

    /// <summary>
    /// Projected utilization and staff absences percentage.
    /// </summary>
    public decimal UtilizationAndAbsence { get; init; }

    /// <summary>
    /// Program-support-related indirect rate: <see cref="GeneralAndAdministrative"/>
    /// plus <see cref="ProgramSupport"/> plus <see cref="UtilizationAndAbsence"/>.
    /// </summary>
    public decimal ProgramRelatedPercent => GeneralAndAdministrative + ProgramSupport + UtilizationAndAbsence;

    /// <summary>
    /// Annual program support dollar amount.
    /// </summary>
    public decimal ProgramSupportAnnual { get; init; }

    /// <summary>
    /// Transportation cost options the county may select per client, with
    /// their costs.
    /// </summary>
    public IReadOnlyList<TransportOption> TransportOptions { get; init; } = [];

    /// <summary>
    /// Client-customization cost options the county may select per client,
    /// with their costs.
    /// </summary>
    public IReadOnlyList<CustomizationOption> CustomizationOptions { get; init; } = [];

    /// <summary>
    /// The cost-of-living adjustments, each with its label and percent.
    /// </summary>
    public IReadOnlyList<(string Label, decimal Percent)> ColaSteps { get; init; } = [];

    /// <summary>
    /// Number of days per year used by the per-hour arithmetic.
    /// </summary>
    public decimal DaysPerYear { get; init; } = 365m;

    /// <summary>
    /// The framework effective from 1 April 2026.
    /// </summary>
    public static readonly FrameworkConstants April2026 = new()
    {
        Version = "2026-04",
        EffectiveFrom = new DateOnly(2026, 4, 1),
        BaseWage = 17.02m,
        CompetitiveWorkforceFactor = 0.067m,
        OvernightWage = 11.41m,
        IndividualAsleepWage = 11.41m,
        SupervisionWage = 23.64m,
        SupervisionPercent = 0.11m,
        RegisteredNurseWage = 41.07m,
        LicensedPracticalNurseWage = 24.90m,
        ReliefPercent = 0.0871m,
        TaxesAndWorkersComp = 0.1156m,
        OtherBenefits = 0.1204m,
        GeneralAndAdministrative = 0.1325m,
        ProgramSupport = 0.013m,
        UtilizationAndAbsence = 0.039m,
        ProgramSupportAnnual = 2832.90m,
        TransportOptions =
        [
            new TransportOption("No transportation", 0m),
            new TransportOption("Standard vehicle", 2184.16m),
            new TransportOption("Adapted vehicle with lift", 3900.26m),
        ],
        CustomizationOptions =
        [
            new CustomizationOption("No customization", 0m),
            new CustomizationOption("Deaf or hard of hearing", 2.50m),
        ],
        ColaSteps =
        [
            ("4/1/2014 COLA", 0.01m),
            ("7/1/2014 COLA", 0.05m),
            ("7/1/2015 COLA", 0.01m),
        ],
    };
}
