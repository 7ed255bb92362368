/*
 * Turns imported workbook rows into the homes, clients, service agreements and billing lines the
 * register does not yet hold, plus plain-language notes for the person importing. FromRows first
 * builds lookups from the existing snapshot, then walks the rows once. Each lookup is extended as
 * entries are created, so later rows reuse what earlier rows made. HomeIdFor, ClientFrom and
 * LineFrom each build one entity from a row, while AgreementKey and LineKey supply the string keys
 * that matching runs on. The snapshot itself is never changed; the returned seed is what a caller
 * applies.
 */
using System.Globalization;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// Deriving register entries from imported rows — the bridge between the two intakes.
/// The workbook says who is being billed for; the register says from and to when and for
/// how much, so every amount on a claim traces to an entry somebody put there.
/// </summary>
public static class RegisterSeeding
{
    /// <summary>
    /// What the current rows say about the register, minus what the register already says.
    /// Idempotent by construction: applying the result and running again finds nothing to
    /// add, because clients, agreements and lines are matched against what is already held —
    /// by client id, by (client, prior authorisation number), and by which service lines the
    /// agreement carries.
    /// </summary>
    public static RegisterSeed FromRows(
        IReadOnlyList<ImportRow> rows,
        string providerId,
        RegisterSnapshot existing,
        DateTimeOffset now,
        Func<string>? newId = null)
    {
        // A caller may pass its own generator, for example to get predictable ids; otherwise
        // RegisterId.New is used.
        var id = newId ?? RegisterId.New;
        var homes = new List<Home>();
        var clients = new List<RegisteredClient>();
        var agreements = new List<ServiceAgreement>();
        var lines = new List<BillingLine>();
        var notes = new List<string>();

        // Homes match by name ignoring case. Where the snapshot holds two names equal ignoring
        // case, the first one's id wins. HomeIdFor adds new homes to this map.
        var homesByName = existing.Homes
            .GroupBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().HomeId, StringComparer.OrdinalIgnoreCase);

        // Client ids compare ordinally, so "C1" and "c1" are different clients, unlike home names.
        var knownClients = new HashSet<string>(existing.Clients.Select(c => c.ClientId), StringComparer.Ordinal);

        // Keys are "client|number" compared ignoring case; every row for a client with no prior
        // authorisation shares the key "C1|".
        var agreementIds = existing.Agreements
            .GroupBy(a => AgreementKey(a.ClientId, a.Number), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().AgreementId, StringComparer.OrdinalIgnoreCase);

        // A line is the same only if agreement, label, units and rate all match, so the same
        // procedure at a new rate becomes a new line.
        var knownLines = new HashSet<string>(
            existing.Lines.Select(l => LineKey(l.AgreementId, l.Label, l.UnitsPerDay, l.Rate)),
            StringComparer.OrdinalIgnoreCase);

        var agreementsCreated = 0;
        // A set, so a client id repeated on many rows counts once in the note.
        var skippedNoName = new HashSet<string>(StringComparer.Ordinal);

        foreach (var row in rows)
        {
            var clientId = row["Client ID"];
            // Rows without a client id are dropped with no note.
            if (string.IsNullOrWhiteSpace(clientId))
            {
                continue;
            }
            if (string.IsNullOrWhiteSpace(row["Last Name"]) || string.IsNullOrWhiteSpace(row["First Name"]))
            {
                // A client known only by identifier cannot be seeded; a client whose rows
                // carry no facility still can, without a home.
                if (!knownClients.Contains(clientId))
                {
                    // Only unknown clients are counted; a nameless row for a registered client is
                    // skipped silently. In both cases the row adds no home, agreement or line.
                    skippedNoName.Add(clientId);
                }
                continue;
            }

            // The home is resolved, and possibly created, for every named row, whether or not its
            // client is new.
            var homeId = HomeIdFor(row, providerId, homesByName, homes, id, now);

            // Add returns false for an id already held, so a new client is built from the first
            // row naming it and later rows' details are ignored.
            if (knownClients.Add(clientId))
            {
                clients.Add(ClientFrom(row, providerId, clientId, homeId, now));
            }

            var priorAuthorisation = Blank(row["Prior Authorization Number"]);
            var key = AgreementKey(clientId, priorAuthorisation);
            // Example: client C1 with rows authorised "A1", "a1" and blank gives keys "C1|A1",
            // "C1|a1" and "C1|"; the first two match ignoring case, so two agreements result.
            if (!agreementIds.TryGetValue(key, out var agreementId))
            {
                agreementId = id();
                agreementIds[key] = agreementId;
                agreements.Add(new ServiceAgreement
                {
                    ProviderId = providerId,
                    AgreementId = agreementId,
                    ClientId = clientId,
                    Number = priorAuthorisation,
                    Start = null,
                    End = null,
                    UpdatedUtc = now,
                });
                // Counted only for the note below.
                agreementsCreated++;
            }

            var line = LineFrom(row, providerId, agreementId, id, now);
            // A row whose line is already held still created its agreement; the duplicate line is
            // dropped.
            if (line is not null && knownLines.Add(LineKey(agreementId, line.Label, line.UnitsPerDay, line.Rate)))
            {
                lines.Add(line);
            }
        }

        // Notes are added only for counts above zero.
        if (agreementsCreated > 0)
        {
            notes.Add(
                $"{agreementsCreated} service agreement(s) were created without a term — a workbook does not " +
                "carry one. Until the start and end dates are filled in, each bills every day of whichever " +
                "month you ask for.");
        }
        if (skippedNoName.Count > 0)
        {
            notes.Add(
                $"{skippedNoName.Count} client(s) in the workbook have no first or last name and were " +
                "skipped. Fix the spreadsheet and press this again, or add them by hand.");
        }
        // Counts only clients created in this run, not existing ones.
        var homeless = clients.Count(c => c.HomeId is null);
        if (homeless > 0)
        {
            notes.Add(
                $"{homeless} client(s) were created without a home, because their rows carried no " +
                "facility location. Claims built for them will not name where the service happened " +
                "until one is set.");
        }

        return new RegisterSeed(homes, clients, agreements, lines, notes);
    }

    private static string? HomeIdFor(
        ImportRow row,
        string providerId,
        Dictionary<string, string> byName,
        List<Home> created,
        Func<string> id,
        DateTimeOffset now)
    {
        // Without a facility name there is no home, even if the address columns are filled.
        var name = Blank(row["Facility Location Name"]);
        if (name is null)
        {
            return null;
        }
        if (byName.TryGetValue(name, out var existing))
        {
            return existing;
        }
        // Registered by name at once, so later rows naming the same facility in any case reuse it
        // and their address columns are not read.
        var homeId = id();
        byName[name] = homeId;
        created.Add(new Home
        {
            ProviderId = providerId,
            HomeId = homeId,
            Name = name,
            Line1 = Blank(row["Facility Location Address"]),
            Line2 = Blank(row["Facility Location Address 2"]),
            City = Blank(row["Facility Location City"]),
            State = Blank(row["Facility Location State"]),
            Zip = Blank(row["Facility Location Zip Code"]),
            FacilityTypeCode = Blank(row["Facility Type Code"]),
            ServiceFacilityTypeCode = Blank(row["Service Facility Type Code"]),
            IdentifierQualifier = Blank(row["Facility Location Identifier Code"]),
            Identifier = Blank(row["Facility Location Identifier"]),
            UpdatedUtc = now,
        });
        return homeId;
    }

    private static RegisteredClient ClientFrom(
        ImportRow row, string providerId, string clientId, string? homeId, DateTimeOffset now)
    {
        // The client's own address is kept only where it differs from the facility's.
        var ownAddressIsTheFacilitys = homeId is not null
            && Same(row["Address"], row["Facility Location Address"])
            && Same(row["City"], row["Facility Location City"])
            && Same(row["Zip"], row["Facility Location Zip Code"]);

        // Names are taken as they stand, not trimmed, and a date of birth that parses under
        // neither culture becomes null.
        return new RegisteredClient
        {
            ProviderId = providerId,
            ClientId = clientId,
            HomeId = homeId,
            LastName = row["Last Name"],
            FirstName = row["First Name"],
            DateOfBirth = Day(row["DOB"]),
            Gender = Blank(row["Gender"]),
            MedicalAssistanceNumber = Blank(row["MA#"]),
            Line1 = ownAddressIsTheFacilitys ? null : Blank(row["Address"]),
            City = ownAddressIsTheFacilitys ? null : Blank(row["City"]),
            State = ownAddressIsTheFacilitys ? null : Blank(row["State"]),
            Zip = ownAddressIsTheFacilitys ? null : Blank(row["Zip"]),
            UpdatedUtc = now,
        };
    }

    private static BillingLine? LineFrom(
        ImportRow row, string providerId, string agreementId, Func<string> id, DateTimeOffset now)
    {
        var procedure = Blank(row["Procedure Code"]);
        // No procedure code means no line, though the agreement was still made.
        if (procedure is null)
        {
            return null;
        }
        // The register stores a rate. Where the workbook gives none, the row's charge is
        // spread over its units, so a line's charge on a day is its rate times those units.
        var units = Math.Max(ChargeRule.Units(row), 1);
        // Example: charge 120 over 4 units with no rate gives 30. Units of 0 are raised to 1, so a
        // charge of 50 gives 50. With no rate and no Charge column the rate is 0.
        var rate = ChargeRule.RateOf(row) ?? (row.Has("Charge") ? ChargeRule.Of(row) / units : 0m);

        return new BillingLine
        {
            ProviderId = providerId,
            LineId = id(),
            AgreementId = agreementId,
            ProcedureCode = procedure,
            Modifier1 = Blank(row["Modifier 1"]),
            Modifier2 = Blank(row["Modifier 2"]),
            Modifier3 = Blank(row["Modifier 3"]),
            Modifier4 = Blank(row["Modifier 4"]),
            ProcedureDescription = Blank(row["Procedure Description"]),
            DiagnosisCode = Blank(row["Principal Diagnosis"]),
            UnitsPerDay = units,
            Rate = rate,
            UpdatedUtc = now,
        };
    }

    /// <summary>
    /// A null number becomes empty, so "C1" with no number gives "C1|".
    /// </summary>
    private static string AgreementKey(string clientId, string? number) => clientId + "|" + (number ?? string.Empty);

    /// <summary>
    /// The rate is written under the invariant culture so the key reads the same on any machine's
    /// locale.
    /// </summary>
    private static string LineKey(string agreementId, string? label, int units, decimal rate) =>
        $"{agreementId}|{label}|{units}|{rate.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Whitespace-only cells become null; anything else is trimmed.
    /// </summary>
    private static string? Blank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Trims and ignores case, so " 1 Main St" and "1 MAIN ST" are the same address.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static DateOnly? Day(string value)
    {
        // The invariant culture is tried first, then the current one for a hand-typed cell; a
        // value neither accepts gives null.
        if (DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            || DateOnly.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out day))
        {
            return day;
        }
        return null;
    }
}
