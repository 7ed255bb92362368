using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace BatchBilling.Data;

/// <summary>
/// Builds the database the first time the system is used, for either database
/// engine. SQLite needs no server and no connection details, which makes it the
/// database to use on a machine on its own.
/// </summary>
public sealed class SchemaInitializer
{
    private readonly Connections _connections;
    public SchemaInitializer(Connections connections) { _connections = connections; }

    /// Creates every table and index the system needs. Safe to run on every start.
    public void EnsureSchema()
    {
        using var connection = _connections.Open();
        // Each statement runs on its own, with no transaction around them. If one fails, the
        // earlier tables stay, and the next start finishes the rest. Indexes come last so their
        // tables already exist.
        foreach (var statement in Statements(_connections.IsSqlite))
            Connections.Execute(connection, statement);

        // A database made by an earlier version is missing the columns added
        // since. SQLite has no ALTER TABLE ... IF NOT EXISTS, so each one is
        // checked for rather than assumed absent.
        AddMissingColumns(connection);
    }

    private void AddMissingColumns(DbConnection connection)
    {
        // SQL Server writes the column keyword as plain ADD; SQLite gets
        // ADD COLUMN.
        string add = _connections.IsSqlite ? "ADD COLUMN" : "ADD";

        // ALTER TABLE takes no parameters, so table, column and type are spliced in as text, and
        // only the fixed literals below may be passed. Columns are always added as NULL: existing
        // rows have no value, and NOT NULL without a default fails on a table that has rows.
        void Ensure(string table, string column, string type)
        {
            // Checked first because adding a column that already exists is an error on both
            // engines.
            if (ColumnExists(connection, table, column)) return;
            Connections.Execute(connection,
                $"ALTER TABLE {table} {add} {column} {type} NULL;");
        }

        // The same text type the tables use.
        string text = _connections.IsSqlite ? "TEXT" : "NVARCHAR(200)";
        // not_billed.reason is the reason a claim line was not billed. NULL for
        // every row written before the column existed.
        Ensure("not_billed", "reason", text);

        // An agreement's effective period and units per day.
        Ensure("client_agreements", "start_date", text);
        Ensure("client_agreements", "end_date", text);
        Ensure("client_agreements", "units_per_day", "INT");

        // Authorized units per service agreement and per client agreement.
        Ensure("service_agreements", "authorized_units", "INT");
        Ensure("client_agreements", "authorized_units", "INT");

        // Which person produced each batch, and how many lines were edited or
        // added after it was produced.
        Ensure("batches", "produced_by_person_id", "INT");
        Ensure("batches", "edited_lines", "INT");
        Ensure("batches", "added_lines", "INT");
        // When each batch was synced, in the same time type the tables use.
        Ensure("batches", "synced_utc", _connections.IsSqlite ? "TEXT" : "DATETIMEOFFSET");
    }

    private bool ColumnExists(DbConnection connection, string table, string column)
    {
        using var command = connection.CreateCommand();
        command.CommandText = _connections.IsSqlite
            ? "SELECT COUNT(*) FROM pragma_table_info(@t) WHERE name = @c"
            : "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @t AND COLUMN_NAME = @c";
        command.Parameters.Add(Connections.Parameter(command, "@t", table));
        command.Parameters.Add(Connections.Parameter(command, "@c", column));
        // COUNT(*) comes back as a 64-bit value on SQLite and an int on SQL Server; Convert
        // accepts either.
        try
        {
            return Convert.ToInt32(command.ExecuteScalar(),
                CultureInfo.InvariantCulture) > 0;
        }
        catch (DbException) when (_connections.IsSqlite)
        {
            // SQLite before 3.16 (Debian's SQLCipher is built on 3.15) has no pragma_table_info()
            // function; the PRAGMA itself lists the same columns. table is one of Ensure's literals.
            command.Parameters.Clear();
            command.CommandText = $"PRAGMA table_info({table});";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (string.Equals(reader.GetString(1), column, StringComparison.Ordinal)) return true;
            return false;
        }
    }

    /// True if the tables already exist, which is how a fresh database is told
    /// apart from one that should be left alone.
    public bool Exists()
    {
        using var connection = _connections.Open();
        // Only this one table is checked. A database holding it counts as existing even if other
        // tables are absent.
        return TableExists(connection, "control_numbers");
    }

    private bool TableExists(DbConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = _connections.IsSqlite
            ? "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @p"
            : "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @p";
        command.Parameters.Add(Connections.Parameter(command, "@p", table));
        return Convert.ToInt32(command.ExecuteScalar(),
            CultureInfo.InvariantCulture) > 0;
    }

    // Each statement is a self-contained, idempotent command. SQLite gets
    // "IF NOT EXISTS"; SQL Server gets an OBJECT_ID check instead.
    private static IEnumerable<string> Statements(bool sqlite)
    {
        string text   = sqlite ? "TEXT"          : "NVARCHAR(200)";
        string longText = sqlite ? "TEXT"         : "NVARCHAR(1000)";
        string bigText = sqlite ? "TEXT"          : "NVARCHAR(MAX)";
        // On SQLite, amounts, rates and times are stored as TEXT, so readers parse them back and
        // the written format must stay stable.
        string money  = sqlite ? "TEXT"          : "DECIMAL(18,2)";
        string rate   = sqlite ? "TEXT"          : "DECIMAL(18,4)";
        string when   = sqlite ? "TEXT"          : "DATETIMEOFFSET";
        // On SQLite, AUTOINCREMENT keeps the ids of deleted rows from being handed out again.
        string id     = sqlite ? "INTEGER PRIMARY KEY AUTOINCREMENT" : "INT IDENTITY(1,1) PRIMARY KEY";
        string blob   = sqlite ? "BLOB"          : "VARBINARY(MAX)";
        string flag   = sqlite ? "INT"           : "BIT";
        // Only SQLite takes this clause; SQL Server tables are guarded by the OBJECT_ID test in
        // Table.
        string guard  = sqlite ? "IF NOT EXISTS " : string.Empty;

        // One row per provider and payer pair, holding that pair's three control counters.
        yield return Table("control_numbers", $"""
            provider_id {text} NOT NULL,
            payer_id {text} NOT NULL,
            interchange INT NOT NULL,
            functional_group INT NOT NULL,
            transaction_set INT NOT NULL,
            issued_utc {when} NOT NULL,
            PRIMARY KEY (provider_id, payer_id)
            """);

        // A column added to any table must appear both in its CREATE TABLE here and in
        // AddMissingColumns. Otherwise either fresh databases or older ones end up without it.
        yield return Table("batches", $"""
            id {text} NOT NULL PRIMARY KEY,
            provider_id {text} NOT NULL,
            payer_id {text} NOT NULL,
            control_number INT NOT NULL,
            file_name {longText} NOT NULL,
            path {longText} NULL,
            generated_utc {when} NOT NULL,
            is_test INT NOT NULL,
            clients INT NOT NULL,
            claims INT NOT NULL,
            lines INT NOT NULL,
            total {money} NOT NULL,
            status {text} NOT NULL,
            status_changed_utc {when} NULL,
            note {longText} NULL,
            produced_by_person_id INT NULL,
            edited_lines INT NULL,
            added_lines INT NULL,
            synced_utc {when} NULL
            """);

        yield return Table("client_agreements", $"""
            provider_id {text} NOT NULL,
            client_id {text} NOT NULL,
            agreement_number {text} NULL,
            contract_units INT NOT NULL,
            note {longText} NULL,
            updated_utc {when} NOT NULL,
            start_date {text} NULL,
            end_date {text} NULL,
            units_per_day INT NULL,
            authorized_units INT NULL,
            PRIMARY KEY (provider_id, client_id)
            """);

        // Claim lines that were struck and not billed.
        yield return Table("not_billed", $"""
            id {id},
            batch_id {text} NULL,
            provider_id {text} NOT NULL,
            client_id {text} NOT NULL,
            client_name {text} NOT NULL,
            claim_id {text} NULL,
            service_date {text} NOT NULL,
            procedure_code {text} NOT NULL,
            units INT NOT NULL,
            charge {money} NOT NULL,
            workbook_name {longText} NULL,
            claim_file_name {longText} NULL,
            struck_utc {when} NOT NULL,
            reason {text} NULL
            """);

        // Primary key columns cannot be NULL, so a line with no modifiers must store a non-null
        // value in modifiers.
        yield return Table("batch_procedures", $"""
            batch_id {text} NOT NULL,
            procedure_code {text} NOT NULL,
            modifiers {text} NOT NULL,
            lines INT NOT NULL,
            units INT NOT NULL,
            charge {money} NOT NULL,
            PRIMARY KEY (batch_id, procedure_code, modifiers)
            """);

        yield return Table("homes", $"""
            provider_id {text} NOT NULL,
            home_id {text} NOT NULL,
            reference {text} NULL,
            name {text} NOT NULL,
            line1 {text} NULL,
            line2 {text} NULL,
            city {text} NULL,
            state {text} NULL,
            zip {text} NULL,
            facility_type_code {text} NULL,
            service_facility_type_code {text} NULL,
            identifier_qualifier {text} NULL,
            identifier {text} NULL,
            is_active {flag} NOT NULL,
            updated_utc {when} NOT NULL,
            PRIMARY KEY (provider_id, home_id)
            """);

        yield return Table("clients", $"""
            provider_id {text} NOT NULL,
            client_id {text} NOT NULL,
            home_id {text} NULL,
            last_name {text} NOT NULL,
            first_name {text} NOT NULL,
            middle_name {text} NULL,
            date_of_birth {text} NULL,
            gender {text} NULL,
            medical_assistance_number {text} NULL,
            line1 {text} NULL,
            line2 {text} NULL,
            city {text} NULL,
            state {text} NULL,
            zip {text} NULL,
            is_active {flag} NOT NULL,
            updated_utc {when} NOT NULL,
            PRIMARY KEY (provider_id, client_id)
            """);

        yield return Table("service_agreements", $"""
            provider_id {text} NOT NULL,
            agreement_id {text} NOT NULL,
            client_id {text} NOT NULL,
            agreement_number {text} NULL,
            start_date {text} NULL,
            end_date {text} NULL,
            authorized_units INT NULL,
            note {longText} NULL,
            is_active {flag} NOT NULL,
            updated_utc {when} NOT NULL,
            document_file_name {longText} NULL,
            document_attached_utc {when} NULL,
            document_byte_count INT NULL,
            PRIMARY KEY (provider_id, agreement_id)
            """);

        // The attached agreement document, one row per agreement, stored apart
        // from the agreement's other columns.
        yield return Table("agreement_documents", $"""
            provider_id {text} NOT NULL,
            agreement_id {text} NOT NULL,
            file_name {longText} NOT NULL,
            content_type {text} NOT NULL,
            byte_count INT NOT NULL,
            content {blob} NOT NULL,
            attached_utc {when} NOT NULL,
            PRIMARY KEY (provider_id, agreement_id)
            """);

        yield return Table("billing_lines", $"""
            provider_id {text} NOT NULL,
            line_id {text} NOT NULL,
            agreement_id {text} NOT NULL,
            procedure_code {text} NOT NULL,
            modifier_1 {text} NULL,
            modifier_2 {text} NULL,
            modifier_3 {text} NULL,
            modifier_4 {text} NULL,
            procedure_description {text} NULL,
            diagnosis_code {text} NULL,
            units_per_day INT NOT NULL,
            rate {rate} NOT NULL,
            is_active {flag} NOT NULL,
            updated_utc {when} NOT NULL,
            PRIMARY KEY (provider_id, line_id)
            """);

        // A client's rate model; its inputs and staffing are stored as JSON.
        yield return Table("rate_models", $"""
            provider_id {text} NOT NULL,
            model_id {text} NOT NULL,
            client_id {text} NOT NULL,
            name {text} NULL,
            framework_key {text} NOT NULL,
            framework_version {text} NOT NULL,
            inputs_json {bigText} NOT NULL,
            staffing_json {bigText} NOT NULL,
            is_active {flag} NOT NULL,
            updated_utc {when} NOT NULL,
            PRIMARY KEY (provider_id, model_id)
            """);

        yield return Index(sqlite, "ix_clients_home",                    "clients (provider_id, home_id)");
        yield return Index(sqlite, "ix_rate_models_client",              "rate_models (provider_id, client_id)");
        yield return Index(sqlite, "ix_service_agreements_client",       "service_agreements (provider_id, client_id)");
        yield return Index(sqlite, "ix_billing_lines_agreement",         "billing_lines (provider_id, agreement_id)");
        // Batches are read per provider and payer in control-number order.
        yield return sqlite
            ? "CREATE INDEX IF NOT EXISTS ix_batches_sequence ON batches (provider_id, payer_id, control_number);"
            : """
              IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'ix_batches_sequence')
              CREATE INDEX ix_batches_sequence ON batches (provider_id, payer_id, control_number);
              """;
        // Lines not billed are read per provider and client by service date.
        yield return sqlite
            ? "CREATE INDEX IF NOT EXISTS ix_not_billed_client ON not_billed (provider_id, client_id, service_date);"
            : """
              IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'ix_not_billed_client')
              CREATE INDEX ix_not_billed_client ON not_billed (provider_id, client_id, service_date);
              """;

        // SQL Server has no CREATE TABLE IF NOT EXISTS. OBJECT_ID with type N'U' is NULL only when
        // no user table of that name exists, so a rerun skips the table. The name and body are
        // spliced in as text, so only the fixed literals above may pass through here.
        string Table(string name, string body)
            => sqlite
                ? $"CREATE TABLE {guard}{name} ({body});"
                : $"IF OBJECT_ID(N'{name}', N'U') IS NULL CREATE TABLE {name} ({body});";
    }

    /// <summary>
    /// sys.indexes is searched by name across every table. An index name reused on another table
    /// would make this one be skipped, so index names must be unique in the database.
    /// </summary>
    private static string Index(bool sqlite, string name, string onTable)
        => sqlite
            ? $"CREATE INDEX IF NOT EXISTS {name} ON {onTable};"
            : $"""
              IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '{name}')
              CREATE INDEX {name} ON {onTable};
              """;
}
