using System.Text.Json;
using System.Text.Json.Serialization;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.Mapper.Envelope;

/// <summary>
/// One client in the provider's roster. Keyed by (ProviderId, ClientId): the AR sistema de
/// record's NumeroSometido for this member, so rows from two ARs are two rows, never
/// overwritten, and re-uploading an AR updates its own clients in place.
/// </summary>
/// <remarks>
/// HomeId (ApplicantCanastillaID) is carried for provenance only. It is assigned per AR
/// sistema de record, so the same physical family can have two different HomeIds across
/// ARs: it is NOT a stable identity, and the merge must never key on it.
/// </remarks>
public sealed record RegisteredClient
{
    public required string ProviderId { get; init; }

    /// <summary>
    /// Part of the (ProviderId, ClientId) key; two rows with the same pair are the same client and
    /// update in place.
    /// </summary>
    public required string ClientId { get; init; }

    public string? HomeId { get; init; }

    public required string LastName { get; init; }

    public required string FirstName { get; init; }

    public string? MiddleName { get; init; }

    public DateOnly? DateOfBirth { get; init; }

    public string? Gender { get; init; }

    public string? MedicalAssistanceNumber { get; init; }

    public string? Line1 { get; init; }

    public string? Line2 { get; init; }

    public string? City { get; init; }

    public string? State { get; init; }

    public string? Zip { get; init; }

    /// <summary>
    /// Defaults to true, so a client built without setting IsActive is treated as active.
    /// </summary>
    public bool IsActive { get; init; } = true;

    public DateTimeOffset UpdatedUtc { get; init; }

    /// <summary>"Last, First" for sorting and display.</summary>
    public string DisplayName => $"{LastName}, {FirstName}";

    /// <summary>
    /// An address counts as present only when Line1 has text; City, State or Zip alone do not make
    /// one.
    /// </summary>
    public bool HasOwnAddress => !string.IsNullOrWhiteSpace(Line1);
}

/// <summary>
/// A signed Approvimiento de Servicios, keyed by (ProviderId, AgreementId) where AgreementId
/// is the AR's HashKeyCarePlan. NOT keyed by client: the next semi-annual AR sistema signed
/// from the same care plan is the same agreement with the same HashKeyCarePlan, so it MUST
/// coalesce rather than double. The number is the AR's OrderNumber mapped onto the
/// AuthorizationNumber fixture column: the usable Numero de Approvimiento, shared across
/// the clients one agreement covers, null only when the form gave nothing. Dates are the
/// agreement's own start/end, never span behind a client cell.
/// </summary>
public sealed record ServiceAgreement
{
    public required string ProviderId { get; init; }

    /// <summary>
    /// Part of the (ProviderId, AgreementId) key; a later agreement with the same AgreementId
    /// replaces the row rather than adding one.
    /// </summary>
    public required string AgreementId { get; init; }

    /// <summary>
    /// ClientId is carried but is not part of the key, so the same agreement reached through
    /// another client keeps a single row.
    /// </summary>
    public required string ClientId { get; init; }

    public string? Number { get; init; }

    public DateOnly? Start { get; init; }

    public DateOnly? End { get; init; }

    public int? AuthorizedUnits { get; init; }

    public string? Note { get; init; }

    /// <summary>
    /// Defaults to true, so an agreement built without setting IsActive is treated as active.
    /// </summary>
    public bool IsActive { get; init; } = true;

    public DateTimeOffset UpdatedUtc { get; init; }

    public string? DocumentFileName { get; init; }
    
    /// <summary>
    /// Null when no document is attached; read it together with DocumentFileName rather than on its
    /// own.
    /// </summary>
    public DateTimeOffset? DocumentAttachedUtc { get; init; }

    /// <summary>The blob's byte size; 0 when no document is attached.</summary>
    public long DocumentByteCount { get; init; }

    /// <summary>
    /// A document counts as attached only by a non-blank file name, not by DocumentByteCount or
    /// DocumentAttachedUtc.
    /// </summary>
    public bool HasDocument => !string.IsNullOrWhiteSpace(DocumentFileName);

    /// <summary>
    /// Blank or whitespace Number counts as no number, the same as null.
    /// </summary>
    public bool HasNumber => !string.IsNullOrWhiteSpace(Number);

    /// <summary>
    /// Whether this agreement is a live authorization on <paramref name="day"/>: the day falls
    /// within [Start, End], an unset bound meaning open. Provider-agnostic.
    /// </summary>
    public bool Covers(DateOnly day) =>
        (Start is not { } start || day >= start)
        && (End is not { } end || day <= end);

    /// <summary>Every day of <paramref name="month"/> this agreement covers, in month order.</summary>
    public IEnumerable<DateOnly> DaysIn(BillingMonth month)
    {
        // Walks one day at a time from FirstDay through LastDay inclusive, so at most 31 Covers
        // checks per month.
        for (var day = month.FirstDay; day <= month.LastDay; day = day.AddDays(1))
        {
            // Bounds are inclusive on both ends, so an agreement with Start equal to End covers
            // exactly that one day.
            if (Covers(day)) yield return day;
        }
    }

    /// <summary>
    /// Whether this agreement is a live authorization for any day of <paramref name="month"/>:
    /// its span reaches a day of the month, an unset bound meaning open.
    /// </summary>
    public bool OverlapsMonth(BillingMonth month) =>
        Covers(month.FirstDay) || Covers(month.LastDay) ||
        (Start is { } start && month.Covers(start));

    /// <summary>
    /// The span status, read through the one agreement rule rather than a second one: today is
    /// in span, further out (not yet started), or behind (expired). <paramref name="within"/> is the
    /// lead-time window in days.
    /// </summary>
    public AgreementStatus Status(DateOnly today, int within) =>
        ToClientAgreement(1).Status(today, within);

    /// <summary>
    /// unitsPerDay is clamped to at least 1, so 0 or a negative value still yields one unit per
    /// day; contractUnits defaults to 0 when the caller has none.
    /// </summary>
    public ClientAgreement ToClientAgreement(int unitsPerDay, int contractUnits = 0) => new(
        ProviderId, ClientId, Number, contractUnits, Note, UpdatedUtc,
        Start, End, Math.Max(unitsPerDay, 1), AuthorizedUnits);
}

/// <summary>
/// A registered client's account provider agreement package (the intake acceptance PDF), keyed
/// by (ProviderId, AgreementId) exactly like ServiceAgreement. NOT keyed by client: the next
/// semi-annual package is the same HashKeyCarePlan and so the same package, which MUST replace
/// rather than double. Attached at upload as a separate add list beside the AR, by the AR's
/// SOMETIDO A column, the same key the sidecar matched on; the bytes never travel on the record
/// put path and come back only on an explicit per-document download.
/// </summary>
/// <remarks>
/// Schema v2 envelope element @pdf. Deliberately NOT a signed agreement: no dates, units or
/// approval number, and .pdf bytes are never form-fill input, so shared provenance with the AR
/// is all this type claims.
/// </remarks>
public sealed record AgreementDocument(
    string ProviderId,
    string AgreementId,
    string FileName,
    string ContentType,
    byte[] Content,
    DateTimeOffset AttachedUtc);
