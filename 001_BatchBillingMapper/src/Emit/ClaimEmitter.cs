/*
 * Turns one subscriber and its claims into 837 Professional segments appended to a shared
 * SegmentWriter, in a fixed order. Emit writes the subscriber and payer blocks once. EmitClaim
 * then writes each claim header, its diagnoses and party blocks, and hands each service line to
 * EmitServiceLine. Line-level parties are written only when they differ from the claim's, so line
 * emission reads the claim's values again. The billing provider, payer and constants given to the
 * constructor are shared read-only by every call, and nothing is kept between calls.
 */
using System.Globalization;
using BatchBilling.Mapper.Model;

namespace BatchBilling.Mapper.Emit;

/// <summary>
/// Maps a resolved <see cref="Subscriber"/> to ANSI X12 837
/// Professional segments: HL subscriber, SBR, NM1/DMG demographics,
/// NM1 payer, and CLM with its diagnoses, provider/facility/pickup/dropoff
/// blocks, and service lines.
/// Segments go through <see cref="SegmentWriter"/>.
/// </summary>
public sealed class ClaimEmitter
{
    /// <summary>
    /// Highest service line number a single claim may carry.
    /// </summary>
    public const int MaxLineNumber = 50;

    /// <summary>
    /// Secondary-ID qualifier of the retired Medicaid identifier; REF
    /// segments carrying it are not emitted.
    /// </summary>
    internal const string RetiredMedicaidQualifier = "1D";

    /// <summary>
    /// These are read by every emit call. The same payer supplies both the NM1*PR block and the ZIP
    /// filler for service facilities.
    /// </summary>
    private readonly X12Constants _constants;
    private readonly BillingProvider _provider;
    private readonly Payer _payer;

    public ClaimEmitter(X12Constants constants, BillingProvider provider, Payer payer)
    {
        _constants = constants;
        _provider = provider;
        _payer = payer;
    }

    /// <summary>
    /// Emits everything for one subscriber and its claims, appended to
    /// <paramref name="writer"/>. <paramref name="hierarchicalId"/> is the
    /// HL01 value for this subscriber level.
    /// </summary>
    public void Emit(SegmentWriter writer, Subscriber subscriber, int hierarchicalId)
    {
        var row = subscriber.Details;
        // The member ID in NM1*IL comes from the first claim, so a subscriber must carry at least
        // one claim. Member numbers on later claims are not used here.
        var claim = subscriber.Claims[0];

        // HL02 is "1", the billing provider's HL, and HL04 "0" marks no child levels below. The
        // caller must supply a distinct HL01 for each subscriber.
        writer.Append("HL", hierarchicalId.ToString(CultureInfo.InvariantCulture), "1", "22", "0");
        writer.Append("SBR", "P", "18", "", "", "", "", "", "", "MC");

        writer.Append("NM1", "IL", "1", row.LastName, row.FirstName, "", "", "", "MI", claim.MedicalAssistanceNumber);
        writer.Append("N3", row.ClientAddress.Line1, row.ClientAddress.Line2);
        writer.Append("N4", row.ClientAddress.City, row.ClientAddress.State, row.ClientAddress.Zip);
        writer.Append("DMG", "D8", Date8(row.DateOfBirth), row.Gender);

        writer.Append("NM1", "PR", "2", _payer.Name, "", "", "", "", _payer.IdQualifier, _payer.Id);
        writer.Append("N3", _payer.Address.Line1, _payer.Address.Line2);
        writer.Append("N4", _payer.Address.City, _payer.Address.State, _payer.Address.Zip);
        // The alternate provider ID goes before any claim, and only
        // without a primary ID.
        if (_provider.PrimaryId is null && _provider.AlternateId is { } altId)
        {
            writer.Append("REF", altId.Qualifier, altId.Value);
        }

        // Every claim, the first included, follows the single subscriber and payer block, so all
        // of this subscriber's claims share it.
        foreach (var claimNode in subscriber.Claims)
        {
            EmitClaim(writer, claimNode);
        }
    }

    /// <summary>
    /// Writes one claim in this order: CLM, optional admission date and prior authorization, HI,
    /// rendering provider, facility with contact, pickup, dropoff, then service lines. Each party
    /// helper writes nothing when its name or first address line is blank.
    /// </summary>
    private void EmitClaim(SegmentWriter writer, Claim claim)
    {
        // CLM-05 = PlaceOfService:Qualifier:FrequencyCode
        writer.Append("CLM", claim.ClaimId, Money(claim.TotalCharge), "", "",
            $"{claim.PlaceOfServiceCode}:{_constants.ClaimFacilityCodeQualifier}:{_constants.ClaimFrequencyCode}",
            _constants.ProviderSignatureOnFile, _constants.AssignmentCode, _constants.BenefitsAssignment,
            _constants.ReleaseOfInformation, _constants.PatientSignatureSource);

        if (claim.AdmissionDate is { } admission)
        {
            writer.Append("DTP", "435", "D8", Date8(admission));
        }

        if (!string.IsNullOrWhiteSpace(claim.PriorAuthorization))
        {
            // Without an explicit qualifier the prior authorization is sent under G1. A blank
            // authorization writes no REF.
            writer.Append("REF", claim.PriorAuthorizationQualifier ?? "G1", claim.PriorAuthorization);
        }

        // HI is skipped entirely when there are no diagnoses, and DiagnosisPointer then falls back
        // to "1" for every line.
        if (claim.Diagnoses.Count > 0)
        {
            // Each diagnosis is its own HI element: qualifier:code.
            writer.Append("HI", claim.Diagnoses.Select(d => d.Qualifier + ":" + d.Code).ToArray());
        }

        EmitNamedProvider(writer, claim.RenderingProvider);
        EmitServiceFacility(writer, claim.ServiceFacility, true);
        EmitPickup(writer, claim.PickupLocation);
        EmitDropoff(writer, claim.DropoffLocation);

        foreach (var line in claim.Lines)
        {
            EmitServiceLine(writer, claim, line);
        }
    }

    /// <summary>
    /// Writes LX, SV1 and DTP*472, then optional QTY, REF and NTE and the line-level party blocks
    /// for one line. REF*6R is always written and carries the line item control number.
    /// </summary>
    private void EmitServiceLine(SegmentWriter writer, Claim claim, ServiceLine line)
    {
        writer.Append("LX", line.LineNumber.ToString(CultureInfo.InvariantCulture));
        // SV105 stays empty when it matches the claim's place of service.
        writer.Append("SV1",
            new[]
            {
                ComposeProcedure(line),
                Money(line.Charge),
                "UN",
                line.Units.ToString(CultureInfo.InvariantCulture),
                line.PlaceOfServiceCode == claim.PlaceOfServiceCode ? string.Empty : line.PlaceOfServiceCode,
                string.Empty,
                DiagnosisPointer(claim, line),
                string.Empty,
                line.EmergencyIndicator,
                string.Empty,
                string.Empty,
                line.FamilyPlanningIndicator,
            });
        // A single day gives D8 with yyyyMMdd. When ServiceDateThrough is set, the qualifier
        // becomes RD8 and the value becomes yyyyMMdd-yyyyMMdd.
        var serviceDate = Date8(line.ServiceDate);
        writer.Append("DTP", "472",
            line.ServiceDateThrough is null ? "D8" : "RD8",
            line.ServiceDateThrough is { } through ? $"{serviceDate}-{Date8(through)}" : serviceDate);
        // QTY*PT appears only for more than one patient. A null count, or a count of 0 or 1,
        // writes nothing.
        if (line.TransportationPatientCount is { } patients and > 1)
        {
            writer.Append("QTY", "PT",
                patients.ToString(CultureInfo.InvariantCulture));
        }
        if (!string.IsNullOrWhiteSpace(line.PriorAuthorization))
        {
            writer.Append("REF", line.PriorAuthorizationQualifier ?? "G1", line.PriorAuthorization);
        }

        writer.Append("REF", "6R", line.LineItemControlNumber.ToString(CultureInfo.InvariantCulture));
        // NTE needs both a code and a description; if either is blank, no segment is written.
        if (!string.IsNullOrWhiteSpace(line.NoteCode) && !string.IsNullOrWhiteSpace(line.NoteDescription))
        {
            writer.Append("NTE", line.NoteCode, line.NoteDescription);
        }

        // Line-level overrides: emit only when they differ from the
        // claim-level values.
        if (line.RenderingProvider is { } renderingOverride &&
            renderingOverride.ComparisonKey != claim.RenderingProvider?.ComparisonKey)
        {
            // The override goes through EmitNamedProvider with NM101 forced to 82; the with
            // expression carries over every other value.
            EmitNamedProvider(writer, renderingOverride with { EntityIdentifierCode = "82" });
        }

        if (line.ServiceFacility is { } facilityOverride &&
            facilityOverride.ComparisonKey != claim.ServiceFacility?.ComparisonKey)
        {
            // Line-level facilities omit the PER contact that the claim-level call adds.
            EmitServiceFacility(writer, facilityOverride, false);
        }

        EmitOrderingProvider(writer, line.OrderingProvider);
        EmitReferringProvider(writer, line.ReferringProvider);

        if (line.PickupLocation is { } pickupOverride &&
            pickupOverride.Address.Line1 != claim.PickupLocation?.Address.Line1)
        {
            EmitPickup(writer, pickupOverride);
        }

        if (line.DropoffLocation is { } dropoffOverride &&
            dropoffOverride.Address.Line1 != claim.DropoffLocation?.Address.Line1)
        {
            EmitDropoff(writer, dropoffOverride);
        }
    }

    /// <summary>
    /// Builds the SV101 composite, dropping blank modifiers. With a description, empty parts pad
    /// the list to six so the description becomes the seventh component. Example: code P1, modifier
    /// M1 and description D give "HC:P1:M1::::D"; without a description the result is "HC:P1:M1".
    /// </summary>
    private static string ComposeProcedure(ServiceLine line)
    {
        var parts = new List<string> { "HC", line.ProcedureCode };
        parts.AddRange(line.Modifiers.Where(m => !string.IsNullOrWhiteSpace(m)));

        if (!string.IsNullOrWhiteSpace(line.ProcedureDescription))
        {
            while (parts.Count < 6)
            {
                parts.Add(string.Empty);
            }

            parts.Add(line.ProcedureDescription);
        }

        return string.Join(':', parts);
    }

    /// <summary>
    /// Writes NM1*77, N3, N4 and an optional REF and PER for a service facility. A missing facility
    /// or a blank first address line writes nothing. Only an XX primary ID goes into NM108/NM109;
    /// any other primary ID is left out.
    /// </summary>
    private void EmitServiceFacility(SegmentWriter writer, ServiceFacility? facility, bool includeContact)
    {
        if (facility is null || string.IsNullOrWhiteSpace(facility.Address.Line1))
        {
            return;
        }

        if (facility.PrimaryId is { Qualifier: "XX" } npi)
        {
            // An NPI (XX) goes in NM108/NM109.
            writer.Append("NM1", "77", "2", facility.Name, "", "", "", "", npi.Qualifier, npi.Value);
        }
        else
        {
            writer.Append("NM1", "77", "2", facility.Name);
        }

        writer.Append("N3", facility.Address.Line1, facility.Address.Line2);
        writer.Append("N4", facility.Address.City, facility.Address.State,
            ServiceFacilityZip(facility.Address.Zip, _payer.ServiceFacilityZipFiller));
        if (facility.AlternateId is { } alt)
        {
            writer.Append("REF", alt.Qualifier, alt.Value);
        }

        if (includeContact)
        {
            // The contact comes from the billing provider, not from the facility.
            writer.Append("PER", "IC", _provider.ContactName, "TE", _provider.ContactPhone);
        }
    }

    /// <summary>
    /// Writes NM1 and REF segments for a rendering provider, with entity type 2 for an organization
    /// and 1 otherwise. Nothing is written without a last or organization name. When a UMPI is
    /// present, NM108/NM109 are omitted and the UMPI follows as REF*G2 after any secondary REF.
    /// </summary>
    private static void EmitNamedProvider(SegmentWriter writer, NamedProvider? provider)
    {
        if (provider is null || string.IsNullOrWhiteSpace(provider.LastOrOrganizationName))
        {
            return;
        }

        var entityType = provider.IsOrganization ? "2" : "1";

        // The identifier pair is sent only when there is no UMPI.
        if (string.IsNullOrWhiteSpace(provider.Umpi))
        {
            writer.Append("NM1", provider.EntityIdentifierCode, entityType,
                provider.LastOrOrganizationName, provider.FirstName, "", "", "",
                provider.IdentifierQualifier, provider.Identifier);
        }
        else
        {
            writer.Append("NM1", provider.EntityIdentifierCode, entityType,
                provider.LastOrOrganizationName, provider.FirstName);
        }

        // REF*1D retired-Medicaid values must be dropped; other
        // secondary IDs pass through.
        if (!string.IsNullOrWhiteSpace(provider.SecondaryId) &&
            provider.SecondaryQualifier != RetiredMedicaidQualifier)
        {
            writer.Append("REF", provider.SecondaryQualifier, provider.SecondaryId);
        }

        // The UMPI goes in its own REF.
        if (!string.IsNullOrWhiteSpace(provider.Umpi))
        {
            writer.Append("REF", "G2", provider.Umpi);
        }
    }

    /// <summary>
    /// Writes the NM1*DK block, always as a person. The identifier pair appears only when
    /// AlternateId is blank. N3 needs a first address line, N4 needs a city, and PER needs a phone.
    /// </summary>
    private static void EmitOrderingProvider(SegmentWriter writer, OrderingProvider? ordering)
    {
        if (ordering is null || string.IsNullOrWhiteSpace(ordering.LastName))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ordering.AlternateId))
        {
            writer.Append("NM1", "DK", "1",
                ordering.LastName, ordering.FirstName, "", "", "", ordering.IdentifierQualifier, ordering.Identifier);
        }
        else
        {
            writer.Append("NM1", "DK", "1",
                ordering.LastName, ordering.FirstName);
        }

        if (ordering.Address is { } address)
        {
            if (!string.IsNullOrWhiteSpace(address.Line1))
            {
                writer.Append("N3", address.Line1, address.Line2);
            }

            if (!string.IsNullOrWhiteSpace(address.City))
            {
                writer.Append("N4", address.City, address.State, address.Zip);
            }
        }

        if (!string.IsNullOrWhiteSpace(ordering.AlternateIdQualifier))
        {
            writer.Append("REF", ordering.AlternateIdQualifier, ordering.AlternateId);
        }

        if (!string.IsNullOrWhiteSpace(ordering.ContactPhone))
        {
            writer.Append("PER", "IC", ordering.ContactName,
                "TE", ordering.ContactPhone);
        }
    }

    /// <summary>
    /// Works like EmitNamedProvider, but with entity type always 1 and no 1D filter. When a UMPI is
    /// present it replaces SecondaryId as the REF value, still under SecondaryQualifier. The REF is
    /// written only when that qualifier is set.
    /// </summary>
    private static void EmitReferringProvider(SegmentWriter writer, NamedProvider? referring)
    {
        if (referring is null || string.IsNullOrWhiteSpace(referring.LastOrOrganizationName))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(referring.Umpi))
        {
            writer.Append("NM1", referring.EntityIdentifierCode, "1",
                referring.LastOrOrganizationName, referring.FirstName, "", "", "",
                referring.IdentifierQualifier, referring.Identifier);
        }
        else
        {
            writer.Append("NM1", referring.EntityIdentifierCode, "1",
                referring.LastOrOrganizationName, referring.FirstName);
        }

        if (!string.IsNullOrWhiteSpace(referring.SecondaryQualifier))
        {
            writer.Append("REF", referring.SecondaryQualifier,
                string.IsNullOrWhiteSpace(referring.Umpi) ? referring.SecondaryId : referring.Umpi);
        }
    }

    private static void EmitPickup(SegmentWriter writer, TransportLocation? location)
    {
        if (location is null || string.IsNullOrWhiteSpace(location.Address.Line1))
        {
            return;
        }

        writer.Append("NM1", "PW", "2");
        writer.Append("N3", location.Address.Line1, location.Address.Line2);
        writer.Append("N4", location.Address.City, location.Address.State, location.Address.Zip);
    }

    private static void EmitDropoff(SegmentWriter writer, TransportLocation? location)
    {
        if (location is null || string.IsNullOrWhiteSpace(location.Address.Line1))
        {
            return;
        }

        writer.Append("NM1", "45", "2", location.Name);
        writer.Append("N3", location.Address.Line1, location.Address.Line2);
        writer.Append("N4", location.Address.City, location.Address.State, location.Address.Zip);
    }

    /// <summary>
    /// Returns the 1-based position of the claim diagnosis whose code matches the line's pointer
    /// code, ignoring case. Example: diagnoses A, B, C with pointer "b" give "2". A blank pointer,
    /// no diagnoses or no match all yield "1".
    /// </summary>
    internal static string DiagnosisPointer(Claim claim, ServiceLine line)
    {
        if (string.IsNullOrWhiteSpace(line.DiagnosisPointerCode) || claim.Diagnoses.Count == 0)
        {
            return "1";
        }

        // The fallback tuple with index -1 marks that no diagnosis matched.
        var index = claim.Diagnoses.Select((d, i) => (d.Code, i))
            .FirstOrDefault(x => string.Equals(x.Code, line.DiagnosisPointerCode, StringComparison.OrdinalIgnoreCase),
                (Code: string.Empty, i: -1));
        return index.i < 0
            ? "1"
            : (index.i + 1)
                .ToString(CultureInfo.InvariantCulture);
    }

    // A five-digit ZIP gets the payer's filler appended, after trim.
    internal static string ServiceFacilityZip(string zip, string filler)
    {
        // Only length is checked, not whether the characters are digits. Any other length, such as
        // a nine-digit ZIP, is returned trimmed only.
        var trimmed = zip.Trim();
        return trimmed.Length == 5
            ? trimmed + filler
            : trimmed;
    }

    /// <summary>
    /// Invariant culture keeps the digits and their order the same on any machine.
    /// </summary>
    internal static string Date8(DateOnly value) => value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops trailing zeros and keeps at most two decimals: 100.00 gives "100", 12.50 gives "12.5",
    /// and 12.344 gives "12.34". Invariant culture keeps the period as the separator.
    /// </summary>
    internal static string Money(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
