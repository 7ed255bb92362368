/*
 * Reads and writes per-client agreement rows in the client_agreements table, always scoped by
 * provider. For loads all of one provider's rows into a map keyed by client id. Save rewrites the
 * row for a provider and client pair, and inserts a new row only when that update matched nothing.
 * Remove deletes by the same pair. Each public method opens its own connection and disposes it
 * before returning, and dates and stamps are stored as text that the private readers parse back.
 */
using System.Data.Common;
using System.Globalization;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.Data;

/// <summary>
/// Client agreements beside the registered clients they
/// describe.
/// </summary>
public sealed class DbClientAgreementStore : IClientAgreementStore
{
    /// <summary>
    /// The store's only state, so calls do not depend on each other. It supplies connections,
    /// settings and parameter objects.
    /// </summary>
    private readonly Connections _connections;

    public DbClientAgreementStore(Connections connections)
    {
        _connections = connections;
    }

    /// <summary>
    /// Passes the settings description through unchanged, so callers can see which database rows
    /// come from.
    /// </summary>
    public string Location => _connections.Settings.Describe();

    public IReadOnlyDictionary<string, ClientAgreement> For(string providerId)
    {
        using var connection = _connections.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT provider_id, client_id, agreement_number, contract_units, note, updated_utc,
                   start_date, end_date, units_per_day, authorized_units
            FROM client_agreements
            WHERE provider_id = @provider
            """;
        command.Parameters.Add(Connections.Parameter(command, "@provider", providerId));

        // Ordinal keys keep client ids that differ only in case apart. If two rows share a client
        // id, the row read later overwrites the earlier one.
        var map = new Dictionary<string, ClientAgreement>(StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var agreement = Read(reader);
            map[agreement.ClientId] = agreement;
        }
        return map;
    }

    /// <summary>
    /// Update-then-insert: repeated saves for the same provider and client keep a single row
    /// instead of adding rows.
    /// </summary>
    public void Save(ClientAgreement agreement)
    {
        using var connection = _connections.Open();
        using (var update = connection.CreateCommand())
        {
            update.CommandText = """
                UPDATE client_agreements
                SET agreement_number = @agreement,
                    contract_units = @units,
                    note = @note,
                    updated_utc = @updated,
                    start_date = @start,
                    end_date = @end,
                    units_per_day = @perday,
                    authorized_units = @authorized
                WHERE provider_id = @provider AND client_id = @client
                """;
            // Parameters belong to the command they were added to, so Bind runs again for the
            // insert command below.
            Bind(update, agreement);
            // A count above zero means the row existed and now holds the new values; zero falls
            // through to the insert.
            if (update.ExecuteNonQuery() > 0) return;
        }

        using var insert = connection.CreateCommand();
        insert.CommandText = """
            INSERT INTO client_agreements
                (provider_id, client_id, agreement_number, contract_units, note, updated_utc,
                 start_date, end_date, units_per_day, authorized_units)
            VALUES (@provider, @client, @agreement, @units, @note, @updated,
                    @start, @end, @perday, @authorized)
            """;
        Bind(insert, agreement);
        insert.ExecuteNonQuery();
    }

    public bool Remove(string providerId, string clientId)
    {
        using var connection = _connections.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM client_agreements WHERE provider_id = @provider AND client_id = @client";
        command.Parameters.Add(Connections.Parameter(command, "@provider", providerId));
        command.Parameters.Add(Connections.Parameter(command, "@client", clientId));
        // Returns false when no row matched the pair.
        return command.ExecuteNonQuery() > 0;
    }

    private static void Bind(DbCommand command, ClientAgreement agreement)
    {
        command.Parameters.Add(Connections.Parameter(command, "@provider", agreement.ProviderId));
        command.Parameters.Add(Connections.Parameter(command, "@client", agreement.ClientId));
        command.Parameters.Add(Connections.Parameter(command, "@agreement", agreement.AgreementNumber));
        command.Parameters.Add(Connections.Parameter(command, "@units", agreement.ContractUnits));
        command.Parameters.Add(Connections.Parameter(command, "@note", agreement.Note));
        command.Parameters.Add(Connections.Parameter(command, "@updated",
            agreement.UpdatedUtc.ToString("O", CultureInfo.InvariantCulture)));
        command.Parameters.Add(Connections.Parameter(command, "@start", Day(agreement.Start)));
        command.Parameters.Add(Connections.Parameter(command, "@end", Day(agreement.End)));
        command.Parameters.Add(Connections.Parameter(command, "@perday", agreement.UnitsPerDay));
        command.Parameters.Add(Connections.Parameter(command, "@authorized", agreement.AuthorizedUnits));
    }

    /// <summary>
    /// A null date is bound as null, so an open start or end is stored without text.
    /// </summary>
    private static string? Day(DateOnly? date) =>
        date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// NULL and unparseable text both read as null, so a malformed date reads as an open term
    /// instead of throwing.
    /// </summary>
    private static DateOnly? Day(DbDataReader reader, int column) =>
        reader.IsDBNull(column) || !DateOnly.TryParse(
            reader.GetString(column), CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? null
            : day;

    private static ClientAgreement Read(DbDataReader reader) =>
        new(
            ProviderId: reader.GetString(0),
            ClientId: reader.GetString(1),
            AgreementNumber: reader.IsDBNull(2) ? null : reader.GetString(2),
            ContractUnits: Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture),
            Note: reader.IsDBNull(4) ? null : reader.GetString(4),
            UpdatedUtc: Stamp(reader, 5),
            // Columns 6-9 were added later; rows written before them carry NULLs, which read as an
            // open term, one unit a day and no authorized-units limit.
            Start: Day(reader, 6),
            End: Day(reader, 7),
            UnitsPerDay: reader.IsDBNull(8) ? 1 : Convert.ToInt32(reader.GetValue(8), CultureInfo.InvariantCulture),
            AuthorizedUnits: reader.IsDBNull(9)
                ? null
                : Convert.ToInt32(reader.GetValue(9), CultureInfo.InvariantCulture));

    private static DateTimeOffset Stamp(DbDataReader reader, int column)
    {
        // A DateTimeOffset is kept as it is, a DateTime is taken at offset zero, and text is
        // parsed invariantly. Anything else, including DBNull, becomes DateTimeOffset.MinValue.
        return reader.GetValue(column) switch
        {
            DateTimeOffset offset => offset,
            DateTime dateTime => new DateTimeOffset(dateTime, TimeSpan.Zero),
            string text => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture),
            _ => DateTimeOffset.MinValue
        };
    }
}
