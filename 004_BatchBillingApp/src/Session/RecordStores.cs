using BatchBilling.Data;
using BatchBilling.Data.Security;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.App.Session;

/// <summary>
/// The stores the app reads and writes — the bridge between the screens and the
/// record on disk.
///
/// It opens every collection out of <b>one</b> database, after the one-off import of
/// whatever an earlier version wrote to JSON.
///
/// Opening a store is what creates it, writing the schema the first time the app
/// runs, so that the first thing the app does is settle the database.
///
/// <b>When the database cannot be opened</b>, the control numbers, the batch history
/// and the client agreements open on their files instead, and the exception message
/// moves to <b>Problem</b>.
/// </summary>
public sealed class RecordStores
{
    private RecordStores(
        IControlNumberStore numbers,
        IBatchHistoryStore history,
        IClientAgreementStore agreements,
        DbNotBilledLog? notBilled,
        ClientRegisterService? register,
        IRateModelStore? rateModels,
        DatabaseSettings settings,
        string? problem)
    {
        Numbers = numbers;
        History = history;
        Agreements = agreements;
        NotBilled = notBilled;
        Register = register;
        RateModels = rateModels;
        Settings = settings;
        Problem = problem;
    }

    /// <summary>The control numbers assigned to each client, so no two files get one twice.</summary>
    public IControlNumberStore Numbers { get; }

    /// <summary>Every batch built, waiting on its acknowledgement.</summary>
    public IBatchHistoryStore History { get; }

    /// <summary>
    /// The clients and the agreements that price them.
    /// <br/>
    /// This is not the register. The register is the master list of clients; an
    /// agreement exists only where pricing has been negotiated.
    /// </summary>
    public IClientAgreementStore Agreements { get; }

    /// <summary>
    /// The not-billed log. Null where the database could not be opened, and
    /// <see cref="Problem"/> says why.
    /// </summary>
    public DbNotBilledLog? NotBilled { get; }

    /// <summary>
    /// The client register. Null where the database could not be opened, and
    /// <see cref="Problem"/> says why.
    /// </summary>
    public ClientRegisterService? Register { get; }

    /// <summary>
    /// The guideline rate models, read from the database. Null where there is no
    /// database to read.
    /// </summary>
    public IRateModelStore? RateModels { get; }

    /// <summary>Where the database is, and whether the app is using it.</summary>
    public DatabaseSettings Settings { get; }

    /// <summary>
    /// Why the database could not be opened — and the stores went back to their
    /// files — or null when the stores are the database's own.
    /// </summary>
    public string? Problem { get; }

    /// <summary>
    /// Opens the stores, preparing the database first. Never throws.
    /// </summary>
    public static RecordStores Open(DatabaseSettingsStore? store = null, Func<DataEncryptionKey?>? key = null)
    {
        // Defaults first, so the fallback below still has settings to report when Load itself
        // throws.
        var settings = new DatabaseSettings();

        try
        {
            // Loading sits inside the try, so an unreadable settings file also sends every store
            // back to its files.
            settings = (store ?? new DatabaseSettingsStore()).Load();

            var connections = new Connections(settings, key);

            // Create the database and its schema. Cheap once it exists.
            new SchemaInitializer(connections).EnsureSchema();

            var numbers = new DbControlNumberStore(connections);
            var history = new DbBatchHistoryStore(connections);

            // JSON written by an earlier version becomes the database, once.
            LegacyImport.Run(connections);

            // One agreements instance is shared by this class and the register service, so both
            // see the same store.
            var agreements = new DbClientAgreementStore(connections);
            // Nothing is returned until the schema and the import have both finished without
            // throwing.
            return new RecordStores(
                numbers, history, agreements,
                new DbNotBilledLog(connections),
                new ClientRegisterService(new DbClientRegister(connections), agreements),
                new DbRateModelStore(connections),
                settings,
                problem: null);
        }
        catch (Exception exception)
        {
            // Any exception from loading, schema, import or construction lands here. Only numbers,
            // history and agreements have file stores; the other three stay null. Settings are
            // whatever loaded before the failure, or the defaults.
            return new RecordStores(
                new FileControlNumberStore(), new FileBatchHistoryStore(), new FileClientAgreementStore(),
                notBilled: null, register: null, rateModels: null, settings,
                problem: exception.Message);
        }
    }
}
