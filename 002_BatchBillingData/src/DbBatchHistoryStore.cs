using System.Data.Common;
using System.Globalization;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.Data;

/// <summary>
/// The batch history kept in the shared database.
///
/// Satisfies the same <see cref="IBatchHistoryStore"/> as the JSON store, so the desktop and the
/// command line share the history with no change to either.
/// </summary>
/// <remarks>
/// Written against ADO.NET rather than an ORM: it is provider-neutral with no extra
/// package, the SQL already lives in one place rather than scattered, and DECIMAL(14,2) reads as an
/// integer on SQLite and as a decimal on SQL Server (handled in <see cref="Money"/>).
/// </remarks>
public sealed class DbBatchHistoryStore : IBatchHistoryStore
{
    private readonly Connections _connections;

    public DbBatchHistoryStore(Connections connections)
    {
        _connections = connections;
    }

    public string Location => _connections.Settings.Describe();

    public IReadOnlyList<BatchRecord> All => Query(where: null);

    public BatchRecord Add(BatchRecord batch)
    {
        using DbConnection connection = _connections.Open();

        using DbCommand command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO batches
                (id, provider_id, payer_id, control_number, file_name, path, generated_utc,
                 is_test, clients, claims, lines, total, status, status_changed_utc, note,
                 produced_by_person_id, edited_lines, added_lines, synced_utc)
            VALUES
                (@id, @provider, @payer, @control, @file, @path, @generated,
                 @test, @clients, @claims, @lines, @total, @status, @changed, @note,
                 @producedBy, @edited, @added, @synced)
            """;

        bool sqlite = _connections.IsSqlite;
        Add(command, "@id", batch.Id);
        Add(command, "@provider", batch.ProviderId);
        Add(command, "@payer", batch.PayerId);
        Add(command, "@control", batch.ControlNumber);
        Add(command, "@file", batch.FileName);
        Add(command, "@path", batch.Path);
        Add(command, "@generated", Money.StampToDb(batch.GeneratedUtc, sqlite));
        Add(command, "@test", batch.IsTest ? 1 : 0);
        Add(command, "@clients", batch.Clients);
        Add(command, "@claims", batch.Claims);
        Add(command, "@lines", batch.Lines);
        Add(command, "@total", Money.ToDb(batch.Total, sqlite));
        Add(command, "@status", batch.Status.ToString());
        Add(command, "@changed", Money.StampToDb(batch.StatusChangedUtc, sqlite));
        Add(command, "@note", batch.Note);
        Add(command, "@producedBy", batch.ProducedByPersonId);
        Add(command, "@edited", batch.EditedLines);
        Add(command, "@added", batch.AddedLines);
        Add(command, "@synced", Money.StampToDb(batch.SyncedUtc, sqlite));

        command.ExecuteNonQuery();

        WriteProcedures(connection, batch);
        return batch;
    }

    /// <summary>
    /// Replaces a batch's per-procedure detail.
    /// </summary>
    private void WriteProcedures(DbConnection connection, BatchRecord batch)
    {
        using (DbCommand command = connection.CreateCommand())
        {
            command.CommandText = "DELETE FROM batch_procedures WHERE batch_id = @id";
            Add(command, "@id", batch.Id);
            command.ExecuteNonQuery();
        }

        if (batch.Procedures.Count == 0)
        {
            return;
        }

        bool sqlite = _connections.IsSqlite;
        foreach (BatchProcedure procedure in batch.Procedures)
        {
            using DbCommand command = connection.CreateCommand();
            command.CommandText =
                """
                INSERT INTO batch_procedures
                    (batch_id, procedure_code, modifiers, lines, units, charge)
                VALUES (@id, @code, @modifiers, @lines, @units, @charge)
                """;
            Add(command, "@id", batch.Id);
            Add(command, "@code", procedure.ProcedureCode);
            Add(command, "@modifiers", procedure.Modifiers);
            Add(command, "@lines", procedure.Lines);
            Add(command, "@units", procedure.Units);
            Add(command, "@charge", Money.ToDb(procedure.Charge, sqlite));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// All procedure detail in one query, grouped by batch. One read for the whole history,
    /// rather than one query per batch: the screen loads every batch on open.
    /// </summary>
    private Dictionary<string, List<BatchProcedure>> ReadProcedures(DbConnection connection)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT batch_id, procedure_code, modifiers, lines, units, charge
            FROM batch_procedures
            ORDER BY procedure_code, modifiers
            """;

        using DbDataReader reader = command.ExecuteReader();
        var grouped = new Dictionary<string, List<BatchProcedure>>(StringComparer.Ordinal);
        while (reader.Read())
        {
            string batchId = reader.GetString(0);
            if (!grouped.TryGetValue(batchId, out List<BatchProcedure>? list))
            {
                grouped[batchId] = list = new List<BatchProcedure>();
            }

            list.Add(new BatchProcedure(
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt32(3),
                reader.GetInt32(4),
                Money.FromDb(reader.GetValue(5))));
        }

        return grouped;
    }

    public bool SetStatus(string id, BatchStatus status, string? note)
    {
        using DbConnection connection = _connections.Open();

        using DbCommand command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE batches
            SET status = @status, status_changed_utc = @changed, note = @note, synced_utc = NULL
            WHERE id = @id
            """;
        Add(command, "@status", status.ToString());
        Add(command, "@changed", Money.StampToDb(DateTimeOffset.UtcNow, _connections.IsSqlite));
        Add(command, "@note", string.IsNullOrWhiteSpace(note) ? null : note.Trim());
        Add(command, "@id", id);

        return command.ExecuteNonQuery() > 0;
    }

    public bool Remove(string id)
    {
        using DbConnection connection = _connections.Open();

        using DbCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM batches WHERE id = @id";
        Add(command, "@id", id);
        bool removed = command.ExecuteNonQuery() > 0;

        using (DbCommand detail = connection.CreateCommand())
        {
            detail.CommandText = "DELETE FROM batch_procedures WHERE batch_id = @id";
            Add(detail, "@id", id);
            detail.ExecuteNonQuery();
        }

        return removed;
    }

    public void MarkSynced(IEnumerable<string> ids)
    {
        List<string> list = ids.Distinct(StringComparer.Ordinal).ToList();
        if (list.Count == 0)
        {
            return;
        }

        using DbConnection connection = _connections.Open();
        using DbTransaction transaction = connection.BeginTransaction();

        foreach (string id in list)
        {
            using DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE batches SET synced_utc = @synced WHERE id = @id";
            Add(command, "@synced", Money.StampToDb(DateTimeOffset.UtcNow, _connections.IsSqlite));
            Add(command, "@id", id);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public IReadOnlyList<BatchRecord> Unsynced()
    {
        return Query(where: "synced_utc IS NULL");
    }

    public bool IsEmpty()
    {
        using DbConnection connection = _connections.Open();

        using DbCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM batches";

        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 0;
    }

    private IReadOnlyList<BatchRecord> Query(string? where, object? _ = null)
    {
        using DbConnection connection = _connections.Open();
        using DbCommand command = connection.CreateCommand();
        command.CommandText =
            "SELECT id, provider_id, payer_id, control_number, file_name, path, generated_utc,\n" +
            "       is_test, clients, claims, lines, total, status, status_changed_utc, note, synced_utc,\n" +
            "       produced_by_person_id, edited_lines, added_lines\nFROM batches" +
            (where == null ? string.Empty : " WHERE " + where) +
            " ORDER BY generated_utc";

        var result = new List<BatchRecord>();
        using (DbDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                result.Add(ReadRecord(reader));
            }
        }

        if (result.Count == 0)
        {
            return result;
        }

        Dictionary<string, List<BatchProcedure>> procedures = ReadProcedures(connection);

        return result.Select(record => procedures.TryGetValue(record.Id, out var list)
            ? record with { Procedures = list }
            : record).ToList();
    }

    private static BatchRecord ReadRecord(DbDataReader reader)
    {
        // Column order matches the SELECT in Query: id, provider_id, payer_id, control_number,
        // file_name, path, generated_utc, is_test, clients, claims, lines, total, status,
        // status_changed_utc, note, synced_utc, produced_by_person_id, edited_lines, added_lines.

        return new BatchRecord
        {
            Id = reader.GetString(0),
            ProviderId = reader.GetString(1),
            PayerId = reader.GetString(2),
            ControlNumber = reader.GetInt32(3),
            FileName = reader.GetString(4),
            Path = reader.IsDBNull(5) ? null : reader.GetString(5),
            GeneratedUtc = Money.StampFromDb(reader.GetValue(6)),
            IsTest = Convert.ToInt32(reader.GetValue(7), CultureInfo.InvariantCulture) != 0,
            Clients = reader.GetInt32(8),
            Claims = reader.GetInt32(9),
            Lines = reader.GetInt32(10),
            Total = Money.FromDb(reader.GetValue(11)),
            Status = Enum.TryParse(reader.GetString(12), out BatchStatus parsed) ? parsed : BatchStatus.Produced,
            StatusChangedUtc = reader.IsDBNull(13) ? null : Money.StampFromDb(reader.GetValue(13)),
            Note = reader.IsDBNull(14) ? null : reader.GetString(14),
            SyncedUtc = reader.IsDBNull(15) ? null : Money.StampFromDb(reader.GetValue(15)),
            ProducedByPersonId = reader.IsDBNull(16) ? null : reader.GetInt32(16),
            EditedLines = reader.IsDBNull(17) ? 0 : reader.GetInt32(17),
            AddedLines = reader.IsDBNull(18) ? 0 : reader.GetInt32(18)
        };
    }

    private static void Add(DbCommand command, string name, object? value)
    {
        command.Parameters.Add(Connections.Parameter(command, name, value));
    }
}
