/*
 * Loads and stores a provider's homes, clients, service agreements, billing lines and agreement
 * documents. Snapshot runs the four register queries over one connection and gathers the rows into
 * a RegisterSnapshot. Each Save passes an update statement, an insert statement and one bind
 * callback to Upsert, which tries the update first and inserts only when no row matched. Documents
 * live in their own table, and Attach and RemoveDocument keep three mirror columns on the
 * agreement row in step with it. Reader helpers turn NULL or blank text into null and a NULL flag
 * into false.
 */
using System.Globalization;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.Data;

/// <summary>
/// Clients, agreements, thread lines and the homes beside them. Every write is an
/// insert-or-update: the same row perfects in place, never multiplying.
/// </summary>
public sealed class DbClientRegister : IClientRegister
{
    /// <summary>
    /// The class's only state. Every method opens and disposes its own connection through it, and
    /// IsSqlite decides how money and stamps are bound.
    /// </summary>
    private readonly Connections _connections;

    /// <summary>
    /// The column order in each query must match the ordinal indexes in its reader method.
    /// Inserting a column in the middle shifts every later index.
    /// </summary>
    private const string HomeSql = """
        SELECT provider_id, home_id, name, line1, line2, city, state, zip,
               facility_type_code, service_facility_type_code, identifier_qualifier, identifier,
               is_active, updated_utc, reference
        FROM homes
        WHERE provider_id = @provider
        """;

    private const string ClientSql = """
        SELECT provider_id, client_id, home_id, last_name, first_name, middle_name,
               date_of_birth, gender, medical_assistance_number,
               line1, line2, city, state, zip, is_active, updated_utc
        FROM clients
        WHERE provider_id = @provider
        """;

    private const string AgreementSql = """
        SELECT provider_id, agreement_id, client_id, agreement_number, start_date, end_date, note,
               is_active, updated_utc, document_file_name, document_attached_utc, document_byte_count,
               authorized_units
        FROM service_agreements
        WHERE provider_id = @provider
        """;

    private const string LineSql = """
        SELECT provider_id, line_id, agreement_id, procedure_code,
               modifier_1, modifier_2, modifier_3, modifier_4,
               procedure_description, diagnosis_code, units_per_day, rate, is_active, updated_utc
        FROM billing_lines
        WHERE provider_id = @provider
        """;

    public DbClientRegister(Connections connections)
    {
        _connections = connections;
    }

    public string Location => _connections.Settings.Describe();

    public RegisterSnapshot Snapshot(string providerId)
    {
        using var connection = _connections.Open();
        // The four reads run one after another on this connection. Each reader is disposed inside
        // Read before the next command executes.
        return new RegisterSnapshot(
            Read(connection, HomeSql, providerId, ReadHome),
            Read(connection, ClientSql, providerId, ReadClient),
            Read(connection, AgreementSql, providerId, ReadAgreement),
            Read(connection, LineSql, providerId, ReadLine));
    }

    /// <summary>
    /// Binds the provider id, runs the query and maps every row with the supplied function. A
    /// provider with no rows yields an empty list, not null.
    /// </summary>
    private static IReadOnlyList<T> Read<T>(
        System.Data.Common.DbConnection connection,
        string sql,
        string providerId,
        Func<System.Data.Common.DbDataReader, T> read)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add(Connections.Parameter(command, "@provider", providerId));

        var rows = new List<T>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(read(reader));
        return rows;
    }

    /// <summary>
    /// Name is read with GetString, so it must be present. The optional text columns go through
    /// Text and come back null when they are NULL or blank.
    /// </summary>
    private static Home ReadHome(System.Data.Common.DbDataReader r) => new()
    {
        ProviderId = r.GetString(0),
        HomeId = r.GetString(1),
        Name = r.GetString(2),
        Line1 = Text(r, 3),
        Line2 = Text(r, 4),
        City = Text(r, 5),
        State = Text(r, 6),
        Zip = Text(r, 7),
        FacilityTypeCode = Text(r, 8),
        ServiceFacilityTypeCode = Text(r, 9),
        IdentifierQualifier = Text(r, 10),
        Identifier = Text(r, 11),
        IsActive = Flag(r, 12),
        UpdatedUtc = Money.StampFromDb(r.GetValue(13)),
        Reference = Text(r, 14)
    };

    private static RegisteredClient ReadClient(System.Data.Common.DbDataReader r) => new()
    {
        ProviderId = r.GetString(0),
        ClientId = r.GetString(1),
        HomeId = Text(r, 2),
        LastName = r.GetString(3),
        FirstName = r.GetString(4),
        MiddleName = Text(r, 5),
        DateOfBirth = Day(r, 6),
        Gender = Text(r, 7),
        MedicalAssistanceNumber = Text(r, 8),
        Line1 = Text(r, 9),
        Line2 = Text(r, 10),
        City = Text(r, 11),
        State = Text(r, 12),
        Zip = Text(r, 13),
        IsActive = Flag(r, 14),
        UpdatedUtc = Money.StampFromDb(r.GetValue(15))
    };

    private static ServiceAgreement ReadAgreement(System.Data.Common.DbDataReader r) => new()
    {
        ProviderId = r.GetString(0),
        AgreementId = r.GetString(1),
        ClientId = r.GetString(2),
        Number = Text(r, 3),
        Start = Day(r, 4),
        End = Day(r, 5),
        Note = Text(r, 6),
        IsActive = Flag(r, 7),
        UpdatedUtc = Money.StampFromDb(r.GetValue(8)),
        DocumentFileName = Text(r, 9),
        DocumentAttachedUtc = Money.StampOrNull(r.IsDBNull(10) ? null : r.GetValue(10)),
        DocumentByteCount = r.IsDBNull(11)
            ? 0L : Convert.ToInt64(r.GetValue(11), CultureInfo.InvariantCulture),
        AuthorizedUnits = r.IsDBNull(12)
            ? null : Convert.ToInt32(r.GetValue(12), CultureInfo.InvariantCulture)
    };

    private static BillingLine ReadLine(System.Data.Common.DbDataReader r) => new()
    {
        ProviderId = r.GetString(0),
        LineId = r.GetString(1),
        AgreementId = r.GetString(2),
        ProcedureCode = r.GetString(3),
        Modifier1 = Text(r, 4),
        Modifier2 = Text(r, 5),
        Modifier3 = Text(r, 6),
        Modifier4 = Text(r, 7),
        ProcedureDescription = Text(r, 8),
        DiagnosisCode = Text(r, 9),
        UnitsPerDay = Convert.ToInt32(r.GetValue(10), CultureInfo.InvariantCulture),
        Rate = Money.FromDb(r.GetValue(11)),
        IsActive = Flag(r, 12),
        UpdatedUtc = Money.StampFromDb(r.GetValue(13))
    };

    /// <summary>
    /// The update and the insert name the same parameters, so one bind callback serves both
    /// statements.
    /// </summary>
    public void Save(Home home) => Upsert(
        update: """
            UPDATE homes SET reference = @reference, name = @name, line1 = @line1, line2 = @line2, city = @city,
                state = @state, zip = @zip, facility_type_code = @facility,
                service_facility_type_code = @serviceFacility,
                identifier_qualifier = @qualifier, identifier = @identifier,
                is_active = @active, updated_utc = @updated
            WHERE provider_id = @provider AND home_id = @id
            """,
        insert: """
            INSERT INTO homes (provider_id, home_id, reference, name, line1, line2, city, state, zip,
                facility_type_code, service_facility_type_code, identifier_qualifier, identifier,
                is_active, updated_utc)
            VALUES (@provider, @id, @reference, @name, @line1, @line2, @city, @state, @zip,
                @facility, @serviceFacility, @qualifier, @identifier, @active, @updated)
            """,
        bind: command =>
        {
            // Adds @provider and @id, the pair the update matches on and the insert writes as the
            // key.
            Key(command, home.ProviderId, home.HomeId);
            Add(command, "@reference", home.Reference);
            Add(command, "@name", home.Name);
            Add(command, "@line1", home.Line1);
            Add(command, "@line2", home.Line2);
            Add(command, "@city", home.City);
            Add(command, "@state", home.State);
            Add(command, "@zip", home.Zip);
            Add(command, "@facility", home.FacilityTypeCode);
            Add(command, "@serviceFacility", home.ServiceFacilityTypeCode);
            Add(command, "@qualifier", home.IdentifierQualifier);
            Add(command, "@identifier", home.Identifier);
            Add(command, "@active", home.IsActive);
            // Stamp always binds the name @updated, which every statement uses for updated_utc.
            Stamp(command, home.UpdatedUtc);
        });

    public void Save(RegisteredClient client) => Upsert(
        update: """
            UPDATE clients SET home_id = @home, last_name = @last, first_name = @first,
                middle_name = @middle, date_of_birth = @dob, gender = @gender,
                medical_assistance_number = @ma, line1 = @line1, line2 = @line2, city = @city,
                state = @state, zip = @zip, is_active = @active, updated_utc = @updated
            WHERE provider_id = @provider AND client_id = @id
            """,
        insert: """
            INSERT INTO clients (provider_id, client_id, home_id, last_name, first_name, middle_name,
                date_of_birth, gender, medical_assistance_number, line1, line2, city, state, zip,
                is_active, updated_utc)
            VALUES (@provider, @id, @home, @last, @first, @middle, @dob, @gender, @ma,
                @line1, @line2, @city, @state, @zip, @active, @updated)
            """,
        bind: command =>
        {
            Key(command, client.ProviderId, client.ClientId);
            Add(command, "@home", client.HomeId);
            Add(command, "@last", client.LastName);
            Add(command, "@first", client.FirstName);
            Add(command, "@middle", client.MiddleName);
            // The reader side parses this column back with Day below, so stored text that Day
            // cannot parse reads as a null birth date.
            Add(command, "@dob", RegisterId.Day(client.DateOfBirth));
            Add(command, "@gender", client.Gender);
            Add(command, "@ma", client.MedicalAssistanceNumber);
            Add(command, "@line1", client.Line1);
            Add(command, "@line2", client.Line2);
            Add(command, "@city", client.City);
            Add(command, "@state", client.State);
            Add(command, "@zip", client.Zip);
            Add(command, "@active", client.IsActive);
            Stamp(command, client.UpdatedUtc);
        });

    /// <summary>
    /// The update leaves the three document_* columns untouched, so resaving an agreement keeps the
    /// mirror of any attached document.
    /// </summary>
    public void Save(ServiceAgreement agreement) => Upsert(
        update: """
            UPDATE service_agreements SET client_id = @client, agreement_number = @number,
                start_date = @start, end_date = @end, authorized_units = @units, note = @note,
                is_active = @active, updated_utc = @updated
            WHERE provider_id = @provider AND agreement_id = @id
            """,
        // A brand-new agreement carries no document: documents are
        // attached through their own seam, after the row exists to bind them to.
        insert: """
            INSERT INTO service_agreements (provider_id, agreement_id, client_id, agreement_number,
                start_date, end_date, authorized_units, note, is_active, updated_utc,
                document_file_name, document_attached_utc, document_byte_count)
            VALUES (@provider, @id, @client, @number, @start, @end, @units, @note, @active, @updated,
                NULL, NULL, NULL)
            """,
        bind: command =>
        {
            Key(command, agreement.ProviderId, agreement.AgreementId);
            Add(command, "@client", agreement.ClientId);
            Add(command, "@number", agreement.Number);
            Add(command, "@start", RegisterId.Day(agreement.Start));
            Add(command, "@end", RegisterId.Day(agreement.End));
            // A null value is bound as is and stored as no limit, which ReadAgreement reads back
            // as null.
            Add(command, "@units", agreement.AuthorizedUnits);
            Add(command, "@note", agreement.Note);
            Add(command, "@active", agreement.IsActive);
            Stamp(command, agreement.UpdatedUtc);
        });

    public void Save(BillingLine line) => Upsert(
        update: """
            UPDATE billing_lines SET agreement_id = @agreement, procedure_code = @procedure,
                modifier_1 = @m1, modifier_2 = @m2, modifier_3 = @m3, modifier_4 = @m4,
                procedure_description = @description, diagnosis_code = @diagnosis,
                units_per_day = @units, rate = @rate, is_active = @active, updated_utc = @updated
            WHERE provider_id = @provider AND line_id = @id
            """,
        insert: """
            INSERT INTO billing_lines (provider_id, line_id, agreement_id, procedure_code,
                modifier_1, modifier_2, modifier_3, modifier_4, procedure_description,
                diagnosis_code, units_per_day, rate, is_active, updated_utc)
            VALUES (@provider, @id, @agreement, @procedure, @m1, @m2, @m3, @m4, @description,
                @diagnosis, @units, @rate, @active, @updated)
            """,
        bind: command =>
        {
            Key(command, line.ProviderId, line.LineId);
            Add(command, "@agreement", line.AgreementId);
            Add(command, "@procedure", line.ProcedureCode);
            Add(command, "@m1", line.Modifier1);
            Add(command, "@m2", line.Modifier2);
            Add(command, "@m3", line.Modifier3);
            Add(command, "@m4", line.Modifier4);
            Add(command, "@description", line.ProcedureDescription);
            Add(command, "@diagnosis", line.DiagnosisCode);
            // Clamped to at least one: 0 or -2 is stored as 1, and 3 stays 3.
            Add(command, "@units", Math.Max(line.UnitsPerDay, 1));
            // Bound through Money.RateToDb with the SQLite flag instead of Add, so the stored form
            // depends on the database kind.
            command.Parameters.Add(Connections.Parameter(command, "@rate",
                Money.RateToDb(line.Rate, _connections.IsSqlite)));
            Add(command, "@active", line.IsActive);
            Stamp(command, line.UpdatedUtc);
        });

    public bool RemoveHome(string providerId, string homeId) =>
        Delete("homes", "home_id", providerId, homeId);

    public bool RemoveClient(string providerId, string clientId) =>
        Delete("clients", "client_id", providerId, clientId);

    /// <summary>
    /// Deletes the document and clears its mirror columns while the agreement row still exists,
    /// then deletes the agreement. The result reports only whether the agreement row was deleted.
    /// </summary>
    public bool RemoveAgreement(string providerId, string agreementId)
    {
        // The document goes with its agreement.
        RemoveDocument(providerId, agreementId);
        return Delete("service_agreements", "agreement_id", providerId, agreementId);
    }

    public bool RemoveLine(string providerId, string lineId) =>
        Delete("billing_lines", "line_id", providerId, lineId);

    private bool Delete(string table, string keyColumn, string providerId, string id)
    {
        using var connection = _connections.Open();
        using var command = connection.CreateCommand();
        // Table and key column are placed into the text because identifiers cannot be parameters.
        // Every caller in this class passes fixed literals.
        command.CommandText = $"DELETE FROM {table} WHERE provider_id = @provider AND {keyColumn} = @id";
        Key(command, providerId, id);
        return command.ExecuteNonQuery() > 0;
    }

    // Agreement documents: one row per agreement, beside it.

    public void Attach(AgreementDocument document)
    {
        // Upserts the document row first, then sets the agreement's mirror columns on a second
        // connection. If no agreement row matches, the second update changes nothing.
        Upsert(
            update: """
                UPDATE agreement_documents SET file_name = @name, content_type = @type,
                    byte_count = @count, content = @content, attached_utc = @updated
                WHERE provider_id = @provider AND agreement_id = @id
                """,
            insert: """
                INSERT INTO agreement_documents (provider_id, agreement_id, file_name, content_type,
                    byte_count, content, attached_utc)
                VALUES (@provider, @id, @name, @type, @count, @content, @updated)
                """,
            bind: command =>
            {
                Key(command, document.ProviderId, document.AgreementId);
                Add(command, "@name", document.FileName);
                Add(command, "@type", document.ContentType);
                // The size comes from the array length, so a 2048-byte file stores 2048 here and
                // in the mirror column.
                Add(command, "@count", document.Content.LongLength);
                Add(command, "@content", document.Content);
                Stamp(command, document.AttachedUtc);
            });

        // The agreement row mirrors the document's name, time and size.
        SetDocumentColumns(document.ProviderId, document.AgreementId,
            document.FileName, document.AttachedUtc, document.Content.LongLength);
    }

    public AgreementDocument? Document(string providerId, string agreementId)
    {
        using var connection = _connections.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT provider_id, agreement_id, file_name, content_type, content, attached_utc
            FROM agreement_documents
            WHERE provider_id = @provider AND agreement_id = @id
            """;
        Key(command, providerId, agreementId);

        using var reader = command.ExecuteReader();
        // A missing document row gives null rather than an exception.
        if (!reader.Read()) return null;
        return new AgreementDocument(reader.GetString(0), reader.GetString(1), reader.GetString(2),
            reader.GetString(3), (byte[])reader.GetValue(4), Money.StampFromDb(reader.GetValue(5)));
    }

    public bool RemoveDocument(string providerId, string agreementId)
    {
        // The mirror columns are cleared whether or not a document row existed, so the result
        // reflects only the document table.
        var removed = Delete("agreement_documents", "agreement_id", providerId, agreementId);
        SetDocumentColumns(providerId, agreementId, null, null, null);
        return removed;
    }

    /// <summary>
    /// Passing all nulls clears the mirror. The stamp goes through Money.StampToDb with the SQLite
    /// flag, as in Stamp.
    /// </summary>
    private void SetDocumentColumns(
        string providerId, string agreementId, string? fileName, DateTimeOffset? attached, long? byteCount)
    {
        using var connection = _connections.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE service_agreements
            SET document_file_name = @name, document_attached_utc = @attached,
                document_byte_count = @count
            WHERE provider_id = @provider AND agreement_id = @id
            """;
        Key(command, providerId, agreementId);
        Add(command, "@name", fileName);
        command.Parameters.Add(Connections.Parameter(command, "@attached",
            Money.StampToDb(attached, _connections.IsSqlite)));
        Add(command, "@count", byteCount);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Used by every Save and by Attach. bind runs once for each command because parameters belong
    /// to the command that holds them, and the update command is disposed before the insert command
    /// is created.
    /// </summary>
    private void Upsert(string update, string insert,
        Action<System.Data.Common.DbCommand> bind)
    {
        using var connection = _connections.Open();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = update;
            bind(command);
            // A positive count means a row with this key existed and now holds the new values;
            // only zero leads to the insert.
            if (command.ExecuteNonQuery() > 0) return;
        }

        using var create = connection.CreateCommand();
        create.CommandText = insert;
        bind(create);
        create.ExecuteNonQuery();
    }

    private static void Key(System.Data.Common.DbCommand command, string providerId, string id)
    {
        Add(command, "@provider", providerId);
        Add(command, "@id", id);
    }

    private static void Add(System.Data.Common.DbCommand command, string name, object? value) =>
        command.Parameters.Add(Connections.Parameter(command, name, value));

    private void Stamp(System.Data.Common.DbCommand command, DateTimeOffset when) =>
        command.Parameters.Add(Connections.Parameter(command, "@updated",
            Money.StampToDb(when, _connections.IsSqlite)));

    /// <summary>
    /// Whitespace counts as missing: "" and "  " both read as null, just like NULL.
    /// </summary>
    private static string? Text(System.Data.Common.DbDataReader reader, int column)
    {
        if (reader.IsDBNull(column)) return null;
        var text = reader.GetString(column);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static DateOnly? Day(System.Data.Common.DbDataReader reader, int column)
    {
        // Built on Text, so NULL, blank and unparseable text all give null rather than throwing.
        var text = Text(reader, column);
        return text is not null &&
               DateOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day
            : null;
    }

    /// <summary>
    /// NULL reads as false. Other values go through Convert.ToBoolean, so integer 1 gives true, 0
    /// gives false, and text must read "True" or "False" in any letter case.
    /// </summary>
    private static bool Flag(System.Data.Common.DbDataReader reader, int column) =>
        !reader.IsDBNull(column) &&
        Convert.ToBoolean(reader.GetValue(column), CultureInfo.InvariantCulture);
}
