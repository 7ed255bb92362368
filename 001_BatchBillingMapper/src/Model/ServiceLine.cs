/*
 * Holds one billed service line as an immutable sealed record. Required members must be set in the
 * object initializer, and optional details stay null when absent.
 */
using System;
using System.Collections.Generic;

namespace BatchBilling.Mapper.Model;

public sealed record ServiceLine
{
	public required int LineNumber { get; init; }

	public required int LineItemControlNumber { get; init; }

	public required DateOnly ServiceDate { get; init; }

	/// <summary>End of a date range of service; null for single-day lines.</summary>
	public DateOnly? ServiceDateThrough { get; init; }

	public required string ProcedureCode { get; init; }

	/// <summary>
	/// Defaults to an empty list, so code reading it needs no null check when no modifiers are
	/// given. Record equality compares this list by reference, not by its contents.
	/// </summary>
	public IReadOnlyList<string> Modifiers { get; init; } = [];

	public string? ProcedureDescription { get; init; }

	public required decimal Charge { get; init; }

	public required int Units { get; init; }

	/// <summary>
	/// Empty string, never null, when not set.
	/// </summary>
	public string PlaceOfServiceCode { get; init; } = string.Empty;

	/// <summary>
	/// Empty string, never null, when not set.
	/// </summary>
	public string DiagnosisPointerCode { get; init; } = string.Empty;

	public string? EmergencyIndicator { get; init; }
	public string? FamilyPlanningIndicator { get; init; }
	public int? TransportationPatientCount { get; init; }
	public string? PriorAuthorizationQualifier { get; init; }
	public string? PriorAuthorization { get; init; }
	public string? NoteCode { get; init; }
	public string? NoteDescription { get; init; }
	public NamedProvider? RenderingProvider { get; init; }
	public ServiceFacility? ServiceFacility { get; init; }
	public OrderingProvider? OrderingProvider { get; init; }
	public NamedProvider? ReferringProvider { get; init; }
	public TransportLocation? PickupLocation { get; init; }
	public TransportLocation? DropoffLocation { get; init; }
}
