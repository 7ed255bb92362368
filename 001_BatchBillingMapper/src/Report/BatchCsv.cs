using System.Globalization;
using System.Text;
using BatchBilling.Mapper.Emit;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Preview;

namespace BatchBilling.Mapper.Report;

/// <summary>
/// Renders the validated batch as one CSV row per service line with the key X12 fields.
/// </summary>
public static class BatchCsv
{
    /// <summary>
    /// Used only when an authorization is present but carries no qualifier of its own.
    /// </summary>
    private const string DefaultPriorAuthQualifier = "G1";

    /// <summary>
    /// Joins a qualifier and its value with a space; a value without a qualifier is returned as is.
    /// </summary>
    private static string? Qualified(string? qualifier, string? value)
    {
        // A blank value yields null even when a qualifier is present, so a qualifier is never
        // rendered on its own.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Example: qualifier "XX" and value "123" give "XX 123"; a blank qualifier with value
        // "123" gives "123".
        return string.IsNullOrWhiteSpace(qualifier) ? value : $"{qualifier} {value}";
    }

    // A line's rendering provider is keyed entity 82 (Rendering Provider) in the fixture. A line
    // provider equal to the claim's is not repeated, so the LX loop is only opened for a difference.
    private const string LineRenderingEntityCode = "82";

    // One cell per column per line, emitted in header order. Every cell is derived from the already
    // validated batch, so the file repeats what was reviewed rather than anything the reader re-derived.
    private static readonly Column[] Columns =
    [
        new("Control Number", r => Number(r.Parameters.ControlNumbers.Interchange)),
        new("Test", r => r.Parameters.IsTest ? "TEST" : "Production"),
        new("Claim ID", r => r.Claim.ClaimId),
        new("Client ID", r => r.Claim.ClientId),
        new("MA Number", r => r.Claim.MedicalAssistanceNumber),
        new("Last Name", r => r.Subscriber.Details.LastName),
        new("First Name", r => r.Subscriber.Details.FirstName),
        new("Service Agreement", r => r.Claim.ServiceAgreementNumber),
        new("Line", r => Number(r.Line.LineNumber)),
        new("Item", r => Number(r.Line.LineItemControlNumber)),
        new("Service Date", r => Date(r.Line.ServiceDate)),
        new("Procedure", r => r.Line.ProcedureCode),
        new("Modifiers", r => Modifiers(r.Line)),
        new("Units", r => Number(r.Line.Units)),
        new("Charge", r => Money(r.Line.Charge)),
        new("Claim Total", r => Money(r.Claim.TotalCharge)),
        new("Service Date Through", r => Date(r.Line.ServiceDateThrough)),
        new("Procedure Description", r => r.Line.ProcedureDescription),
        new("Line Place of Service", r =>
            r.Line.PlaceOfServiceCode == r.Claim.PlaceOfServiceCode ? null : r.Line.PlaceOfServiceCode),
        new("Diagnosis Pointer", r => ClaimEmitter.DiagnosisPointer(r.Claim, r.Line)),
        // Per-line conditions, so they sit beside the line's own fields rather than in the per-claim
        // block where a flag raised on one line of an existing claim would be lost on re-import.
        new("Emergency", r => r.Line.EmergencyIndicator),
        new("Family Planning", r => r.Line.FamilyPlanningIndicator),
        new("Transport Patients", r => r.Line.TransportationPatientCount is > 1 ? Number(r.Line.TransportationPatientCount.Value) : null),
        // The qualifier is emitted only beside an authorization, so a line that shares its claim's
        // authorization adds no element.
        new("Line Prior Auth Qualifier", r =>
            string.IsNullOrWhiteSpace(r.Line.PriorAuthorization) ? null : r.Line.PriorAuthorizationQualifier ?? DefaultPriorAuthQualifier),
        new("Line Prior Authorization", r => r.Line.PriorAuthorization),
        // Only a complete pair is rendered, matching the validation rule that rejects a half pair.
        new("Note Code", r => HasNote(r.Line) ? r.Line.NoteCode : null),
        new("Note Description", r => HasNote(r.Line) ? r.Line.NoteDescription : null),
        new("Place of Service", r => r.Claim.PlaceOfServiceCode),
        new("Facility Code Qualifier", r => r.Constants.ClaimFacilityCodeQualifier),
        new("Claim Frequency", r => r.Constants.ClaimFrequencyCode),
        new("Provider Signature", r => r.Constants.ProviderSignatureOnFile),
        new("Assignment", r => r.Constants.AssignmentCode),
        new("Benefits Assignment", r => r.Constants.BenefitsAssignment),
        new("Release of Information", r => r.Constants.ReleaseOfInformation),
        new("Patient Signature Source", r => r.Constants.PatientSignatureSource),
        new("Admission Date", r => Date(r.Claim.AdmissionDate)),
        // The qualifier is emitted only beside an authorization, so a re-render of a batch without one
        // does not fabricate a REF*G1 the imported claim never carried.
        new("Claim Prior Auth Qualifier", r =>
            string.IsNullOrWhiteSpace(r.Claim.PriorAuthorization) ? null : r.Claim.PriorAuthorizationQualifier ?? DefaultPriorAuthQualifier),
        new("Claim Prior Authorization", r => r.Claim.PriorAuthorization),
        new("Diagnoses", r => string.Join(" ", r.Claim.Diagnoses.Select(d => $"{d.Qualifier}:{d.Code}"))),
        new("Date of Birth", r => Date(r.Subscriber.Details.DateOfBirth)),
        new("Gender", r => r.Subscriber.Details.Gender),
        new("Client Address 1", r => r.Subscriber.Details.ClientAddress.Line1),
        new("Client Address 2", r => r.Subscriber.Details.ClientAddress.Line2),
        new("Client City", r => r.Subscriber.Details.ClientAddress.City),
        new("Client State", r => r.Subscriber.Details.ClientAddress.State),
        new("Client ZIP", r => r.Subscriber.Details.ClientAddress.Zip),
        new("Facility Name", r => r.Claim.ServiceFacility?.Name),
        new("Facility Address 1", r => r.Claim.ServiceFacility?.Address.Line1),
        new("Facility Address 2", r => r.Claim.ServiceFacility?.Address.Line2),
        new("Facility City", r => r.Claim.ServiceFacility?.Address.City),
        new("Facility State", r => r.Claim.ServiceFacility?.Address.State),
        new("Facility ZIP", r => r.Claim.ServiceFacility is { } facility
            ? ClaimEmitter.ServiceFacilityZip(facility.Address.Zip, r.Payer.ServiceFacilityZipFiller)
            : null),
        // Only an NPI (qualifier XX) is rendered as the facility identifier.
        new("Facility ID", r => r.Claim.ServiceFacility?.PrimaryId is { Qualifier: "XX" } id
            ? Qualified(id.Qualifier, id.Value) : null),
        new("Facility Alternate ID", r => r.Claim.ServiceFacility?.AlternateId is { } alt
            ? Qualified(alt.Qualifier, alt.Value) : null),
        new("Payer Name", r => r.Payer.Name),
        new("Payer ID Qualifier", r => r.Payer.IdQualifier),
        new("Payer ID", r => r.Payer.Id),
        new("Payer Address 1", r => r.Payer.Address.Line1),
        new("Payer Address 2", r => r.Payer.Address.Line2),
        new("Payer City", r => r.Payer.Address.City),
        new("Payer State", r => r.Payer.Address.State),
        new("Payer ZIP", r => r.Payer.Address.Zip),
        new("Receiver Name", r => r.Payer.ReceiverName),
        new("Receiver ID Qualifier", r => r.Payer.ReceiverIdQualifier),
        new("Receiver ID", r => r.Payer.ReceiverId),
        new("Submitter ID", r => r.Provider.SubmitterId),
        new("Billing Provider Name", r => r.Provider.Name),
        new("Billing Provider ID", r => r.Provider.PrimaryId is { } primary ? Qualified(primary.Qualifier, primary.Value) : null),
        new("Billing Provider Taxonomy", r => r.Provider.PrimaryId is not null ? r.Provider.TaxonomyCode : null),
        new("Billing Provider Address", r => r.Provider.AddressLine1),
        new("Billing Provider City", r => r.Provider.City),
        new("Billing Provider State", r => r.Provider.State),
        new("Billing Provider ZIP", r => r.Provider.Zip9),
        new("Billing Provider Tax ID Qualifier", r => r.Provider.TaxIdQualifier),
        new("Billing Provider Tax ID", r => r.Provider.TaxId),
        new("Billing Provider Alternate ID", r =>
            r.Provider.PrimaryId is null && r.Provider.AlternateId is { } alternate ? Qualified(alternate.Qualifier, alternate.Value) : null),
        new("Contact Name", r => r.Provider.ContactName),
        new("Contact Phone", r => r.Provider.ContactPhone),
        new("Group Control Number", r => Number(r.Parameters.ControlNumbers.FunctionalGroup)),
        new("Batch Number", r => Number(r.Parameters.ControlNumbers.TransactionSet)),
        new("Generated (UTC)", r => r.Parameters.GeneratedUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
        new("Implementation Reference", r => r.Constants.ImplementationReference),
        // The claim- and line-level provider loops, so a comparison shows the relationship rather than
        // only the billing block. Empty when the batch carries no provider at that level.
        new("Rendering Provider", r => NamedProviderText(r.Claim.RenderingProvider)),
        // Only a line's own provider, and only one that differs from the claim's. An identical line is
        // not repeated, mirroring the rule that omits an LX loop carrying nothing but the claim's value.
        new("Line Rendering Provider", r => r.Line.RenderingProvider is { } lineRendering
            && lineRendering.ComparisonKey != r.Claim.RenderingProvider?.ComparisonKey
            ? NamedProviderText(lineRendering with { EntityIdentifierCode = LineRenderingEntityCode }) : null),
        // A line's service facility, repeated only when it differs from the claim's, the same way the
        // line's own rendering provider is.
        new("Line Service Facility", r => r.Line.ServiceFacility is { } lineFacility
            && lineFacility.ComparisonKey != r.Claim.ServiceFacility?.ComparisonKey
            ? ServiceFacilityText(lineFacility, r.Payer.ServiceFacilityZipFiller) : null),
        new("Ordering Provider", r => OrderingProviderText(r.Line.OrderingProvider)),
        new("Referring Provider", r => ReferringProviderText(r.Line.ReferringProvider)),
        new("Pickup Location", r => TransportText(r.Claim.PickupLocation, false)),
        new("Dropoff Location", r => TransportText(r.Claim.DropoffLocation, true)),
        new("Line Pickup Location", r => r.Line.PickupLocation is { } linePickup
            && linePickup.Address.Line1 != r.Claim.PickupLocation?.Address.Line1
            ? TransportText(linePickup, false) : null),
        new("Line Dropoff Location", r => r.Line.DropoffLocation is { } lineDropoff
            && lineDropoff.Address.Line1 != r.Claim.DropoffLocation?.Address.Line1
            ? TransportText(lineDropoff, true) : null),
        new("Source", r => r.Origins is null ? null : RowOrigins.Label(r.Origins.GetValueOrDefault(LineKey.For(r.Claim.ClientId, r.Line.ServiceDate, r.Line.ProcedureCode)))),
    ];

    /// <summary>
    /// Blank modifier slots are skipped, so gaps never produce double spaces. Example: ["GT", "",
    /// "U1"] gives "GT U1".
    /// </summary>
    private static string Modifiers(ServiceLine line) => string.Join(" ", line.Modifiers.Where(m => !string.IsNullOrWhiteSpace(m)));

    // A note is emitted only with both its code and its text, so only a complete pair renders here.
    private static bool HasNote(ServiceLine line) => !string.IsNullOrWhiteSpace(line.NoteCode) && !string.IsNullOrWhiteSpace(line.NoteDescription);

    /// <summary>
    /// Invariant culture fixes the ISO form regardless of the machine's locale.
    /// </summary>
    private static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// An absent date renders as an empty cell.
    /// </summary>
    private static string? Date(DateOnly? date) => date is null ? null : Date(date.Value);
    /// <summary>
    /// Invariant culture keeps digits free of locale group separators.
    /// </summary>
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Always two decimals with a period separator. Example: 12.5 becomes "12.50".
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parts with a blank value are left out, and null is returned when none remain, so an
    /// all-empty group yields an empty cell rather than a bare separator. Example: ("Name","A"),
    /// ("First",null) gives "Name=A".
    /// </summary>
    private static string? Composite(params (string Label, string? Value)[] parts)
    {
        var present = parts.Where(p => !string.IsNullOrWhiteSpace(p.Value)).Select(p => $"{p.Label}={p.Value}").ToArray();
        // Parts are joined with "; " rather than commas, so the composite still needs quoting only
        // when a value itself holds a comma.
        return present.Length == 0 ? null : string.Join("; ", present);
    }

    private static string? NamedProviderText(NamedProvider? provider)
    {
        // A provider with no name has nothing the receiving system could read.
        if (provider is null || string.IsNullOrWhiteSpace(provider.LastOrOrganizationName))
        {
            return null;
        }

        // A UMPI replaces the primary identifier in the ID part; it is still rendered under its
        // own label below.
        var identifierIsUmpi = !string.IsNullOrWhiteSpace(provider.Umpi);
        return Composite(
            ("Entity", provider.EntityIdentifierCode),
            ("Name", provider.LastOrOrganizationName),
            ("First", provider.FirstName),
            ("ID", identifierIsUmpi ? null : Qualified(provider.IdentifierQualifier, provider.Identifier)),
            // The 1D identifier already carries this qualifier, so rendering it again as a secondary
            // reference would not give the receiving system anything it did not already have.
            ("REF", provider.SecondaryQualifier == "1D" ? null : Qualified(provider.SecondaryQualifier, provider.SecondaryId)),
            ("UMPI", provider.Umpi));
    }

    // NM1*72 carries a person, named last first. Like the billing provider it is emitted only where
    // its last name reaches NM103; an organization-level referring entity has nowhere to go and is
    // dropped from the group as a whole.
    private static string? ReferringProviderText(NamedProvider? referring)
    {
        // A referring provider without a last or organization name renders nothing, even if
        // identifiers are present.
        if (referring is null || string.IsNullOrWhiteSpace(referring.LastOrOrganizationName))
        {
            return null;
        }

        // When a UMPI is present it moves into the REF part and the primary ID is suppressed, so
        // the same provider is not identified twice.
        var identifierIsUmpi = !string.IsNullOrWhiteSpace(referring.Umpi);
        return Composite(
            ("Entity", referring.EntityIdentifierCode),
            ("Name", referring.LastOrOrganizationName),
            ("First", referring.FirstName),
            ("ID", identifierIsUmpi ? null : Qualified(referring.IdentifierQualifier, referring.Identifier)),
            ("REF", Qualified(referring.SecondaryQualifier,
                string.IsNullOrWhiteSpace(referring.Umpi) ? referring.SecondaryId : referring.Umpi)));
    }

    private static string? OrderingProviderText(OrderingProvider? ordering)
    {
        // Without a last name the whole ordering provider is dropped, including its address and
        // contact.
        if (ordering is null || string.IsNullOrWhiteSpace(ordering.LastName))
        {
            return null;
        }

        // An alternate ID suppresses the primary identifier, so only one of the two identifies the
        // ordering provider.
        var identifierIsAlternate = !string.IsNullOrWhiteSpace(ordering.AlternateId);
        return Composite(
            ("Name", ordering.LastName),
            ("First", ordering.FirstName),
            ("ID", identifierIsAlternate ? null : Qualified(ordering.IdentifierQualifier, ordering.Identifier)),
            ("REF", Qualified(ordering.AlternateIdQualifier, ordering.AlternateId)),
            ("Address", AddressText(ordering.Address)),
            ("Contact", ordering.ContactName),
            ("Phone", ordering.ContactPhone));
    }

    /// <summary>
    /// The ZIP fill is applied to a copy of the address, so the facility record itself is left
    /// unchanged.
    /// </summary>
    private static string? ServiceFacilityText(ServiceFacility facility, string zipFiller)
    {
        // The loop is carried only with an address the receiving system can read.
        if (string.IsNullOrWhiteSpace(facility.Address.Line1))
        {
            return null;
        }

        // The ZIP goes through the same fill rule that already applies to the claim-level facility address.
        var address = facility.Address with { Zip = ClaimEmitter.ServiceFacilityZip(facility.Address.Zip, zipFiller) };
        return Composite(
            ("Name", facility.Name),
            ("ID", facility.PrimaryId is { Qualifier: "XX" } id ? Qualified(id.Qualifier, id.Value) : null),
            ("REF", facility.AlternateId is { } alt ? Qualified(alt.Qualifier, alt.Value) : null),
            ("Address", AddressText(address)));
    }

    private static string? TransportText(TransportLocation? location, bool withName)
    {
        // A location without a street line renders nothing, even if it has a name.
        if (location is null || string.IsNullOrWhiteSpace(location.Address.Line1))
        {
            return null;
        }

        // The name is included only for dropoff locations; pickup rows carry the address alone.
        return Composite(("Name", withName ? location.Name : null), ("Address", AddressText(location.Address)));
    }

    private static string? AddressText(PostalAddress? address)
    {
        // An address without a first line is treated as absent, whatever its city, state or ZIP.
        if (address is null || string.IsNullOrWhiteSpace(address.Line1))
        {
            return null;
        }

        // Line2 is appended only when present, so a one-line address has no trailing space.
        var street = string.IsNullOrWhiteSpace(address.Line2) ? address.Line1 : $"{address.Line1} {address.Line2}";
        // Trim removes the trailing space left when the ZIP is empty; blanks in the middle, such
        // as a missing city, are kept.
        return $"{street}, {address.City} {address.State} {address.Zip}".Trim();
    }

    /// <summary>Wraps a field in quotes, doubling any embedded quote, when it would break the layout.</summary>
    private static string Field(string? value)
    {
        // A null value becomes an empty field, never the text "null".
        var text = value ?? string.Empty;
        // Leading or trailing whitespace also forces quoting, so a reader that trims unquoted
        // fields still sees the value unchanged. Example: " A" becomes "\" A\"".
        var needsQuoting = text.Contains(',', StringComparison.Ordinal)
            || text.Contains('"', StringComparison.Ordinal)
            || text.Contains('\n', StringComparison.Ordinal)
            || text.Contains('\r', StringComparison.Ordinal)
            || text != text.Trim();
        // Embedded quotes are doubled inside the wrapping quotes, so a value of 5" renders as
        // "5""".
        return needsQuoting ? "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : text;
    }

    /// <summary>
    /// Renders a header row followed by one row per service line of every claim of every subscriber.
    /// </summary>
    public static string Build(
        IReadOnlyList<Subscriber> subscribers,
        BatchParameters parameters,
        BillingProvider provider,
        Payer payer,
        X12Constants constants,
        IReadOnlyDictionary<string, RowOrigin>? origins = null)
    {
        // The whole file is built in memory; rows follow subscriber, claim and line order exactly
        // as supplied.
        var sb = new StringBuilder();
        // The header goes through the same quoting as the data cells and uses the same column
        // array, so header and cells stay aligned by position; reordering Columns reorders both.
        sb.AppendLine(string.Join(",", Columns.Select(c => Field(c.Name))));

        foreach (var subscriber in subscribers)
        {
            foreach (var claim in subscriber.Claims)
            {
                // A claim with no lines contributes no row, and a subscriber with no claims is
                // likewise absent from the file.
                foreach (var line in claim.Lines)
                {
                    // Batch-wide values are repeated on every row so each line can be read on its
                    // own.
                    var row = new Row(subscriber, claim, line, parameters, provider, payer, constants, origins);
                    // Each cell is computed independently from the row; a null cell renders as an
                    // empty field, and the column count is always Columns.Length regardless of
                    // which values are missing.
                    sb.AppendLine(string.Join(",", Columns.Select(c => Field(c.Value(row)))));
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// A value type grouping everything one line's cells can read; it is rebuilt for each line.
    /// </summary>
    private readonly record struct Row(
        Subscriber Subscriber,
        Claim Claim,
        ServiceLine Line,
        BatchParameters Parameters,
        BillingProvider Provider,
        Payer Payer,
        X12Constants Constants,
        IReadOnlyDictionary<string, RowOrigin>? Origins);

    /// <summary>
    /// Name is the header text; Value yields the cell text or null for an empty cell.
    /// </summary>
    private sealed record Column(string Name, Func<Row, string?> Value);
}
