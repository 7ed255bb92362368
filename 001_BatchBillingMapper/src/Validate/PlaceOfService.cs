/*
 * Pairs each place-of-service code with its description and keeps the pairs in a fixed lookup
 * table. PlaceOfService is a record, so two instances with the same code and name compare equal,
 * and its label joins code and name with a dash for display. PlaceOfServiceCodes holds the list in
 * ascending code order and turns an entered code into its pair through Find.
 */
namespace BatchBilling.Mapper.Validate;

/// <summary>
/// A place of service: the code together with its description, so both go everywhere the code goes.
/// </summary>
public sealed record PlaceOfService(string Code, string Name)
{
    /// <summary>"11 — Office".</summary>
    public string Label => $"{Code} — {Name}";

    /// <summary>
    /// Returning Label means string interpolation, and any control that shows an object through
    /// ToString, displays both code and name, for example "21 — Inpatient hospital".
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Find trims the input and checks it against each Code with an ordinal, case-insensitive
/// comparison, returning the first match. Null, empty or whitespace input returns null without
/// searching. Some numbers are not on the list, so a code such as "18" also gives null. The codes
/// are two-character strings and no padding is added, so "1" does not match "01". The inpatient
/// codes in RuleCatalog, 21 and 51, are both entries here.
/// </summary>
public static class PlaceOfServiceCodes
{
    /// <summary>
    /// The place-of-service codes with their descriptions.
    /// </summary>
    public static readonly IReadOnlyList<PlaceOfService> All =
    [
        new("01", "Pharmacy"),
        new("02", "Telehealth provided other than in patient's home"),
        new("03", "School"),
        new("04", "Homeless shelter"),
        new("05", "IHS free standing facility"),
        new("06", "IHS provider based facility"),
        new("07", "Tribal 638 free standing facility"),
        new("08", "Tribal 638 provider based facility"),
        new("09", "Prison / correctional facility"),
        new("10", "Telehealth provided in patient's home"),
        new("11", "Office"),
        new("12", "Home"),
        new("13", "Assisted living facility"),
        new("14", "Group home"),
        new("15", "Mobile unit"),
        new("16", "Temporary lodging"),
        new("17", "Walk-in retail health clinic"),
        new("19", "Off campus outpatient hospital"),
        new("20", "Urgent care"),
        new("21", "Inpatient hospital"),
        new("22", "Outpatient hospital"),
        new("23", "Emergency room hospital"),
        new("24", "Ambulatory surgical center"),
        new("25", "Birthing center"),
        new("26", "Military treatment facility"),
        new("27", "Outreach site / street"),
        new("31", "Skilled nursing facility"),
        new("32", "Nursing facility"),
        new("33", "Custodial care facility"),
        new("34", "Hospice"),
        new("41", "Ambulance — land"),
        new("42", "Ambulance — air or water"),
        new("49", "Independent clinic"),
        new("50", "Federally qualified health center"),
        new("51", "Inpatient psychiatric facility"),
        new("52", "Psychiatric facility partial hospitalization"),
        new("53", "Community mental health center"),
        new("54", "Intermediate care facility, mental health"),
        new("55", "Residential substance abuse treatment facility"),
        new("56", "Psychiatric residential treatment center"),
        new("57", "Non-residential substance abuse facility"),
        new("58", "Non-residential opioid treatment facility"),
        new("60", "Mass immunization center"),
        new("61", "Comprehensive inpatient rehabilitation facility"),
        new("62", "Comprehensive outpatient rehabilitation facility"),
        new("65", "End stage renal disease treatment facility"),
        new("71", "State or local public health center"),
        new("72", "Rural health clinic"),
        new("81", "Independent laboratory"),
        new("99", "Other unlisted facility")
    ];

    /// <summary>The pair for a code, or null when the code is empty or not on the list.</summary>
    public static PlaceOfService? Find(string? code) =>
        string.IsNullOrWhiteSpace(code)
            ? null
            : All.FirstOrDefault(p => string.Equals(p.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));
}
