/*
 * Builds the main window's shared state and starts it up. Record stores are opened with the
 * current vault key, and the control-number and history stores are taken from them. Preview rows
 * feed a filtered DataGridCollectionView that the grid shows. After the events are hooked, the
 * visible state is filled in: output folder, setup summary, journey gate, totals, entitlement,
 * operator, idle lock, disk warning and any update that was pending.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using BatchBilling.App.Registration;
using BatchBilling.App.Session;
using BatchBilling.App.Update;
using BatchBilling.Data.Security;
using BatchBilling.Licensing;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Preview;

namespace BatchBilling.App;

/// <summary>The main window's state and its constructor; the handlers live in the other parts.</summary>
public partial class MainWindow : Window
{
    private readonly RegistrationStore _store;
    private readonly VaultGate? _vault;
    private RecordStores _records;
    private IControlNumberStore _numbers;
    private IBatchHistoryStore _history;
    private readonly BatchSession _session = new();
    private readonly OperatorSessionStore _operators = new();
    private Entitlement _entitlement = Entitlement.None;
    private UpdateInfo? _availableUpdate;
    /// <summary>
    /// The search is applied once this 300 ms interval passes with no further key pressed.
    /// </summary>
    private readonly DispatcherTimer _filterDebounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private IdleLockPolicy? _idle;
    private DispatcherTimer? _idleTimer;
    private TaskCompletionSource? _retry;
    private Size? _lastNormalSize;

    /// <summary>The preview's rows, and the view that filters and groups them for the grid.</summary>
    private readonly ObservableCollection<PreviewRow> _rows = new();
    private readonly DataGridCollectionView _view;

    public MainWindow(RegistrationStore store, VaultGate? gate = null)
    {
        InitializeComponent();
        _store = store;
        _vault = gate;
        // The numbers and history stores come from the same record stores, so all three start out
        // on one vault key.
        _records = RecordStores.Open(key: CurrentVaultKey);
        _numbers = _records.Numbers;
        _history = _records.History;

        // Hooked before any row is added, so every row that joins the collection gets its property
        // handler through OnPreviewRowsChanged.
        _rows.CollectionChanged += OnPreviewRowsChanged;
        _view = new DataGridCollectionView(_rows) { Filter = PreviewRowFilter };
        PreviewGrid.ItemsSource = _view;

        // One menu item per strike reason; the reason rides in Tag for ApplyReasonFromMenu to read
        // back.
        foreach (var reason in StrikeReasons.All)
        {
            var item = new MenuItem { Header = StrikeReasons.Label(reason), Tag = reason };
            item.Click += ApplyReasonFromMenu;
            ReasonItem.Items.Add(item);
        }

        Opened += OnWindowOpened;
        SizeChanged += OnWindowSizeChanged;
        Closing += OnWindowClosing;
        PreviewArea.SizeChanged += OnPreviewAreaSizeChanged;
        _filterDebounce.Tick += OnFilterDebounceTick;

        // The output folder is put in the box before ShowSetup, which reads OutputBox.Text for its
        // summary.
        OutputBox.Text = AppSettings.Load().OutputDirectory;
        UpdateOutputActions();
        ShowSetup();
        ApplyJourneyGate();
        // With no rows and no import yet, this shows the "Nothing imported yet" texts on both
        // tabs.
        UpdateTotals();
        ReloadEntitlement();
        ShowOperator();
        StartIdleLock();
        WarnAboutDiskOnce();
        if (new UpdateService(null).TakePendingUpdate() is { } updated)
            StatusText.Text = $"Batch Billing was updated to {updated}.";
    }
}
