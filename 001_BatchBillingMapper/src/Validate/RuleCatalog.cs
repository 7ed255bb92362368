namespace BatchBilling.Mapper.Validate;

/// <summary>
/// The pre-import rules as data: what a row must have, as blocking rules or warnings, with the
/// wording shown to the user.
/// </summary>
public static class RuleCatalog
{
    /// <summary>
    /// Compared exactly, including case, against the Procedure Code of each row.
    /// </summary>
    public const string FamilyPlanningProcedure = "S4993";

    /// <summary>
    /// The MA# check and its messages both use this value, so changing it changes the rule and its
    /// wording together.
    /// </summary>
    public const int MedicalAssistanceNumberLength = 8;
    public const int FacilityTypeCodeLength = 2;
    public const int MaxProcedureCodeLength = 6;
    /// <summary>
    /// This means one principal diagnosis plus seven secondary diagnoses.
    /// </summary>
    public const int MaxDiagnosesPerClaim = 8;

    /// <summary>
    /// Keys repeat where one field has several rules, as with ServiceDate and ClientId. A key is
    /// therefore not unique, and a lookup by key can return several entries.
    /// </summary>
    public static readonly IReadOnlyList<Rule> Blocking =
    [
        new("ClientId", "a Valid Client ID"),
        new("LastName", "a Last Name"),
        new("FirstName", "a First Name"),
        new("MedicalAssistanceNumber", "a valid 8 digit MA#"),
        new("Address", "a valid Address"),
        new("City", "a City"),
        new("State", "a State"),
        new("Zip", "a 5 or 9 digit Zip Code"),
        new("DateOfBirth", "a date of birth"),
        new("Gender", "a gender (M for Male or F for Female)"),
        new("FacilityTypeCode", "a valid 2 digit Facility Type Code"),
        new("ServiceFacilityTypeCode", "a Service Facility Type Code"),
        new("AdmissionDate", "an Admission Date to the inpatient facility"),
        new("ProcedureCode", "a valid Procedure Code"),
        new("Charge", "a Charge amount"),
        new("Units", "the number of Units"),
        new("ServiceDate", "a Service Date"),
        new("FamilyPlanning", "a Y in the Family Planning column"),
        new("Emergency", "a Y in the Emergency column"),
        new("RenderingProviderLastName", "a Rendering Provider Last Name"),
        new("PrincipalDiagnosis", "a Principal Diagnosis"),
        new("DiagnosisPointer", "a Diagnosis Pointer"),
        new("DiagnosisPointer", "a Diagnosis that matches one of the Principal or Secondary Diagnosis codes"),
        new("ServiceDate", "a Service Date within the billing month"),
        new("ServiceDate", "a date that is not in the future"),
        new("RenderingProvider", "a Rendering Provider NPI, UMPI, or other ID"),
        new("FacilityLocationName", "the Facility Location Name"),
        new("FacilityLocationAddress", "the Facility Location Address"),
        new("FacilityLocationCity", "the Facility Location City"),
        new("FacilityLocationState", "the Facility Location State"),
        new("FacilityLocationZip", "the Facility Location Zip Code"),
        new("ClientId", "one client per Client ID — this id is assigned to more than one client, or a name is misspelled"),
        new("ClientId", "one Client ID per client — this client has been assigned more than one")
    ];

    /// <summary>
    /// The validator reports the Units Identifier rule with Severity.Warning, so a row that breaks
    /// it is still imported.
    /// </summary>
    public static readonly IReadOnlyList<Rule> Warning =
    [
        new("UnitsIdentifier", "a Units Identifier")
    ];

    /// <summary>Procedures a Y in the Emergency column is required for.</summary>
    public static readonly IReadOnlyList<string> EmergencyProcedures = ["H0031", "H2011"];

    /// <summary>Places of service that make an Admission Date required.</summary>
    public static readonly IReadOnlyList<string> InpatientPlaceOfService = ["21", "51"];

    /// <summary>The two units identifiers the validator accepts without a warning.</summary>
    public static readonly IReadOnlyList<string> UnitIdentifiers = ["UN", "MJ"];

    /// <summary>ZIP codes are accepted at either length.</summary>
    public static readonly IReadOnlyList<int> ZipLengths = [5, 9];

    /// <summary>The run-settings parameter that includes zero-unit records.</summary>
    public const string IncludeZeroUnitsParameter = "IncludeZeroUnitsRecords";
}
