/*
 * Reads, saves and deletes rate models in the rate_models table, keyed by provider id and model
 * id. Every query starts from one shared SELECT column list, which ReadModel consumes by ordinal;
 * Read runs that query with a caller-supplied callback that binds the parameters. Save serializes
 * inputs and staffing to JSON, then Upsert tries an UPDATE and runs the INSERT only when no row
 * matched. Each public call opens and disposes its own connection.
 */
using System.Data.Common;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Rates;

namespace BatchBilling.Data;

/// <summary>Database implementation of the rate-model store.</summary>
public sealed class DbRateModelStore : IRateModelStore
{
    private readonly Connections _connections;

    /// <summary>
    /// This column order is the contract with ReadModel, which reads ordinals 0 to 9 in this order,
    /// so adding or moving a column means changing both. Callers append their WHERE clause directly
    /// after it.
    /// </summary>
    private const string SelectSql =
        "SELECT provider_id, model_id, client_id, name, framework_key, framework_version,\n" +
        "       inputs_json, staffing_json, is_active, updated_utc\n" +
        "FROM rate_models";

    public DbRateModelStore(Connections connections)
    {
        _connections = connections;
    }

    public IReadOnlyList<RateModel> All(string providerId)
    {
        // No ORDER BY is added, so models come back in whatever order the database returns them.
        return Read(SelectSql + " WHERE provider_id = @provider", command => Add(command, "@provider", providerId));
    }

    /// <summary>
    /// The sort runs in memory after reading, on the UpdatedUtc value parsed by Money.StampFromDb,
    /// rather than in SQL.
    /// </summary>
    public IReadOnlyList<RateModel> For(string providerId, string clientId)
    {
        // Most recently edited match first.
        return Read(
                SelectSql + " WHERE provider_id = @provider AND client_id = @client",
                command =>
                {
                    Add(command, "@provider", providerId);
                    Add(command, "@client", clientId);
                })
            .OrderByDescending(m => m.UpdatedUtc)
            .ToList();
    }

    public RateModel? Find(string providerId, string modelId)
    {
        // Returns null when no row matches the provider and model id.
        return Read(
                SelectSql + " WHERE provider_id = @provider AND model_id = @id",
                command => Key(command, providerId, modelId))
            .FirstOrDefault();
    }

    public void Save(RateModel model)
    {
        // Values are serialized here rather than in SQL so the column contents
        // stay identical across Sqlite and SqlServer.
        var inputs = RateModelJson.InputsToJson(model.Inputs);
        var staffing = RateModelJson.StaffingToJson(model.Staffing);

        // The bind callback runs once for the UPDATE and again for the INSERT, so both commands
        // get the same ten parameters from one list.
        Upsert(
            "UPDATE rate_models SET client_id = @client, name = @name, framework_key = @framework,\n" +
            "    framework_version = @version, inputs_json = @inputs, staffing_json = @staffing,\n" +
            "    is_active = @active, updated_utc = @updated\n" +
            "WHERE provider_id = @provider AND model_id = @id",
            "INSERT INTO rate_models (provider_id, model_id, client_id, name, framework_key,\n" +
            "    framework_version, inputs_json, staffing_json, is_active, updated_utc)\n" +
            "VALUES (@provider, @id, @client, @name, @framework, @version, @inputs, @staffing,\n" +
            "    @active, @updated)",
            command =>
            {
                Key(command, model.ProviderId, model.ModelId);
                Add(command, "@client", model.ClientId);
                Add(command, "@name", model.Name);
                Add(command, "@framework", model.FrameworkKey);
                Add(command, "@version", model.FrameworkVersion);
                Add(command, "@inputs", inputs);
                Add(command, "@staffing", staffing);
                // Bound as a bool; ReadModel reads it back through Convert.ToBoolean and treats
                // NULL as inactive.
                Add(command, "@active", model.IsActive);
                // Written with StampToDb and the IsSqlite flag, and read back by ReadModel through
                // StampFromDb.
                command.Parameters.Add(Connections.Parameter(command, "@updated", Money.StampToDb(model.UpdatedUtc, _connections.IsSqlite)));
            });
    }

    public bool Remove(string providerId, string modelId)
    {
        using var connection = _connections.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM rate_models WHERE provider_id = @provider AND model_id = @id";
        Key(command, providerId, modelId);

        // Returns true only when a row was deleted; a missing pair gives false rather than an
        // error.
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// The bind callback adds whatever parameters the caller's WHERE clause uses. Every row is
    /// materialized before the reader and connection are disposed, so callers receive a detached
    /// list.
    /// </summary>
    private List<RateModel> Read(string sql, Action<DbCommand> bind)
    {
        using var connection = _connections.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind(command);

        var list = new List<RateModel>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(ReadModel(reader));
        }

        return list;
    }

    /// <summary>
    /// Ordinals follow SelectSql. The inputs JSON is parsed against the constants of the framework
    /// named in column 4, and an unknown framework key falls back to RateFrameworks.Default's
    /// constants instead of failing.
    /// </summary>
    private static RateModel ReadModel(DbDataReader r) => new()
    {
        ProviderId = r.GetString(0),
        ModelId = r.GetString(1),
        ClientId = r.GetString(2),
        Name = Text(r, 3),
        FrameworkKey = r.GetString(4),
        FrameworkVersion = r.GetString(5),
        Inputs = RateModelJson.InputsFromJson(Text(r, 6), RateFrameworks.Find(r.GetString(4))?.Constants ?? RateFrameworks.Default.Constants),
        Staffing = RateModelJson.StaffingFromJson(Text(r, 7)),
        IsActive = !r.IsDBNull(8) && Convert.ToBoolean(r.GetValue(8)),
        UpdatedUtc = Money.StampFromDb(r.GetValue(9)),
    };

    /// <summary>
    /// Update-else-insert on the (provider_id, model_id) pair. Split out so
    /// Save stays readable and so the two SQL dialects share one control flow.
    /// </summary>
    private void Upsert(string update, string insert, Action<DbCommand> bind)
    {
        using var connection = _connections.Open();

        using (var command = connection.CreateCommand())
        {
            command.CommandText = update;
            bind(command);
            // Any matched row means the model already exists, so the UPDATE has overwritten it in
            // place and the INSERT is skipped; zero rows falls through to the insert.
            if (command.ExecuteNonQuery() > 0)
            {
                return;
            }
        }

        using var insertCommand = connection.CreateCommand();
        insertCommand.CommandText = insert;
        // The insert command has its own empty parameter collection, so bind runs again instead of
        // reusing the update's parameters.
        bind(insertCommand);
        insertCommand.ExecuteNonQuery();
    }

    private static void Key(DbCommand command, string providerId, string id)
    {
        Add(command, "@provider", providerId);
        Add(command, "@id", id);
    }

    private static void Add(DbCommand command, string name, object? value)
    {
        command.Parameters.Add(Connections.Parameter(command, name, value));
    }

    /// <summary>Null or whitespace both read back as null.</summary>
    private static string? Text(DbDataReader reader, int column)
    {
        if (reader.IsDBNull(column))
        {
            return null;
        }

        var value = reader.GetString(column);
        // Applies to the name and to both JSON columns, so a blank JSON column reaches
        // RateModelJson as null.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
