using System.Collections.Generic;

namespace BatchBilling.Mapper.Model;

/// <summary>One billable visit on the day grid, read from a service day sheet.</summary>
public sealed record RowRecord
{
    // ---- Identification -------------------------------------------------

    /// <summary>The 1-based row number of this visit on its service day sheet.</summary>
    public required int RowNumber { get; init; }

    /// <summary>The client identifier assigned to the subscriber.</summary>
    public required string ClientId { get; init; }

    public required string LastName { get; init; }

    public required string FirstName { get; init; }

    public required System.DateOnly DateOfBirth { get; init; }

    /// <summary>The subscriber's Medical Assistance number.</summary>
    public required string MedicalAssistanceNumber { get; init; }

    public required string ServiceAgreementNumber { get; init; }

    /// <summary>
    /// Null when the sheet gives no agreement start.
    /// </summary>
    public System.DateOnly? ServiceAgreementStart { get; init; }

    /// <summary>
    /// Null when the sheet gives no agreement expiry.
    /// </summary>
    public System.DateOnly? ServiceAgreementExpiry { get; init; }

    // ---- Service ---------------------------------------------------------

    public required string ProcedureCode { get; init; }

    /// <summary>
    /// Empty rather than null when the sheet lists no modifiers.
    /// </summary>
    public IReadOnlyList<string> ProcedureModifiers { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Multiplies the unit rate when no total is stated.
    /// </summary>
    public required int Units { get; init; }

    /// <summary>
    /// Either the stated total or the unit rate times the units.
    /// </summary>
    public required decimal Charge { get; init; }

    /// <summary>The unit rate for the service code, when one was stated.</summary>
    public decimal? UnitRate { get; init; }

    /// <summary>
    /// Together with the end date, this bounds the visit's service period.
    /// </summary>
    public required System.DateOnly StartDate { get; init; }

    public required System.DateOnly EndDate { get; init; }

    // ---- Place of service ------------------------------------------------

    public required string DiagnosisCode { get; init; }

    /// <summary>
    /// Null when the row names no diagnosis pointer.
    /// </summary>
    public string? DiagnosisPointerCode { get; init; }

    public required ServiceFacility ServiceFacility { get; init; }

    /// <summary>The client's address.</summary>
    public required PostalAddress ClientAddress { get; init; }

    // ---- Claim-only fields ------------------------------------------------

    public required string Gender { get; init; }

    public required string FacilityTypeCode { get; init; }

    public required string ServiceFacilityTypeCode { get; init; }

    /// <summary>
    /// Null when the sheet names no rendering provider.
    /// </summary>
    public NamedProvider? RenderingProvider { get; init; }

    /// <summary>A description to print beside the procedure code.</summary>
    public string? ProcedureDescription { get; init; }

    public string? NoteCode { get; init; }

    public string? NoteDescription { get; init; }

    public string? TransportationPatientCount { get; init; }

    public string? EmergencyIndicator { get; init; }

    public string? FamilyPlanningIndicator { get; init; }

    /// <summary>
    /// Empty rather than null when only the primary diagnosis is given.
    /// </summary>
    public IReadOnlyList<string> SecondaryDiagnoses { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Null for visits with no admission.
    /// </summary>
    public System.DateOnly? AdmissionDate { get; init; }
}
