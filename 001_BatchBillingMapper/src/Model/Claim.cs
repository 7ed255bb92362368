/*
 * Immutable record of one claim's identifiers, subscriber, service lines, diagnoses and optional
 * provider, facility and transport data. ClaimId and TotalCharge are computed from other
 * properties on every read rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BatchBilling.Mapper.Model;

public sealed record Claim
{
    public required string ClientId { get; init; }
    public required string MedicalAssistanceNumber { get; init; }
    public required string ServiceAgreementNumber { get; init; }
    public required RowRecord Subscriber { get; init; }
    public required IReadOnlyList<ServiceLine> Lines { get; init; }
    public required IReadOnlyList<Diagnosis> Diagnoses { get; init; }
    public required string PlaceOfServiceCode { get; init; }
    public required int ClaimSequence { get; init; }
    /// <summary>
    /// Joins ClientId and ClaimSequence with a hyphen, so ClientId "A7" with sequence 2 gives
    /// "A7-2".
    /// </summary>
    public string ClaimId => $"{ClientId}-{ClaimSequence}";
    public DateOnly? AdmissionDate { get; init; }
    public string? PriorAuthorizationQualifier { get; init; }
    public string? PriorAuthorization { get; init; }
    public NamedProvider? RenderingProvider { get; init; }

    public ServiceFacility? ServiceFacility { get; init; }
    public TransportLocation? PickupLocation { get; init; }
    public TransportLocation? DropoffLocation { get; init; }
    /// <summary>
    /// Re-sums Lines on every access: an empty list gives 0, and charges of 40.00 and 15.50 give
    /// 55.50.
    /// </summary>
    public decimal TotalCharge => Lines.Sum(l => l.Charge);
}
