using System.Globalization;
using BatchBilling.Mapper.Model;

namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// The conversion from a normalised <see cref="ImportRow"/> to the typed
/// <see cref="RowRecord"/>.
/// <para>
/// Every workbook or CSV the mapper reads becomes one of these before anything else
/// happens, so a billing-run builder sitting above the mapper sees a clean structure
/// rather than untyped cells it would have to parse again.
/// </para>
/// <para>
/// Facility-location columns are carried through where the supplied sheet has them.
/// </para>
/// </summary>
public static class RowRecordFactory
{
    public static RowRecord ToRecord(ImportRow row)
    {
        var start = Date(row["Service Date"]);
        // Without an End Date column the row is one day long; an unparseable date falls back to
        // default (0001-01-01) rather than throwing.
        var end = row.Has("End Date") ? Date(row["End Date"]) : start;

        return new RowRecord
        {
            RowNumber = row.RowNumber,
            ClientId = row["Client ID"],
            LastName = row["Last Name"],
            FirstName = row["First Name"],
            DateOfBirth = Date(row["DOB"]),
            MedicalAssistanceNumber = row["MA#"],
            ServiceAgreementNumber = row["Prior Authorization Number"],
            ProcedureCode = row["Procedure Code"],
            ProcedureModifiers = Modifiers(row),
            Units = ChargeRule.Units(row),
            Charge = ChargeRule.Of(row),
            UnitRate = ChargeRule.RateOf(row),
            StartDate = start,
            EndDate = end,
            DiagnosisCode = StripDecimal(row["Principal Diagnosis"]),
            DiagnosisPointerCode = StripDecimal(row["Diagnosis"]),
            SecondaryDiagnoses = Secondaries(row),
            AdmissionDate = row.Has("Admission Date") ? Date(row["Admission Date"]) : null,
            ServiceFacility = new ServiceFacility
            {
                Name = row["Facility Location Name"],
                Address = new PostalAddress(
                    row["Facility Location Address"],
                    Blank(row["Facility Location Address 2"]),
                    row["Facility Location City"],
                    row["Facility Location State"],
                    row["Facility Location Zip Code"]),
                PrimaryId = ProviderIdentifier.From(
                    row["Facility Location Identifier Code"], row["Facility Location Identifier"]),
                AlternateId = ProviderIdentifier.From(
                    row["Facility Location Alternate ID Code"], row["Facility Location Alternate ID"]),
            },
            ClientAddress = new PostalAddress(
                row["Address"], null,
                row["City"], row["State"], row["Zip"]),
            Gender = row["Gender"],
            FacilityTypeCode = row["Facility Type Code"],
            ServiceFacilityTypeCode = row["Service Facility Type Code"],
            ProcedureDescription = Blank(row["Procedure Description"]),
            NoteCode = Blank(row["Service Line Note Code"]),
            NoteDescription = Blank(row["Service Line Note Desc"]),
            TransportationPatientCount = Blank(row["Transportation Patient Count"]),
            EmergencyIndicator = Blank(row["Emergency Indicator"]),
            FamilyPlanningIndicator = Blank(row["Family Planning"]),
            RenderingProvider = Rendering(row),
        };
    }

    /// <summary>
    /// The rendering provider from a workbook that carries one; absent where the sheet has
    /// no rendering provider columns.
    /// </summary>
    private static NamedProvider? Rendering(ImportRow row)
    {
        if (!row.Has("Rendering Provider Last Name"))
        {
            return null;
        }
        // "82" is the X12 entity identifier code that this mapper sets for a rendering provider.
        return new NamedProvider
        {
            EntityIdentifierCode = "82",
            LastOrOrganizationName = row["Rendering Provider Last Name"],
            FirstName = Blank(row["Rendering Provider First Name"]),
            IdentifierQualifier = Blank(row["Primary Identifier Code"]),
            Identifier = Blank(row["Primary Identifier"]),
            SecondaryQualifier = Blank(row["Provider Number Code"]),
            SecondaryId = Blank(row["Rendering Provider Number"]),
            Umpi = Blank(row["Rendering Provider UMPI"]),
        };
    }

    /// <summary>
    /// Modifiers 1–4 from the sheet's four columns, in order, dropping the blanks.
    /// </summary>
    private static IReadOnlyList<string> Modifiers(ImportRow row) => new[]
    {
        row["Modifier 1"],
        row["Modifier 2"],
        row["Modifier 3"],
        row["Modifier 4"],
    }.Where(m => !string.IsNullOrWhiteSpace(m)).ToArray();

    /// <summary>
    /// The secondary diagnosis columns <c>Secondary Diagnosis1..7</c>, whichever are
    /// present and non-blank, in order.
    /// </summary>
    private static IReadOnlyList<string> Secondaries(ImportRow row)
    {
        var names = new List<string>();
        // Only Secondary Diagnosis1 to 7 are read; any further columns are ignored.
        for (var i = 1; i <= 7; i++)
        {
            names.Add($"Secondary Diagnosis{i}");
        }

        // The decimal is stripped before the blank check, so a cell holding only "." is dropped as
        // well.
        return names
            .Select(c => StripDecimal(row[c]))
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .ToArray();
    }

    /// <summary>
    /// "H30.19" → "H3019". The workbook carries the display form; X12 carries the string
    /// form. Returning the display form would write a code that is wrong and not obviously
    /// so — a decimal point inside an element this project otherwise keeps pure.
    /// </summary>
    static string StripDecimal(string value) => value.Replace(".", string.Empty).Trim();

    static string? Blank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Parsed under the invariant culture first, the way the reference workbook writes
    /// dates, with the current culture as a fallback for a person's hand-typed cell.
    /// </summary>
    static DateOnly Date(string value)
    {
        return DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ||
               DateOnly.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)
            ? date
            : default;
    }
}
