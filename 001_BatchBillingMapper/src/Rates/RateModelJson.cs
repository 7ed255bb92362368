using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchBilling.Mapper.Rates;

/// <summary>
/// JSON round-trip for a rate model — its rate inputs and its staffing — so it can be saved and
/// re-opened. The document records a shape number so it stays decodable if the inputs change.
///
/// Each document deserialises to its own plain DTO and is rebuilt from the domain rather than through
/// it, so <see cref="RateInputs" /> and <see cref="StaffingPattern" /> stay plain classes with no
/// serialisation attributes.
/// </summary>
public static class RateModelJson
{
    public const int Shape = 1;

    // Read leniently: a document saved by an older shape may name a field since removed. That is skipped
    // and the rest read, so an old save still restores.
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public static string InputsToJson(RateInputs inputs) => JsonSerializer.Serialize(InputsDto.From(inputs), Options);

    /// <summary>
    /// Restores rate inputs, or a set built from <paramref name="fallback"/> when the text is missing or
    /// unreadable.
    /// </summary>
    public static RateInputs InputsFromJson(string json, FrameworkConstants fallback)
    {
        if (string.IsNullOrWhiteSpace(json)) return RateInputs.From(fallback);
        try
        {
            // A document that is the literal `null` deserialises to no object, so it falls back
            // the same way as blank or malformed text.
            return JsonSerializer.Deserialize<InputsDto>(json, Options) is { } dto ? dto.ToInputs() : RateInputs.From(fallback);
        }
        catch (JsonException)
        {
            // Only JSON parse and shape errors are turned into the fallback here.
            return RateInputs.From(fallback);
        }
    }

    public static string StaffingToJson(StaffingPattern pattern) => JsonSerializer.Serialize(StaffingDto.From(pattern), Options);

    /// <summary>Restores staffing, or an empty pattern when the text is missing or unreadable.</summary>
    public static StaffingPattern StaffingFromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new StaffingPattern();
        try
        {
            // A literal `null` document yields an empty pattern rather than null.
            return JsonSerializer.Deserialize<StaffingDto>(json, Options)?.ToPattern() ?? new StaffingPattern();
        }
        catch (JsonException)
        {
            return new StaffingPattern();
        }
    }

    /// <summary>
    /// The plain serialisable carrier for <see cref="RateInputs" />. A field absent from the document reads
    /// as its default; <see cref="ToInputs" /> falls back for a missing framework or county and for a
    /// <c>DaysPerYear</c> that is not positive, which becomes 365.
    /// </summary>
    private sealed record InputsDto
    {
        /// <summary>
        /// This is written into every saved document. It is an int and never null, so
        /// WhenWritingNull does not drop it.
        /// </summary>
        public int Shape { get; init; } = RateModelJson.Shape;
        /// <summary>
        /// This reads as null when the field is absent. WhenWritingNull also omits it on save when
        /// the key is null, and ToInputs then substitutes the default framework key.
        /// </summary>
        public string Framework { get; init; }
        public string County { get; init; }
        public int Capacity { get; init; }
        public decimal BaseWage { get; init; }
        public decimal Cwf { get; init; }
        public decimal OvernightWage { get; init; }
        public decimal IndividualAsleepWage { get; init; }
        public decimal SupervisionWage { get; init; }
        public decimal SupervisionPercent { get; init; }
        public decimal RnWage { get; init; }
        public decimal LpnWage { get; init; }
        public decimal ReliefPercent { get; init; }
        public decimal RegularlyHomeHoursPerWeek { get; init; }
        public int RegularlyHomeResidents { get; init; }
        public decimal UnexpectedDaysPerYear { get; init; }
        public decimal HoursPerOccurrence { get; init; }
        public decimal ServiceDaysPerYear { get; init; }
        public decimal IndividualRemoteHours { get; init; }
        public bool RequiresAwakeOvernight { get; init; }
        public int ResidentsRequiringAwakeOvernight { get; init; }
        public decimal CustomizationHourlyAddOn { get; init; }
        public decimal TaxesAndWorkersComp { get; init; }
        public decimal OtherBenefits { get; init; }
        public decimal TransportationAnnual { get; init; }
        public decimal GeneralAndAdministrative { get; init; }
        public decimal ProgramSupport { get; init; }
        public decimal UtilizationAndAbsence { get; init; }
        public decimal ProgramSupportAnnual { get; init; }
        public decimal BudgetNeutralityFactor { get; init; }
        /// <summary>
        /// Zero or negative, including a field absent from an older save, would make a bad per-day
        /// divisor, so ToInputs turns it into 365. For example, 0 reads back as 365 and 360 stays
        /// 360.
        /// </summary>
        public decimal DaysPerYear { get; init; }

        public static InputsDto From(RateInputs i) => new()
        {
            Framework = i.FrameworkKey, County = i.CountyName, Capacity = i.LicensedCapacity,
            BaseWage = i.BaseWage, Cwf = i.CompetitiveWorkforceFactor,
            OvernightWage = i.OvernightWage, IndividualAsleepWage = i.IndividualAsleepWage,
            SupervisionWage = i.SupervisionWage, SupervisionPercent = i.SupervisionPercent,
            RnWage = i.RegisteredNurseWage, LpnWage = i.LicensedPracticalNurseWage, ReliefPercent = i.ReliefPercent,
            RegularlyHomeHoursPerWeek = i.DayHours.RegularlyHome.HoursPerWeek,
            RegularlyHomeResidents = i.DayHours.RegularlyHome.ResidentsHomeInTheDay,
            UnexpectedDaysPerYear = i.DayHours.NotRegularlyHome.UnexpectedDaysPerYear,
            HoursPerOccurrence = i.DayHours.NotRegularlyHome.HoursPerOccurrence,
            ServiceDaysPerYear = i.DayHours.NotRegularlyHome.ServiceDaysPerYear,
            IndividualRemoteHours = i.IndividualRemoteHours,
            RequiresAwakeOvernight = i.RequiresAwakeOvernight,
            ResidentsRequiringAwakeOvernight = i.ResidentsRequiringAwakeOvernight,
            CustomizationHourlyAddOn = i.CustomizationHourlyAddOn,
            TaxesAndWorkersComp = i.TaxesAndWorkersComp, OtherBenefits = i.OtherBenefits,
            TransportationAnnual = i.TransportationAnnual, GeneralAndAdministrative = i.GeneralAndAdministrative,
            ProgramSupport = i.ProgramSupport, UtilizationAndAbsence = i.UtilizationAndAbsence,
            ProgramSupportAnnual = i.ProgramSupportAnnual,
            BudgetNeutralityFactor = i.BudgetNeutralityFactor, DaysPerYear = i.DaysPerYear,
        };

        /// <summary>
        /// Every nested DayHours object is rebuilt fresh, so the restored inputs never share
        /// instances with the DTO.
        /// </summary>
        public RateInputs ToInputs() => new()
        {
            FrameworkKey = Framework ?? "dwrs-residential-corporate-basic",
            CountyName = County ?? "Select County",
            LicensedCapacity = Capacity,
            BaseWage = BaseWage, CompetitiveWorkforceFactor = Cwf,
            OvernightWage = OvernightWage, IndividualAsleepWage = IndividualAsleepWage,
            SupervisionWage = SupervisionWage, SupervisionPercent = SupervisionPercent,
            RegisteredNurseWage = RnWage, LicensedPracticalNurseWage = LpnWage, ReliefPercent = ReliefPercent,
            DayHours = new DayHours
            {
                RegularlyHome = new RegularlyHomeHours
                {
                    HoursPerWeek = RegularlyHomeHoursPerWeek,
                    ResidentsHomeInTheDay = RegularlyHomeResidents,
                },
                NotRegularlyHome = new NotRegularlyHomeHours
                {
                    UnexpectedDaysPerYear = UnexpectedDaysPerYear,
                    HoursPerOccurrence = HoursPerOccurrence,
                    ServiceDaysPerYear = ServiceDaysPerYear,
                },
            },
            IndividualRemoteHours = IndividualRemoteHours,
            RequiresAwakeOvernight = RequiresAwakeOvernight,
            ResidentsRequiringAwakeOvernight = ResidentsRequiringAwakeOvernight,
            CustomizationHourlyAddOn = CustomizationHourlyAddOn,
            TaxesAndWorkersComp = TaxesAndWorkersComp, OtherBenefits = OtherBenefits,
            TransportationAnnual = TransportationAnnual, GeneralAndAdministrative = GeneralAndAdministrative,
            ProgramSupport = ProgramSupport, UtilizationAndAbsence = UtilizationAndAbsence,
            ProgramSupportAnnual = ProgramSupportAnnual,
            BudgetNeutralityFactor = BudgetNeutralityFactor,
            DaysPerYear = DaysPerYear > 0m ? DaysPerYear : 365m,
        };
    }

    /// <summary>
    /// The plain serialisable carrier for <see cref="StaffingPattern" />. Each shared week is flattened to
    /// 168 numbers, hour by hour with the seven days of each hour together; an array that reads back
    /// shorter than expected is padded with zeros.
    /// </summary>
    private sealed record StaffingDto
    {
        public int Shape { get; init; } = RateModelJson.Shape;
        /// <summary>
        /// Empty rather than null, so a document missing an array still reads back. At() then pads
        /// every slot with zero.
        /// </summary>
        public decimal[] SharedAwake { get; init; } = System.Array.Empty<decimal>();
        public decimal[] SharedAsleep { get; init; } = System.Array.Empty<decimal>();
        public decimal[] Remote { get; init; } = System.Array.Empty<decimal>();
        public decimal[] IndividualAwake { get; init; } = System.Array.Empty<decimal>();
        public decimal[] IndividualAsleep { get; init; } = System.Array.Empty<decimal>();
        public decimal[] Rn { get; init; } = System.Array.Empty<decimal>();
        public decimal[] Lpn { get; init; } = System.Array.Empty<decimal>();

        public static StaffingDto From(StaffingPattern pattern)
        {
            // 24 hours × 7 days gives 168 slots. The index is hour * 7 + day, so hour 2, day 3
            // lands at 17. ToPattern uses the same formula, and changing either one alone would
            // scramble existing saves.
            var sharedAwake = new decimal[StaffingPattern.Bands * StaffingPattern.Days];
            var sharedAsleep = new decimal[StaffingPattern.Bands * StaffingPattern.Days];
            for (var hour = 0; hour < StaffingPattern.Bands; hour++)
            {
                for (var day = 0; day < StaffingPattern.Days; day++)
                {
                    sharedAwake[(hour * StaffingPattern.Days) + day] = pattern.SharedAwakeAt(hour, day);
                    sharedAsleep[(hour * StaffingPattern.Days) + day] = pattern.SharedAsleepAt(hour, day);
                }
            }

            // The spread expressions copy the pattern's arrays into new ones, so later edits to
            // the pattern do not alter a DTO already built.
            return new StaffingDto
            {
                SharedAwake = sharedAwake, SharedAsleep = sharedAsleep,
                Remote = [.. pattern.RemoteAwake], IndividualAwake = [.. pattern.IndividualAwake],
                IndividualAsleep = [.. pattern.IndividualAsleep],
                Rn = [.. pattern.RegisteredNurse], Lpn = [.. pattern.LicensedPracticalNurse],
            };
        }

        public StaffingPattern ToPattern()
        {
            var pattern = new StaffingPattern();
            for (var hour = 0; hour < StaffingPattern.Bands; hour++)
            {
                for (var day = 0; day < StaffingPattern.Days; day++)
                {
                    // This must match the layout in From. Days vary fastest, so the seven days of
                    // one hour sit together.
                    var flat = (hour * StaffingPattern.Days) + day;
                    pattern.SetSharedAwake(hour, day, At(SharedAwake, flat));
                    pattern.SetSharedAsleep(hour, day, At(SharedAsleep, flat));
                }
            }

            // The pattern's own arrays set the length. Extra saved entries are ignored, and
            // missing ones become zero.
            CopyDays(Remote, pattern.RemoteAwake);
            CopyDays(IndividualAwake, pattern.IndividualAwake);
            CopyDays(IndividualAsleep, pattern.IndividualAsleep);
            CopyDays(Rn, pattern.RegisteredNurse);
            CopyDays(Lpn, pattern.LicensedPracticalNurse);
            return pattern;
        }

        /// <summary>
        /// The bounds check lets a short, empty or absent array restore as zeros instead of
        /// throwing.
        /// </summary>
        private static decimal At(decimal[] values, int index) => index >= 0 && index < values.Length ? values[index] : 0m;

        private static void CopyDays(decimal[] from, decimal[] into)
        {
            for (var day = 0; day < into.Length; day++)
            {
                into[day] = At(from, day);
            }
        }
    }
}
