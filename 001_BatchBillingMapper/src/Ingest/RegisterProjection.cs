/*
 * Walks the active clients in name order and keeps each client's active agreements that overlap
 * the billing month. For each agreement it crosses the covered days with the agreement's active
 * billing lines, emitting one numbered ImportRow per client, day and line label. Problems found
 * along the way are collected as notes rather than stopping the run: a missing agreement, an empty
 * agreement, authorized units that fall short of the term, or a day covered twice. The rows, the
 * notes and a readable label per row number are returned together in one RegisterBatch.
 */
using System.Globalization;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Validate;

namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// Turns the office's register into billing rows: one per <em>covered service
/// day</em> and billing line, and nothing else.
///
/// A day is covered when an active client holds an active agreement that overlaps
/// the month and reaches that day, carrying an active billing line. Each such
/// crossing is one row — the procedure (and modifiers, if any), the unit count for
/// a day, the rate the line carries, and the diagnosis.
///
/// A client with no agreement covering the month, or whose agreement has no active
/// billing line, produces a <see cref="RegisterNote"/> instead of rows.
/// </summary>
public static class RegisterProjection
{
    public static RegisterBatch Rows(RegisterSnapshot register, BillingMonth month)
    {
        var rows   = new List<ImportRow>();
        var notes  = new List<RegisterNote>();
        // Maps each row number to the client name and day, so later messages can refer to a row in
        // words.
        var labels = new Dictionary<int, string>();
        // Holds the client, day and line label of every row already produced; compared ignoring
        // case, so labels that differ only in case count as the same line.
        var seen   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Numbering starts at 1 and rises only when a row is added, so skipped duplicate days
        // leave no gaps.
        var number = 0;

        foreach (var client in Ordered(register.Clients))
        {
            var home = HomeFor(register, client);

            // Agreements without a start sort as if they began on the month's first day, and ties
            // fall back to the ordinal agreement id. The earlier agreement therefore claims a
            // shared day, and the later one produces the overlap note.
            var agreements = register
                .AgreementsFor(client.ClientId)
                .Where(a => a.IsActive && a.OverlapsMonth(month))
                .OrderBy(a => a.Start ?? month.FirstDay)
                .ThenBy(a => a.AgreementId, StringComparer.Ordinal)
                .ToList();

            if (agreements.Count == 0)
            {
                notes.Add(new RegisterNote(client.ClientId, client.DisplayName,
                    $"has no service agreement covering {month.Label}, so no days were billed"));
                continue;
            }

            foreach (var agreement in agreements)
            {
                var lines = register
                    .LinesFor(agreement.AgreementId)
                    .Where(l => l.IsActive)
                    .OrderBy(l => l.ProcedureCode, StringComparer.Ordinal)
                    .ThenBy(l => l.LineId, StringComparer.Ordinal)
                    .ToList();

                // Checked per agreement, so a client with one empty agreement and one billable
                // agreement gets a note and still gets rows.
                if (lines.Count == 0)
                {
                    notes.Add(new RegisterNote(client.ClientId, client.DisplayName,
                        $"has an agreement covering {month.Label} with nothing on it to bill — add a billing line saying which procedure and what it costs"));
                    continue;
                }

                // The shortfall note is informational only; the days below are billed regardless.
                var over = OverCommitted(client, agreement, lines);
                if (over is not null) notes.Add(over);

                foreach (var day in agreement.DaysIn(month))
                {
                    foreach (var line in lines)
                    {
                        // The day is written as yyyyMMdd, so the same calendar day always yields
                        // the same key whichever agreement produced it.
                        var key = $"{client.ClientId}|{day:yyyyMMdd}|{line.Label}";

                        // A note is added for every duplicated day and line, so a seven-day
                        // overlap on one line produces seven notes.
                        if (!seen.Add(key))
                        {
                            notes.Add(new RegisterNote(client.ClientId, client.DisplayName,
                                $"is covered by two agreements on {Readable(day)} for {line.Label}. " +
                                "It was billed once. End the agreement that has been replaced, so the overlap goes away"));
                            continue;
                        }

                        number++;
                        rows.Add(Row(number, client, home, agreement, line, day));
                        labels[number] = $"{client.DisplayName} — {Readable(day)}";
                    }
                }
            }
        }

        return new RegisterBatch(rows, notes, labels);
    }

    /// <summary>
    /// An agreement whose unit count cannot cover its own term. Billed anyway,
    /// but reported as a note.
    /// </summary>
    private static RegisterNote? OverCommitted(
        RegisteredClient client,
        ServiceAgreement agreement,
        IReadOnlyList<BillingLine> lines)
    {
        // Without an authorized unit count, or with an open-ended or inverted term, no shortfall
        // can be computed and no note is made.
        if (agreement.AuthorizedUnits is not { } authorized) return null;
        if (agreement.Start is not { } start || agreement.End is not { } end || end < start) return null;

        // The count is inclusive of both ends: a start and end whose day numbers are 29 apart give
        // 30 days. It spans the whole term, not just the billed month.
        var days = end.DayNumber - start.DayNumber + 1;
        // Lines with zero or negative units count as one, matching the Units value that Row
        // writes. Lines at 0 and 3 units give 4 per day.
        var perDay = lines.Sum(l => Math.Max(l.UnitsPerDay, 1));
        var needed = days * perDay;

        // At 30 days and 4 a day, 120 units are needed, so an authorization of 100 yields a note
        // citing 20 more.
        if (needed <= authorized) return null;

        var rate = perDay == 1 ? "a unit a day" : $"{perDay} units a day";

        return new RegisterNote(
            client.ClientId,
            client.DisplayName,
            $"is authorized {authorized} unit(s), but this agreement runs {days} days at {rate} — " +
            $"{needed} units, which is {needed - authorized} more than the letter allows. Check the " +
            "term against the approval letter; the days are still billed");
    }

    /// <summary>
    /// Inactive clients are dropped here. Names sort ignoring case, and the ordinal client id keeps
    /// the order stable for clients with identical names.
    /// </summary>
    private static IEnumerable<RegisteredClient> Ordered(IEnumerable<RegisteredClient> clients) =>
        clients
            .Where(c => c.IsActive)
            .OrderBy(c => c.LastName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.FirstName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.ClientId, StringComparer.Ordinal);

    private static Home? HomeFor(RegisterSnapshot register, RegisteredClient client) =>
        register.HomeOf(client);

    private static ImportRow Row(
        int number,
        RegisteredClient client,
        Home? home,
        ServiceAgreement agreement,
        BillingLine line,
        DateOnly day)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        // Blank or null values are left out of the dictionary entirely rather than stored as empty
        // strings, and kept values are trimmed.
        void Set(string field, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) values[field] = value.Trim();
        }

        Set("Client ID",               client.ClientId);
        Set("Last Name",               client.LastName);
        Set("First Name",              client.FirstName);
        Set("DOB",                     Show(client.DateOfBirth));
        Set("MA#",                     client.MedicalAssistanceNumber);
        Set("Gender",                  client.Gender);

        // The client's own address takes precedence; the home's address fills in only when the
        // client has none.
        if (client.HasOwnAddress)
        {
            Set("Address", client.Line1);
            Set("City",    client.City);
            Set("State",   client.State);
            Set("Zip",     client.Zip);
        }
        else if (home is not null)
        {
            Set("Address", home.Line1);
            Set("City",    home.City);
            Set("State",   home.State);
            Set("Zip",     home.Zip);
        }

        // The facility fields come from the home whenever one is known, even when the client's own
        // address was used above.
        if (home is not null)
        {
            Set("Facility Location Name",           home.Name);
            Set("Facility Location Address",        home.Line1);
            Set("Facility Location Address 2",      home.Line2);
            Set("Facility Location City",           home.City);
            Set("Facility Location State",          home.State);
            Set("Facility Location Zip Code",       home.Zip);
            Set("Facility Location Identifier Code", home.IdentifierQualifier);
            Set("Facility Location Identifier",     home.Identifier);
            Set("Facility Type Code",               home.FacilityTypeCode);
            Set("Service Facility Type Code",       home.ServiceFacilityTypeCode);
        }

        Set("Prior Authorization Number", agreement.Number);
        Set("Service Date",               Show(day));
        Set("Procedure Code",             line.ProcedureCode);
        Set("Modifier 1",                 line.Modifier1);
        Set("Modifier 2",                 line.Modifier2);
        Set("Modifier 3",                 line.Modifier3);
        Set("Modifier 4",                 line.Modifier4);
        Set("Procedure Description",      line.ProcedureDescription);
        // Written with the same floor of one unit used by the shortfall check.
        Set("Units",                      Math.Max(line.UnitsPerDay, 1).ToString(CultureInfo.InvariantCulture));
        // Invariant culture keeps a point as the decimal separator whatever the machine's locale.
        Set("Unit Rate",                  line.Rate.ToString(CultureInfo.InvariantCulture));
        // The one diagnosis code on the line fills both diagnosis fields.
        Set("Principal Diagnosis",        line.DiagnosisCode);
        Set("Diagnosis",                  line.DiagnosisCode);

        return new ImportRow { RowNumber = number, Values = values };
    }

    /// <summary>
    /// A missing date gives null, which Set then leaves out of the row.
    /// </summary>
    private static string? Show(DateOnly? date) =>
        date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Show(DateOnly date) =>
        date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Used only in note text and row labels, never in row values.
    /// </summary>
    private static string Readable(DateOnly date) =>
        date.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
}
