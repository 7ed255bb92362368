using System.Linq;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.Mapper.Group;

/// <summary>
/// Groups the submitter's flat invoice rows into the 837P hierarchy, splitting lines into claims.
/// </summary>
/// <remarks>
/// <para>
/// Rows are numbered into claims per client: the submitter's client id plus a one-based ordinal
/// that advances each time the claim grouping key changes in claim-numbering order. Rows that
/// share a service line grouping key within a claim are summed into one service line.
/// </para>
/// <para>
/// Subscribers are ordered by last name, first name and client id; claims within a subscriber by
/// claim number. A subscriber without any claim lines is left out.
/// </para>
/// </remarks>
public sealed class BatchAssembler
{
    private const int MaxDiagnoses = 8;

    public AssembledBatch Assemble(IReadOnlyList<RowRecord> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // An empty input yields an empty batch rather than running the grouping steps.
        if (rows.Count == 0)
        {
            return new AssembledBatch { Subscribers = Array.Empty<Subscriber>() };
        }

        var claimNumbers = AssignClaimNumbers(rows);
        var lines = BuildLines(rows, claimNumbers);
        var subscribers = BuildSubscribers(rows, claimNumbers, lines);

        return new AssembledBatch { Subscribers = subscribers };
    }

    // Rows are taken in claim-numbering order. A new client restarts the ordinal at one; each
    // change of the claim grouping key within the same client takes the next ordinal.
    private static Dictionary<RowRecord, string> AssignClaimNumbers(IReadOnlyList<RowRecord> rows)
    {
        var numbers = new Dictionary<RowRecord, string>();

        var clientId = (string?)null;
        ClaimGroupingKey? previousKey = null;
        var ordinal = 0;

        foreach (var row in BatchOrdering.ForClaimNumbering(rows))
        {
            var key = ClaimGroupingKey.From(row);

            // A change of client resets the ordinal even when the grouping key matches the
            // previous row. Rows for one client must therefore arrive together, which the
            // claim-numbering order is relied on to provide.
            if (row.ClientId != clientId)
            {
                ordinal = 1;
            }
            else if (key != previousKey)
            {
                ordinal += 1;
            }

            // Example: three rows for client "C7" with keys A, A, B get "C7-1", "C7-1" and "C7-2".
            // Keys are compared only with the row before, so a key that comes back after another
            // key takes a new ordinal.
            numbers[row] = $"{row.ClientId}-{ordinal}";

            clientId = row.ClientId;
            previousKey = key;
        }

        return numbers;
    }

    // Lines group by the service line grouping key of each row and its claim number; charges and
    // units are summed across the group. The first row of a group supplies the remaining line
    // fields.
    private static Dictionary<string, List<ServiceLine>> BuildLines(
        IReadOnlyList<RowRecord> rows,
        IReadOnlyDictionary<RowRecord, string> claimNumbers)
    {
        // The claim number is part of the grouping key, so rows from different claims are never
        // summed together even when their other line fields match.
        var groups = rows
            .GroupBy(r => ServiceLineGroupingKey.From(r, claimNumbers[r]))
            .Select(g => new
            {
                g.Key,
                Representative = g.First(),
                ClaimNumber = claimNumbers[g.First()],
                Charge = g.Sum(r => r.Charge),
                Units = g.Sum(r => r.Units),
            })
            .OrderBy(g => g.Representative.LastName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Representative.FirstName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Representative.ClientId, StringComparer.Ordinal)
            .ThenBy(g => g.ClaimNumber, StringComparer.Ordinal)
            .ThenBy(g => g.Key.ProcedureCode, StringComparer.Ordinal)
            .ThenBy(g => g.Key.ServiceDate)
            .ToList();

        // Line item control numbers are unique within the batch, so one counter runs across every
        // claim in it.
        var number = 1;
        var lines = new Dictionary<string, List<ServiceLine>>(StringComparer.Ordinal);

        foreach (var g in groups)
        {
            var line = new ServiceLine
            {
                LineNumber = 0,
                LineItemControlNumber = number++,
                ServiceDate = g.Key.ServiceDate,
                ServiceDateThrough = g.Key.EndDate,
                ProcedureCode = g.Key.ProcedureCode,
                Modifiers = Modifiers(g.Key),
                ProcedureDescription = NullIfBlank(g.Key.ProcedureDescription),
                Charge = g.Charge,
                Units = g.Units,
                PlaceOfServiceCode = g.Representative.ServiceFacilityTypeCode,
                DiagnosisPointerCode = g.Representative.DiagnosisPointerCode ?? string.Empty,
                EmergencyIndicator = NullIfBlank(g.Representative.EmergencyIndicator),
                FamilyPlanningIndicator = NullIfBlank(g.Representative.FamilyPlanningIndicator),
                PriorAuthorizationQualifier = "G1",
                PriorAuthorization = NullIfBlank(g.Representative.ServiceAgreementNumber),
                NoteCode = NullIfBlank(g.Key.NoteCode),
                NoteDescription = NullIfBlank(g.Key.NoteDescription),
                RenderingProvider = g.Representative.RenderingProvider,
                ServiceFacility = g.Representative.ServiceFacility,
            };

            if (!lines.TryGetValue(g.ClaimNumber, out var bucket))
            {
                bucket = new List<ServiceLine>();
                lines[g.ClaimNumber] = bucket;
            }

            bucket.Add(line);
        }

        // Within each claim, lines are numbered from one in control number order.
        foreach (var (claimNumber, claimLines) in lines)
        {
            var ordinal = 1;

            // Each claim's list is replaced by a renumbered copy. The `with` expression builds new
            // line records, so LineNumber counts 1, 2, 3… per claim, while LineItemControlNumber
            // keeps its batch-wide value.
            lines[claimNumber] = claimLines
                .OrderBy(l => l.LineItemControlNumber)
                .ThenBy(l => l.ServiceDate)
                .Select(l => l with { LineNumber = ordinal++ })
                .ToList();
        }

        return lines;
    }

    private static IReadOnlyList<Subscriber> BuildSubscribers(
        IReadOnlyList<RowRecord> rows,
        IReadOnlyDictionary<RowRecord, string> claimNumbers,
        IReadOnlyDictionary<string, List<ServiceLine>> lines)
    {
        var subscribers = new List<Subscriber>();

        // Subscriber groups by client id.
        var byClient = rows
            .GroupBy(r => r.ClientId, StringComparer.Ordinal)
            .OrderBy(g => g.First().LastName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.First().FirstName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Key, StringComparer.Ordinal);

        foreach (var group in byClient)
        {
            // Claim groups by claim number — the submitter's client id plus a one-based ordinal.
            var claims = group
                .GroupBy(r => claimNumbers[r], StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => BuildClaim(g.Key, g.ToList(), lines))
                .Where(c => c.Lines.Count > 0)
                .ToList();

            if (claims.Count == 0)
            {
                continue;
            }

            subscribers.Add(new Subscriber
            {
                ClientId = group.Key,
                Details = group.First(),
                Claims = claims,
            });
        }

        return subscribers;
    }

    private static Claim BuildClaim(
        string claimNumber,
        IReadOnlyList<RowRecord> claimRows,
        IReadOnlyDictionary<string, List<ServiceLine>> lines)
    {
        var first = claimRows[0];

        // The earliest admission date across the claim's rows; without one it stays unset.
        var admission = claimRows
            .Where(r => r.AdmissionDate is not null)
            .Select(r => r.AdmissionDate!.Value)
            .DefaultIfEmpty()
            .Min();

        return new Claim
        {
            ClientId = first.ClientId,
            MedicalAssistanceNumber = first.MedicalAssistanceNumber,
            ServiceAgreementNumber = first.ServiceAgreementNumber,
            ClaimSequence = Sequence(claimNumber),
            Subscriber = first,
            // The lines dictionary is keyed by the same claim number string, so a claim finds its
            // lines only when both were built from the same numbering.
            Lines = lines.TryGetValue(claimNumber, out var l) ? l : new List<ServiceLine>(),
            Diagnoses = Diagnoses(claimRows),
            PlaceOfServiceCode = PlaceOfService(claimRows),
            // DefaultIfEmpty supplies the default date when no row has one, and Min then returns it.
            // That default is the signal that leaves AdmissionDate null.
            AdmissionDate = admission == default ? null : admission,
            PriorAuthorizationQualifier = "G1",
            // The first non-blank agreement number in row order, or null when none is present.
            PriorAuthorization = claimRows
                .Select(r => r.ServiceAgreementNumber)
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)),
            RenderingProvider = first.RenderingProvider,
            ServiceFacility = first.ServiceFacility,
        };
    }

    // An inpatient facility code takes precedence; otherwise the highest numeric facility code
    // among the rows is used.
    private static string? PlaceOfService(IReadOnlyList<RowRecord> rows)
    {
        // The first inpatient code in row order wins outright, even when a higher numeric code
        // appears in another row.
        var facility = rows
            .Select(r => r.FacilityTypeCode)
            .FirstOrDefault(c => RuleCatalog.InpatientPlaceOfService.Contains(c));

        if (!string.IsNullOrEmpty(facility))
        {
            return facility;
        }

        return rows
            .Select(r => r.FacilityTypeCode)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .OrderByDescending(c => int.TryParse(c, out var n) ? n : 0)
            .FirstOrDefault() ?? string.Empty;
    }

    // All claim rows, every diagnosis across the claim, deduplicated, capped at eight.
    private static IReadOnlyList<Diagnosis> Diagnoses(IReadOnlyList<RowRecord> rows)
    {
        var codes = new List<string>();

        foreach (var row in rows)
        {
            // The primary diagnosis is taken first in each row, so it leads that row's codes in
            // the claim's order.
            foreach (var code in new[] { row.DiagnosisCode }.Concat(row.SecondaryDiagnoses))
            {
                if (!string.IsNullOrWhiteSpace(code)
                    && !codes.Contains(code, StringComparer.OrdinalIgnoreCase))
                {
                    codes.Add(code);
                }
            }
        }

        return codes
            .Take(MaxDiagnoses)
            .Select(c => new Diagnosis("ABK", c))
            .ToArray();
    }

    private static IReadOnlyList<string> Modifiers(ServiceLineGroupingKey key)
        => new[] { key.Modifier1, key.Modifier2, key.Modifier3, key.Modifier4 }
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .ToArray();

    private static int Sequence(string claimNumber)
        => int.TryParse(claimNumber[(claimNumber.LastIndexOf('-') + 1)..], out var n) ? n : 1;

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}
