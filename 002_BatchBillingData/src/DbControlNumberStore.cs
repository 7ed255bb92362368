using System.Data.Common;
using Microsoft.Data.Sqlite;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.Data;

/// <summary>
/// Control numbers on the database. Two placements of the guarantee:
///
/// SQLite (the local default) serializes whole write transactions, so the
/// read-modify-write runs inside one: BeginTransaction(Serializable) takes
/// the write lock up front and holds it to commit. Two processes against the
/// same database file queue for the lock instead of racing.
///
/// SQL Server (the network backend) relies on the UPDATE itself being atomic:
/// a T-SQL UPDATE with OUTPUT INSERTED returns the incremented values, so the
/// increment and the issued numbers come back together in one statement.
/// </summary>
public sealed class DbControlNumberStore : IControlNumberStore
{
    private readonly Connections _connections;

    public DbControlNumberStore(Connections connections)
    {
        _connections = connections;
    }

    public string Location => _connections.Settings.Describe();

    public ControlNumbers? Read(SubmissionIdentity identity)
    {
        using var connection = _connections.Open();

        using var command = connection.CreateCommand();
        command.CommandText = SelectSql;
        Bind(command, identity);

        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadNumbers(reader) : null;
    }

    public void Write(SubmissionIdentity identity, ControlNumbers numbers)
    {
        using var connection = _connections.Open();
        Upsert(connection, null, identity, numbers);
    }

    public ControlNumbers? Advance(SubmissionIdentity identity)
    {
        using var connection = _connections.Open();

        // SQLite takes the read-then-write path inside one locked transaction; SQL Server takes
        // the single atomic UPDATE. Both return null when the provider/payer pair has no row yet,
        // and neither creates one.
        return _connections.IsSqlite
            ? AdvanceSqlite(connection, identity)
            : AdvanceSqlServer(connection, identity);
    }

    private static ControlNumbers? AdvanceSqlite(DbConnection connection, SubmissionIdentity identity)
    {
        // Must open before the SELECT below; if the lock were taken only at the first write, two
        // callers could read the same counter and issue the same number.
        using var transaction = BeginImmediate(connection);

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = SelectSql;
        Bind(command, identity);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            // New provider/payer pair: nothing issued yet, no numbers to hand out.
            reader.Close();
            // Nothing was written, so rolling back just releases the write lock; the caller gets
            // null and must seed the pair through Write.
            transaction.Rollback();
            return null;
        }

        // Read the current row, step it forward, then store the stepped values; the whole sequence
        // stays under the lock taken above.
        var next = ReadNumbers(reader).Next();
        // The reader has to be closed before Upsert runs new commands on the same connection and
        // transaction.
        reader.Close();

        // The row was seen under the lock, so the UPDATE branch should match and the INSERT branch
        // is not expected here.
        Upsert(connection, transaction, identity, next);
        transaction.Commit();
        return next;
    }

    private static ControlNumbers? AdvanceSqlServer(DbConnection connection, SubmissionIdentity identity)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            "UPDATE control_numbers\n" +
            "SET interchange = interchange + 1,\n" +
            "    functional_group = functional_group + 1,\n" +
            "    transaction_set = transaction_set + 1,\n" +
            "    issued_utc = @issued\n" +
            "OUTPUT INSERTED.interchange, INSERTED.functional_group, INSERTED.transaction_set\n" +
            "WHERE provider_id = @provider AND payer_id = @payer";
        Bind(command, identity);
        // Unlike BindNumbers, this binds the timestamp as a DateTimeOffset value, not as text.
        command.Parameters.Add(Connections.Parameter(command, "@issued", DateTimeOffset.UtcNow));

        using var reader = command.ExecuteReader();

        // Zero rows back: no counter exists for this pair yet.
        return reader.Read() ? ReadNumbers(reader) : null;
    }

    /// <summary>Insert-or-update on the provider/payer pair.</summary>
    private static void Upsert(DbConnection connection, DbTransaction? transaction, SubmissionIdentity identity, ControlNumbers numbers)
    {
        using (var update = connection.CreateCommand())
        {
            // Write passes a null transaction, so each statement then commits on its own.
            if (transaction is not null) update.Transaction = transaction;
            update.CommandText =
                "UPDATE control_numbers\n" +
                "SET interchange = @interchange,\n" +
                "    functional_group = @group,\n" +
                "    transaction_set = @set,\n" +
                "    issued_utc = @issued\n" +
                "WHERE provider_id = @provider AND payer_id = @payer";
            Bind(update, identity);
            BindNumbers(update, numbers);

            // Zero rows updated means no row exists for the pair, so control falls through to the
            // INSERT. Outside a transaction, two callers could both reach the INSERT.
            if (update.ExecuteNonQuery() > 0) return;
        }

        using var insert = connection.CreateCommand();
        if (transaction is not null) insert.Transaction = transaction;
        insert.CommandText =
            "INSERT INTO control_numbers\n" +
            "    (provider_id, payer_id, interchange, functional_group, transaction_set, issued_utc)\n" +
            "VALUES (@provider, @payer, @interchange, @group, @set, @issued)";
        Bind(insert, identity);
        BindNumbers(insert, numbers);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// The write transaction that serializes on SQLite. A non-deferred
    /// transaction takes the write lock immediately rather than waiting for
    /// the first write, so two writers cannot both read the same counter and
    /// hand out the same number.
    /// </summary>
    private static DbTransaction BeginImmediate(DbConnection connection)
    {
        // The deferred: false overload exists only on SqliteConnection; every other connection
        // gets a plain serializable transaction.
        return connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(System.Data.IsolationLevel.Serializable, deferred: false)
            : connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
    }

    private static void Bind(DbCommand command, SubmissionIdentity identity)
    {
        command.Parameters.Add(Connections.Parameter(command, "@provider", identity.ProviderId));
        command.Parameters.Add(Connections.Parameter(command, "@payer", identity.PayerId));
    }

    private static void BindNumbers(DbCommand command, ControlNumbers numbers)
    {
        command.Parameters.Add(Connections.Parameter(command, "@interchange", numbers.Interchange));
        command.Parameters.Add(Connections.Parameter(command, "@group", numbers.FunctionalGroup));
        command.Parameters.Add(Connections.Parameter(command, "@set", numbers.TransactionSet));
        // The timestamp is bound as text on every backend.
        command.Parameters.Add(Connections.Parameter(command, "@issued", Money.StampToText(DateTimeOffset.UtcNow)));
    }

    private static ControlNumbers ReadNumbers(DbDataReader reader) => new()
    {
        Interchange = reader.GetInt32(0),
        FunctionalGroup = reader.GetInt32(1),
        TransactionSet = reader.GetInt32(2),
    };

    private const string SelectSql =
        "SELECT interchange, functional_group, transaction_set\n" +
        "FROM control_numbers\n" +
        "WHERE provider_id = @provider AND payer_id = @payer";
}
