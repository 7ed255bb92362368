using BatchBilling.Data;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.App.Session;

/// <summary>
/// The record stores for this run. When the database is configured and reachable they write to
/// SQL Server. When it is not, they keep to the local file,
/// which is what a workstation with nothing to share against uses.
///
/// A problem with the database is remembered rather than silently swallowed, so the screens can
/// say why the numbers and the requests are staying on this computer.
/// </summary>
public sealed class RecordStores
{
    private RecordStores(IControlNumberStore numbers, IBatchHistoryStore history,
                         IClientAgreementStore agreements, DbNotBilledLog? notBilled,
                         DatabaseSettings settings, string? problem)
    {
        Numbers = numbers;
        History = history;
        Agreements = agreements;
        NotBilled = notBilled;
        Settings = settings;
        Problem = problem;
    }

    public IControlNumberStore Numbers { get; }
    public IBatchHistoryStore History { get; }
    public IClientAgreementStore Agreements { get; }
    public DbNotBilledLog? NotBilled { get; }
    public DatabaseSettings Settings { get; }

    /// <summary>Why the database is not being used, or null when it is.</summary>
    public string? Problem { get; }

    /// <summary>
    /// Use the database when it is reachable. Schema creation and the carrying over of the old
    /// local files happen here.
    /// </summary>
    public static RecordStores Open(DatabaseSettingsStore? store = null)
    {
        // Declared before the try so the fallback can still report whatever settings had loaded,
        // or defaults if loading failed.
        var settings = new DatabaseSettings();
        try
        {
            settings = (store ?? new DatabaseSettingsStore()).Load();
            var connections = new Connections(settings);

            // The schema must exist before the stores or the import touch the tables.
            new SchemaInitializer(connections).EnsureSchema();

            var numbers = new DbControlNumberStore(connections);
            var history = new DbBatchHistoryStore(connections);

            // The import runs after the schema and the stores are built. If it throws, the whole
            // run falls back to local files even though the database is reachable.
            LegacyImport.Run(connections);

            return new RecordStores(numbers, history, new DbClientAgreementStore(connections),
                new DbNotBilledLog(connections), settings, null);
        }
        catch (Exception ex)
        {
            // Any failure above lands here: settings, connection, schema or import. The not-billed
            // log has no file form, so it is null in this mode.
            return new RecordStores(new FileControlNumberStore(), new FileBatchHistoryStore(),
                new FileClientAgreementStore(), null, settings, ex.Message);
        }
    }
}
