/*
 * Builds the main window's whole control tree in code: a menu bar, a registration banner, a status
 * bar and three numbered tabs for the import, preview and generate steps. InitializeComponent sets
 * the window's size and placement and assembles the menu, banner and status bar. It calls
 * BuildImportPage, BuildPreviewPage and BuildGeneratePage to fill the tabs. Any control that other
 * code must reach is created through Named, which sets its Name, registers it in the shared _names
 * scope and returns it, so a field can be assigned in the same expression. Wired attaches Click
 * handlers in the same inline way. The scope is attached to the window and completed only after
 * every page is built, so every Named call has to happen before that final step.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using BatchBilling.App.Session;

namespace BatchBilling.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Comma-separated family list passed to FontFamily. The names are tried in order, so each
    /// platform uses the first family it has, and the list ends with the generic monospace family.
    /// It is used for the month list, the preview totals, the filter summary and the generate
    /// summary.
    /// </summary>
    const string MonospaceFonts = "Consolas,Menlo,DejaVu Sans Mono,monospace";

    /// <summary>
    /// Immutable brushes created once for the type and shared by every control that uses them,
    /// rather than allocated per control. BannerBrush backs the registration banner.
    /// </summary>
    static readonly IBrush BannerBrush = new ImmutableSolidColorBrush(0xFFE8F5E9);
    /// <summary>
    /// DetailBrush is for secondary text under a headline, such as RegistrationDetail,
    /// NumbersDetail and RegisterSummary. It also colours the group expander glyph.
    /// </summary>
    static readonly IBrush DetailBrush = new ImmutableSolidColorBrush(0xFF444444);
    /// <summary>
    /// MutedBrush is for explanatory paragraphs and the operator name in the status bar.
    /// </summary>
    static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(0xFF555555);
    /// <summary>
    /// StatusBarBrush and StatusBarBorderBrush are used only by the status bar. The border brush
    /// draws a single 1-pixel line along its top edge.
    /// </summary>
    static readonly IBrush StatusBarBrush = new ImmutableSolidColorBrush(0xFFF0F0F0);
    static readonly IBrush StatusBarBorderBrush = new ImmutableSolidColorBrush(0xFFD9D9D9);
    /// <summary>
    /// PanelBrush is the background of the light boxed sections on all three pages.
    /// </summary>
    static readonly IBrush PanelBrush = new ImmutableSolidColorBrush(0xFFF5F5F5);
    /// <summary>
    /// NoticeBrush and NoticeBorderBrush are used only by NumbersPanel on the Generate page, so it
    /// stands out from the plain panels.
    /// </summary>
    static readonly IBrush NoticeBrush = new ImmutableSolidColorBrush(0xFFFFF8E1);
    static readonly IBrush NoticeBorderBrush = new ImmutableSolidColorBrush(0xFFFFE082);
    /// <summary>
    /// WarningBrush colours the storage warning under the Save to folder.
    /// </summary>
    static readonly IBrush WarningBrush = new ImmutableSolidColorBrush(0xFF8A6D3B);

    /// <summary>
    /// Name scope that Named fills as each control is built. InitializeComponent attaches it to the
    /// window, so name lookups on the window resolve against it. Each name registered here must be
    /// unique within the scope.
    /// </summary>
    readonly NameScope _names = new NameScope();

    /// <summary>
    /// Menu items kept as fields so other code can reach them. Like every field below, each is
    /// assigned while InitializeComponent runs and holds null until then, despite the null!
    /// initializer that silences the nullable warning.
    /// </summary>
    MenuItem MenuImport = null!;
    MenuItem MenuGenerate = null!;
    MenuItem MenuOpenFolder = null!;
    MenuItem MenuUpdate = null!;
    MenuItem MenuSignIn = null!;
    MenuItem MenuSignOut = null!;

    /// <summary>
    /// Banner docked under the menu. Its three buttons are fields so other code can change them.
    /// LicenseButton gets no Content in this file, so it shows nothing until something assigns text
    /// to it.
    /// </summary>
    Border RegistrationBanner = null!;
    Button LicenseButton = null!;
    Button UpdateButton = null!;
    Button SetupCodeButton = null!;
    TextBlock RegistrationText = null!;
    TextBlock RegistrationDetail = null!;

    /// <summary>
    /// OperatorText sits at the right edge of the status bar, and StatusText takes the remaining
    /// width to its left.
    /// </summary>
    TextBlock OperatorText = null!;
    TextBlock StatusText = null!;

    /// <summary>
    /// Holds the three step tabs in Import, Preview, Generate order. Only the Preview and Generate
    /// TabItems are kept as fields; the Import tab is a local inside InitializeComponent.
    /// </summary>
    TabControl Tabs = null!;

    /// <summary>
    /// Controls on the Import page. WorkbookRow and RegisterRow are the two source-specific rows,
    /// and only one of them is meant to be visible at a time.
    /// </summary>
    RadioButton SourceWorkbook = null!;
    RadioButton SourceRegister = null!;
    DockPanel WorkbookRow = null!;
    TextBlock WorkbookBox = null!;
    DockPanel RegisterRow = null!;
    ComboBox MonthBox = null!;
    TextBlock RegisterSummary = null!;
    TextBlock SetupSummary = null!;
    Button ImportButton = null!;
    TextBlock ImportSummary = null!;
    DataGrid ProblemsGrid = null!;

    /// <summary>
    /// Controls on the Preview page. PreviewChrome is the scrollable block above PreviewGrid, and
    /// the MenuItem fields at the end are the entries of PreviewGrid's context menu.
    /// </summary>
    TabItem PreviewTab = null!;
    Grid PreviewArea = null!;
    ScrollViewer PreviewChrome = null!;
    TextBlock PreviewGuidance = null!;
    TextBlock PreviewFilterNote = null!;
    ScrollViewer PreviewMonthsScroller = null!;
    TextBlock PreviewMonths = null!;
    TextBlock PreviewTotals = null!;
    TextBlock FilterSummary = null!;
    TextBox FilterBox = null!;
    ComboBox FilterFieldBox = null!;
    Button ClearFilterButton = null!;
    ComboBox SubtotalByBox = null!;
    Button CollapseAllButton = null!;
    Button ExpandAllButton = null!;
    Button ExportButton = null!;
    Button UnitsButton = null!;
    Button SkipShownButton = null!;
    Button SkipOthersButton = null!;
    Button SkipAllButton = null!;
    Button SkipNoneButton = null!;
    DataGrid PreviewGrid = null!;
    MenuItem SkipClientItem = null!;
    MenuItem OnlyClientItem = null!;
    MenuItem ReasonItem = null!;
    MenuItem CorrectLineItem = null!;
    MenuItem AddDaysItem = null!;
    MenuItem UndoEditItem = null!;
    MenuItem RemoveAddedDayItem = null!;

    /// <summary>
    /// Controls on the Generate page. NumbersButton, like LicenseButton, gets no Content here.
    /// </summary>
    TabItem GenerateTab = null!;
    TextBlock GenerateSummary = null!;
    Border NumbersPanel = null!;
    Button NumbersButton = null!;
    Button HistoryButton = null!;
    TextBlock NumbersText = null!;
    TextBlock NumbersDetail = null!;
    TextBlock OutputBox = null!;
    Button GenerateButton = null!;
    CheckBox TestSubmissionBox = null!;
    Button OpenFolderButton = null!;
    TextBlock GenerateResult = null!;

    /// <summary>
    /// Builds the window by hand and must run before any field above is used, since each is
    /// assigned in it or in the Build methods it calls. The order is: window size, menu, banner,
    /// status bar, the three pages, the tab control, and finally attaching and completing the name
    /// scope. Completing the scope last is what lets every Named call inside the Build methods
    /// register first. In the root DockPanel, Tabs is added last so it fills the space left between
    /// the top-docked menu and banner and the bottom-docked status bar. The single SubmenuOpened
    /// handler on the menu receives the routed event from every submenu.
    /// </summary>
    void InitializeComponent()
    {
        Title = "Batch Billing";
        Height = 700;
        Width = 1020;
        MinHeight = WindowSizing.MinimumHeight;
        MinWidth = WindowSizing.MinimumWidth;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var menu = new Menu
        {
            [DockPanel.DockProperty] = Dock.Top,
            Items =
            {
                new MenuItem
                {
                    Header = "_File",
                    Items =
                    {
                        Wired(new MenuItem { Header = "_Open workbook..." }, OnMenuOpenWorkbook),
                        Wired(new MenuItem { Header = "Save a starter _template..." }, OnCreateStarterWorkbook),
                        (MenuImport = Named(Wired(new MenuItem { Header = "_Import and check" }, OnImport), "MenuImport")),
                        new Separator(),
                        (MenuGenerate = Named(Wired(new MenuItem { Header = "_Generate claim file" }, OnGenerate), "MenuGenerate")),
                        (MenuOpenFolder = Named(Wired(new MenuItem { Header = "Open output _folder" }, OnOpenFolder), "MenuOpenFolder")),
                        new Separator(),
                        Wired(new MenuItem { Header = "E_xit" }, OnMenuExit)
                    }
                },
                new MenuItem
                {
                    Header = "_Batch",
                    Items =
                    {
                        Wired(new MenuItem { Header = "_Control numbers..." }, OnEditControlNumbers),
                        Wired(new MenuItem { Header = "Batch _history..." }, OnOpenHistory)
                    }
                },
                new MenuItem
                {
                    Header = "_Tools",
                    Items =
                    {
                        Wired(new MenuItem { Header = "_Clients and agreements..." }, OnOpenRegister),
                        Wired(new MenuItem { Header = "_Rate builder..." }, OnOpenRateBuilder),
                        Wired(new MenuItem { Header = "_Remittance advices..." }, OnOpenRemittances),
                        new Separator(),
                        Wired(new MenuItem { Header = "_Settings..." }, OnOpenSettings)
                    }
                },
                new MenuItem
                {
                    Header = "_Help",
                    Items =
                    {
                        (MenuUpdate = Named(Wired(new MenuItem { Header = "Check for updates" }, OnCheckForUpdates), "MenuUpdate")),
                        (MenuSignIn = Named(Wired(new MenuItem { Header = "_Sign in..." }, OnSignIn), "MenuSignIn")),
                        (MenuSignOut = Named(Wired(new MenuItem { Header = "Sign _out" }, OnSignOut), "MenuSignOut")),
                        new Separator(),
                        Wired(new MenuItem { Header = "Enter setup _code..." }, OnEnterSetupCode),
                        Wired(new MenuItem { Header = "_Manage license" }, OnManageLicense),
                        new Separator(),
                        Wired(new MenuItem { Header = "_Logs..." }, OnOpenLogs),
                        Wired(new MenuItem { Header = "_Email support with logs..." }, OnEmailSupport),
                        new Separator(),
                        Wired(new MenuItem { Header = "_What's new..." }, OnWhatsNew),
                        Wired(new MenuItem { Header = "_About Batch Billing..." }, OnAbout)
                    }
                }
            }
        };
        menu.AddHandler(MenuItem.SubmenuOpenedEvent, OnMenuOpening);

        RegistrationBanner = Named(new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Padding = new Thickness(12),
            Background = BannerBrush,
            Child = new DockPanel
            {
                Children =
                {
                    (LicenseButton = Named(Wired(new Button
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(12, 0, 0, 0),
                        Padding = new Thickness(12, 6, 12, 6)
                    }, OnManageLicense), "LicenseButton")),
                    (UpdateButton = Named(Wired(new Button
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(12, 0, 0, 0),
                        Padding = new Thickness(12, 6, 12, 6),
                        Content = "Check for updates"
                    }, OnCheckForUpdates), "UpdateButton")),
                    (SetupCodeButton = Named(Wired(new Button
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(12, 0, 0, 0),
                        Padding = new Thickness(12, 6, 12, 6),
                        Content = "Enter setup code..."
                    }, OnEnterSetupCode), "SetupCodeButton")),
                    new StackPanel
                    {
                        Children =
                        {
                            (RegistrationText = Named(new TextBlock
                            {
                                TextWrapping = TextWrapping.Wrap,
                                FontWeight = FontWeight.SemiBold
                            }, "RegistrationText")),
                            (RegistrationDetail = Named(new TextBlock
                            {
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 4, 0, 0),
                                Foreground = DetailBrush
                            }, "RegistrationDetail"))
                        }
                    }
                }
            }
        }, "RegistrationBanner");

        var statusBar = new Border
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Background = StatusBarBrush,
            BorderBrush = StatusBarBorderBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(10, 5, 10, 5),
            Child = new DockPanel
            {
                Children =
                {
                    (OperatorText = Named(new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        Foreground = MutedBrush,
                        Margin = new Thickness(12, 0, 0, 0)
                    }, "OperatorText")),
                    (StatusText = Named(new TextBlock { Text = "Ready." }, "StatusText"))
                }
            }
        };

        var importTab = new TabItem
        {
            Header = "1 - Import",
            Content = BuildImportPage()
        };

        PreviewTab = Named(new TabItem
        {
            Header = "2 - Preview",
            Content = BuildPreviewPage()
        }, "PreviewTab");

        GenerateTab = Named(new TabItem
        {
            Header = "3 - Generate",
            Content = BuildGeneratePage()
        }, "GenerateTab");

        Tabs = Named(new TabControl
        {
            Margin = new Thickness(12),
            Items = { importTab, PreviewTab, GenerateTab }
        }, "Tabs");

        Content = new Panel
        {
            Children =
            {
                new DockPanel
                {
                    Children = { menu, RegistrationBanner, statusBar, Tabs }
                }
            }
        };

        NameScope.SetNameScope(this, _names);
        _names.Complete();
    }

    /// <summary>
    /// Builds the Import tab as a grid of six rows: an intro line, the source choice, the workbook
    /// row, the month row, the setup summary, and a star-sized last row holding the Import button,
    /// its summary and the problems grid. Controls that need fields or handlers are created first
    /// with their Grid.Row already set, so the grid literal at the end only lists them.
    /// </summary>
    Grid BuildImportPage()
    {
        // SourceWorkbook and SourceRegister share GroupName "Source", so checking one unchecks the
        // other. Both go to OnSourceChanged through Click, which is raised by user clicks and not
        // by setting IsChecked from code. The workbook option starts checked, matching WorkbookRow
        // being visible and RegisterRow hidden.
        SourceWorkbook = Named(Wired(new RadioButton
        {
            GroupName = "Source",
            IsChecked = true,
            Content = "this month's workbook",
            VerticalAlignment = VerticalAlignment.Center
        }, OnSourceChanged), "SourceWorkbook");

        // The 16-pixel left margin separates this option from the first one in the horizontal
        // "Bill from" row.
        SourceRegister = Named(Wired(new RadioButton
        {
            GroupName = "Source",
            Margin = new Thickness(16, 0, 0, 0),
            Content = "the clients and agreements in Batch Billing",
            VerticalAlignment = VerticalAlignment.Center
        }, OnSourceChanged), "SourceRegister");

        // Placed in grid row 2. A DockPanel child without a Dock setting docks left, so the label
        // comes first. The two right-docked buttons stack inward from the right edge in the order
        // added, starter template outermost and Browse beside it. WorkbookBox is added last and
        // fills what is left, trimming a long path from the front so its end stays visible.
        WorkbookRow = Named(new DockPanel
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                new TextBlock
                {
                    // The fixed 90 width matches the Month label in RegisterRow, so the values in
                    // both rows start at the same horizontal position.
                    Text = "Workbook",
                    Width = 90,
                    VerticalAlignment = VerticalAlignment.Center
                },
                Wired(new Button
                {
                    [DockPanel.DockProperty] = Dock.Right,
                    Content = "Save a starter template...",
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(12, 4, 12, 4)
                }, OnCreateStarterWorkbook),
                Wired(new Button
                {
                    [DockPanel.DockProperty] = Dock.Right,
                    Content = "Browse...",
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(12, 4, 12, 4)
                }, OnBrowseWorkbook),
                (WorkbookBox = Named(new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 0, 0),
                    TextTrimming = TextTrimming.LeadingCharacterEllipsis
                }, "WorkbookBox"))
            }
        }, "WorkbookRow");

        // Created ahead of RegisterRow so its SelectionChanged handler can be attached, because a
        // C# object initializer cannot subscribe to events.
        MonthBox = Named(new ComboBox
        {
            MinWidth = 200,
            VerticalAlignment = VerticalAlignment.Center
        }, "MonthBox");
        // SelectionChanged is raised for selections made from code as well as by the user, so
        // filling or resetting MonthBox elsewhere also reaches OnMonthChanged.
        MonthBox.SelectionChanged += OnMonthChanged;

        // Placed in grid row 3 and hidden at start because the workbook source is the default.
        // While it is hidden, its Auto row takes no height, so the setup panel in row 4 sits
        // directly under the workbook row.
        RegisterRow = Named(new DockPanel
        {
            [Grid.RowProperty] = 3,
            Margin = new Thickness(0, 0, 0, 12),
            IsVisible = false,
            Children =
            {
                new TextBlock
                {
                    // Same 90 width as the Workbook label above.
                    Text = "Month",
                    Width = 90,
                    VerticalAlignment = VerticalAlignment.Center
                },
                MonthBox,
                (RegisterSummary = Named(new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(16, 0, 0, 0),
                    Foreground = DetailBrush,
                    TextWrapping = TextWrapping.Wrap
                }, "RegisterSummary"))
            }
        }, "RegisterRow");

        // Read-only problems list. AutoGenerateColumns is off, so only these five columns appear.
        // They bind the Row, Column, Field, Message and Severity properties of each item and show
        // them under the headers Where, Column, Field, Problem and Kind. Problem is the only
        // star-sized column, so it absorbs whatever width the fixed columns leave and never
        // narrows below 200. MinHeight uses the same MinimumPreviewChrome value as the Field
        // column's minimum width.
        ProblemsGrid = Named(new DataGrid
        {
            MinHeight = MinimumPreviewChrome,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Columns =
            {
                TextColumn("Where", "Row", 190, 70),
                TextColumn("Column", "Column", 92, 70),
                TextColumn("Field", "Field", 220, MinimumPreviewChrome),
                new DataGridTextColumn
                {
                    Header = "Problem",
                    Binding = new Binding("Message"),
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                    MinWidth = 200
                },
                TextColumn("Kind", "Severity", 80, 70)
            }
        }, "ProblemsGrid");

        // Rows 0 to 4 are Auto and size to their content, and row 5 is star-sized. The last
        // DockPanel therefore gets all remaining height, with the top-docked button and summary
        // above it and ProblemsGrid, added last, filling beneath them.
        return new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,*"),
            Children =
            {
                new TextBlock
                {
                    // Row 0 carries only the explanatory paragraph, wrapped to the page width.
                    [Grid.RowProperty] = 0,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = MutedBrush,
                    Margin = new Thickness(0, 0, 0, 12),
                    Text = "Bill from this month's workbook, or from the clients and agreements kept in Batch Billing itself. Both produce the same claim file and both go through the same checks - the difference is where the days come from."
                },
                new Border
                {
                    [Grid.RowProperty] = 1,
                    Background = PanelBrush,
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = new DockPanel
                    {
                        Children =
                        {
                            Wired(new Button
                            {
                                [DockPanel.DockProperty] = Dock.Right,
                                Content = "Clients and agreements...",
                                Padding = new Thickness(12, 4, 12, 4),
                                Margin = new Thickness(12, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center
                            }, OnOpenRegister),
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The label and both radio buttons form one horizontal run
                                        // that fills the panel. The "Clients and agreements..."
                                        // button is docked right, so it stays at the panel's right
                                        // edge.
                                        Text = "Bill from",
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Margin = new Thickness(0, 0, 12, 0)
                                    },
                                    SourceWorkbook,
                                    SourceRegister
                                }
                            }
                        }
                    }
                },
                WorkbookRow,
                RegisterRow,
                new Border
                {
                    [Grid.RowProperty] = 4,
                    Background = PanelBrush,
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 0, 16),
                    Child = new DockPanel
                    {
                        Children =
                        {
                            Wired(new Button
                            {
                                [DockPanel.DockProperty] = Dock.Right,
                                Content = "Settings...",
                                Padding = new Thickness(12, 4, 12, 4),
                                Margin = new Thickness(12, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center
                            }, OnOpenSettings),
                            (SetupSummary = Named(new TextBlock
                            {
                                TextWrapping = TextWrapping.Wrap,
                                VerticalAlignment = VerticalAlignment.Center,
                                Foreground = DetailBrush
                            }, "SetupSummary"))
                        }
                    }
                },
                new DockPanel
                {
                    [Grid.RowProperty] = 5,
                    Children =
                    {
                        (ImportButton = Named(Wired(new Button
                        {
                            [DockPanel.DockProperty] = Dock.Top,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Content = "Import and check",
                            Padding = new Thickness(18, 6, 18, 6)
                        }, OnImport), "ImportButton")),
                        (ImportSummary = Named(new TextBlock
                        {
                            [DockPanel.DockProperty] = Dock.Top,
                            Margin = new Thickness(0, 12, 0, 8),
                            FontWeight = FontWeight.SemiBold,
                            TextWrapping = TextWrapping.Wrap
                        }, "ImportSummary")),
                        ProblemsGrid
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds the Preview tab as a two-row grid. PreviewChrome, holding the guidance, totals, find,
    /// subtotal and skip controls, sits in the Auto row, and PreviewGrid sits in the star row. The
    /// grid is stored in PreviewArea as well as being returned.
    /// </summary>
    Grid BuildPreviewPage()
    {
        // The preferred width is 180, with MinimumPreviewChrome as the minimum. TextChanged is
        // attached after creation because an initializer cannot subscribe to events.
        FilterBox = Named(new TextBox
        {
            Width = 180,
            MinWidth = MinimumPreviewChrome,
            Padding = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Center
        }, "FilterBox");
        // TextChanged is raised on every change to the text, so OnFilterTextChanged runs for each
        // edit rather than once when editing ends.
        FilterBox.TextChanged += OnFilterTextChanged;

        // Each item shows its Content and carries a Tag key. The first is displayed as "anything"
        // but tagged "Anywhere", so the visible word and the key do not always match.
        FilterFieldBox = Named(new ComboBox
        {
            Width = 130,
            VerticalAlignment = VerticalAlignment.Center,
            Items =
            {
                new ComboBoxItem { Content = "anything", Tag = "Anywhere" },
                new ComboBoxItem { Content = "Client", Tag = "Client" },
                new ComboBoxItem { Content = "Claim", Tag = "Claim" },
                new ComboBoxItem { Content = "Date", Tag = "Date" },
                new ComboBoxItem { Content = "Procedure", Tag = "Procedure" }
            }
        }, "FilterFieldBox");
        // The index is set before the handler is attached, so picking the default item does not
        // call OnFilterFieldChanged while controls built later in this method, such as
        // PreviewGrid, are still null.
        FilterFieldBox.SelectedIndex = 0;
        FilterFieldBox.SelectionChanged += OnFilterFieldChanged;

        // Uses the same Content and Tag pairing as FilterFieldBox. Here the first item is shown as
        // "nothing" and tagged "None".
        SubtotalByBox = Named(new ComboBox
        {
            Width = 110,
            VerticalAlignment = VerticalAlignment.Center,
            Items =
            {
                new ComboBoxItem { Content = "nothing", Tag = "None" },
                new ComboBoxItem { Content = "Client", Tag = "Client" },
                new ComboBoxItem { Content = "Claim", Tag = "Claim" },
                new ComboBoxItem { Content = "Month", Tag = "Month" }
            }
        }, "SubtotalByBox");
        // Index 1 makes Client the selected item at start. As with FilterFieldBox, the index is
        // set before OnSubtotalByChanged is attached, so it does not fire during construction.
        SubtotalByBox.SelectedIndex = 1;
        SubtotalByBox.SelectionChanged += OnSubtotalByChanged;

        // Placed in row 0 of PreviewArea. Horizontal scrolling is disabled, so the wrapped
        // guidance measures against the available width instead of running on one long line. The
        // vertical bar appears only when the content is taller than the space it is given.
        PreviewChrome = Named(new ScrollViewer
        {
            [Grid.RowProperty] = 0,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Children =
                {
                    (PreviewGuidance = Named(new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = MutedBrush,
                        Margin = new Thickness(0, 0, 0, 8),
                        Text = "Untick any day that was not served, then say why in the Reason column - or select several days, right-click, and set the reason for all of them at once. To bill only a few people, find one of them and press Skip everyone else - or press Skip everyone and put back the ones you want. Totals update as you go - reconcile them against your own records before generating. Whatever you untick is written to Not billed.xlsx in the save folder when you generate, so the day can still be billed later."
                    }, "PreviewGuidance")),
                    (PreviewFilterNote = Named(new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = MutedBrush,
                        Margin = new Thickness(0, 0, 0, 8),
                        Text = "Finding and subtotalling only change what you can see. Every line still bills unless you untick it, whatever the search box says - the Skip buttons are the exception, and each one says how many lines it is about to change."
                    }, "PreviewFilterNote")),
                    new Border
                    {
                        Background = PanelBrush,
                        Padding = new Thickness(12),
                        Margin = new Thickness(0, 0, 0, 8),
                        Child = new Grid
                        {
                            RowDefinitions = new RowDefinitions("Auto,Auto"),
                            Children =
                            {
                                (PreviewMonthsScroller = Named(new ScrollViewer
                                {
                                    [Grid.RowProperty] = 0,
                                    MaxHeight = 96,
                                    IsVisible = false,
                                    Margin = new Thickness(0, 0, 0, 12),
                                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                    Content = (PreviewMonths = Named(new TextBlock
                                    {
                                        FontFamily = new FontFamily(MonospaceFonts),
                                        FontSize = 13
                                    }, "PreviewMonths"))
                                }, "PreviewMonthsScroller")),
                                (PreviewTotals = Named(new TextBlock
                                {
                                    [Grid.RowProperty] = 1,
                                    FontFamily = new FontFamily(MonospaceFonts),
                                    FontSize = 13
                                }, "PreviewTotals"))
                            }
                        }
                    },
                    new Border
                    {
                        Background = PanelBrush,
                        Padding = new Thickness(10),
                        Margin = new Thickness(0, 0, 0, 12),
                        Child = new DockPanel
                        {
                            Children =
                            {
                                (FilterSummary = Named(new TextBlock
                                {
                                    [DockPanel.DockProperty] = Dock.Right,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(12, 0, 0, 0),
                                    Foreground = DetailBrush,
                                    FontFamily = new FontFamily(MonospaceFonts),
                                    TextWrapping = TextWrapping.Wrap,
                                    MaxWidth = 220
                                }, "FilterSummary")),
                                new WrapPanel
                                {
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            // The find, subtotal-and-tools, and skip groups are
                                            // separate horizontal StackPanels inside a WrapPanel.
                                            // On a narrow window a whole group moves to the next
                                            // line instead of splitting or being clipped.
                                            Orientation = Orientation.Horizontal,
                                            Margin = new Thickness(0, 2, 16, 2),
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // Reads left to right as "Find [text] in [field]
                                                    // Clear". ClearFilterButton starts disabled.
                                                    Text = "Find",
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Margin = new Thickness(0, 0, 8, 0)
                                                },
                                                FilterBox,
                                                new TextBlock
                                                {
                                                    Text = "in",
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Margin = new Thickness(8, 0, 8, 0)
                                                },
                                                FilterFieldBox,
                                                (ClearFilterButton = Named(Wired(new Button
                                                {
                                                    Content = "Clear",
                                                    Padding = new Thickness(12, 4, 12, 4),
                                                    Margin = new Thickness(8, 0, 0, 0),
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    IsEnabled = false
                                                }, OnClearFilter), "ClearFilterButton"))
                                            }
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Margin = new Thickness(0, 2, 0, 2),
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // The subtotal choice and the Collapse all, Expand
                                                    // all, Export to Excel and Units buttons share one
                                                    // group, so they always wrap together.
                                                    Text = "Subtotal by",
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Margin = new Thickness(0, 0, 8, 0)
                                                },
                                                SubtotalByBox,
                                                (CollapseAllButton = Named(Wired(new Button
                                                {
                                                    Content = "Collapse all",
                                                    Padding = new Thickness(12, 4, 12, 4),
                                                    Margin = new Thickness(12, 0, 0, 0),
                                                    VerticalAlignment = VerticalAlignment.Center
                                                }, OnCollapseAll), "CollapseAllButton")),
                                                (ExpandAllButton = Named(Wired(new Button
                                                {
                                                    Content = "Expand all",
                                                    Padding = new Thickness(12, 4, 12, 4),
                                                    Margin = new Thickness(8, 0, 0, 0),
                                                    VerticalAlignment = VerticalAlignment.Center
                                                }, OnExpandAll), "ExpandAllButton")),
                                                (ExportButton = Named(Wired(new Button
                                                {
                                                    Content = "Export to Excel",
                                                    Padding = new Thickness(12, 4, 12, 4),
                                                    Margin = new Thickness(16, 0, 0, 0),
                                                    VerticalAlignment = VerticalAlignment.Center
                                                }, OnExportPreview), "ExportButton")),
                                                (UnitsButton = Named(Wired(new Button
                                                {
                                                    Content = "Units...",
                                                    Padding = new Thickness(12, 4, 12, 4),
                                                    Margin = new Thickness(8, 0, 0, 0),
                                                    VerticalAlignment = VerticalAlignment.Center
                                                }, OnOpenUnits), "UnitsButton"))
                                            }
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Margin = new Thickness(0, 2, 0, 2),
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // Reads as "Skip these / everyone else / everyone /
                                                    // nobody". All four buttons start disabled, and each
                                                    // is wired to its own handler.
                                                    Text = "Skip",
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Margin = new Thickness(16, 0, 8, 0)
                                                },
                                                (SkipShownButton = Named(Wired(new Button
                                                {
                                                    Content = "these",
                                                    Padding = new Thickness(12, 4, 12, 4),
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    IsEnabled = false
                                                }, OnSkipShown), "SkipShownButton")),
                                                (SkipOthersButton = Named(Wired(new Button
                                                {
                                                    Content = "everyone else",
                                                    Padding = new Thickness(12, 4, 12, 4),
                                                    Margin = new Thickness(8, 0, 0, 0),
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    IsEnabled = false
                                                }, OnSkipEveryoneElse), "SkipOthersButton")),
                                                (SkipAllButton = Named(Wired(new Button
                                                {
                                                    Content = "everyone",
                                                    Padding = new Thickness(12, 4, 12, 4),
                                                    Margin = new Thickness(8, 0, 0, 0),
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    IsEnabled = false
                                                }, OnSkipEveryone), "SkipAllButton")),
                                                (SkipNoneButton = Named(Wired(new Button
                                                {
                                                    Content = "nobody",
                                                    Padding = new Thickness(12, 4, 12, 4),
                                                    Margin = new Thickness(8, 0, 0, 0),
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    IsEnabled = false
                                                }, OnSkipNobody), "SkipNoneButton"))
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }, "PreviewChrome");

        // Context menu for PreviewGrid. Every item except ReasonItem is wired to a Click handler.
        // ReasonItem is only named here and gets no handler or child items in this file.
        var previewMenu = new ContextMenu
        {
            Items =
            {
                (SkipClientItem = Named(Wired(new MenuItem { Header = "Skip this client" }, OnSkipThisClient), "SkipClientItem")),
                (OnlyClientItem = Named(Wired(new MenuItem { Header = "Bill only this client" }, OnBillOnlyThisClient), "OnlyClientItem")),
                new Separator(),
                (ReasonItem = Named(new MenuItem { Header = "Set the reason" }, "ReasonItem")),
                new Separator(),
                (CorrectLineItem = Named(Wired(new MenuItem { Header = "Correct this line..." }, OnCorrectLine), "CorrectLineItem")),
                (AddDaysItem = Named(Wired(new MenuItem { Header = "Add days..." }, OnAddDays), "AddDaysItem")),
                (UndoEditItem = Named(Wired(new MenuItem { Header = "Undo the correction" }, OnUndoEdit), "UndoEditItem")),
                (RemoveAddedDayItem = Named(Wired(new MenuItem { Header = "Remove this added day" }, OnRemoveAddedDay), "RemoveAddedDayItem"))
            }
        };
        // Opening is raised before the menu is shown. Because all the items are fields,
        // OnPreviewMenuOpening can reach any of them at that point.
        previewMenu.Opening += OnPreviewMenuOpening;

        // Placed in row 1 of PreviewArea, taking the star row's height with a floor of 180.
        // Extended selection lets several rows be selected at once with Shift or Ctrl. IsReadOnly
        // turns off the grid's own cell editing.
        PreviewGrid = Named(new DataGrid
        {
            [Grid.RowProperty] = 1,
            MinHeight = 180,
            AutoGenerateColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended,
            ContextMenu = previewMenu,
            Styles =
            {
                new Style(x => x.OfType<DataGridRowGroupHeader>())
                {
                    // Group headers get their template from GroupHeaderTemplate. The next two
                    // styles target the header's toggle named PART_ExpanderButton: it shows the ›
                    // glyph at size 16, and while in the :checked state it is rotated 90 degrees
                    // so the glyph points down.
                    Setters = { new Setter(TemplatedControl.TemplateProperty, GroupHeaderTemplate) }
                },
                new Style(x => x.OfType<DataGridRowGroupHeader>().Descendant().OfType<ToggleButton>().Name("PART_ExpanderButton"))
                {
                    Setters =
                    {
                        new Setter(ContentControl.ContentProperty, "›"),
                        new Setter(TemplatedControl.FontSizeProperty, 16d),
                        new Setter(TemplatedControl.ForegroundProperty, DetailBrush)
                    }
                },
                new Style(x => x.OfType<DataGridRowGroupHeader>().Descendant().OfType<ToggleButton>().Name("PART_ExpanderButton").Class(":checked"))
                {
                    Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(90deg)")) }
                }
            },
            Columns =
            {
                new DataGridTemplateColumn
                {
                    // Bill and Reason render through cell templates and sort by the Included and
                    // Reason paths. The remaining columns come from TextColumn, where Date sorts
                    // by ServiceDate and Charge by Amount instead of by their bound paths.
                    Header = "Bill",
                    Width = new DataGridLength(46),
                    MinWidth = 46,
                    SortMemberPath = "Included",
                    CellTemplate = IncludedCellTemplate
                },
                new DataGridTemplateColumn
                {
                    Header = "Reason",
                    Width = new DataGridLength(120),
                    MinWidth = 100,
                    SortMemberPath = "Reason",
                    CellTemplate = ReasonCellTemplate
                },
                TextColumn("Client", "Client", 230, 150),
                TextColumn("Claim", "ClaimId", 130, 100),
                TextColumn("Date", "Date", 115, 100, "ServiceDate"),
                TextColumn("Procedure", "ProcedureCode", 120, 90),
                TextColumn("Units", "Units", 70, 55),
                TextColumn("Charge", "Charge", 115, 90, "Amount"),
                TextColumn("Source", "Source", 90, 70)
            }
        }, "PreviewGrid");

        // Stored in a field as well as returned, so other code can reach the preview page's root
        // grid.
        PreviewArea = Named(new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { PreviewChrome, PreviewGrid }
        }, "PreviewArea");

        return PreviewArea;
    }

    /// <summary>
    /// Builds the Generate tab as six rows: the summary, the control-number notice, the output
    /// folder, the storage warning, the generate controls, and a star-sized result line that takes
    /// the remaining height.
    /// </summary>
    Grid BuildGeneratePage()
    {
        // Row indexes 0 to 5 are set on each child. GenerateResult in row 5 is the only star-sized
        // row, so its wrapped text can grow downward.
        return new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,*"),
            Children =
            {
                new Border
                {
                    // GenerateSummary starts with no text and uses the monospace font list at size
                    // 13, inside a plain panel.
                    [Grid.RowProperty] = 0,
                    Background = PanelBrush,
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = (GenerateSummary = Named(new TextBlock
                    {
                        FontFamily = new FontFamily(MonospaceFonts),
                        FontSize = 13
                    }, "GenerateSummary"))
                },
                (NumbersPanel = Named(new Border
                {
                    [Grid.RowProperty] = 1,
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 0, 12),
                    Background = NoticeBrush,
                    BorderBrush = NoticeBorderBrush,
                    BorderThickness = new Thickness(1),
                    Child = new DockPanel
                    {
                        Children =
                        {
                            (NumbersButton = Named(Wired(new Button
                            {
                                [DockPanel.DockProperty] = Dock.Right,
                                Padding = new Thickness(12, 6, 12, 6),
                                Margin = new Thickness(12, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center
                            }, OnEditControlNumbers), "NumbersButton")),
                            (HistoryButton = Named(Wired(new Button
                            {
                                [DockPanel.DockProperty] = Dock.Right,
                                Padding = new Thickness(12, 6, 12, 6),
                                Margin = new Thickness(12, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                                Content = "History..."
                            }, OnOpenHistory), "HistoryButton")),
                            new StackPanel
                            {
                                Children =
                                {
                                    (NumbersText = Named(new TextBlock
                                    {
                                        FontWeight = FontWeight.SemiBold,
                                        TextWrapping = TextWrapping.Wrap
                                    }, "NumbersText")),
                                    (NumbersDetail = Named(new TextBlock
                                    {
                                        TextWrapping = TextWrapping.Wrap,
                                        Margin = new Thickness(0, 4, 0, 0),
                                        Foreground = DetailBrush
                                    }, "NumbersDetail"))
                                }
                            }
                        }
                    }
                }, "NumbersPanel")),
                new DockPanel
                {
                    [Grid.RowProperty] = 2,
                    Margin = new Thickness(0, 0, 0, 12),
                    Children =
                    {
                        new TextBlock
                        {
                            // The 70 width matches the 70 left margin of the warning in row 3, so
                            // the warning starts under the folder path rather than under this
                            // label.
                            Text = "Save to",
                            Width = 70,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        Wired(new Button
                        {
                            [DockPanel.DockProperty] = Dock.Right,
                            Content = "Browse...",
                            Margin = new Thickness(8, 0, 0, 0),
                            Padding = new Thickness(12, 4, 12, 4)
                        }, OnBrowseOutput),
                        (OutputBox = Named(new TextBlock
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(4, 0, 0, 0),
                            TextTrimming = TextTrimming.LeadingCharacterEllipsis
                        }, "OutputBox"))
                    }
                },
                new TextBlock
                {
                    [Grid.RowProperty] = 3,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = WarningBrush,
                    Margin = new Thickness(70, 0, 0, 12),
                    Text = "The claim file, its .csv copy and Not billed.xlsx contain client names, dates of birth and MA numbers, and they are written under this folder as ordinary files - a claim file has to be readable to be submitted. Batch Billing's own records are protected; these are not. Choose a folder your organisation is happy holding them in."
                },
                new WrapPanel
                {
                    [Grid.RowProperty] = 4,
                    Children =
                    {
                        (GenerateButton = Named(Wired(new Button
                        {
                            Content = "Generate claim file",
                            Padding = new Thickness(18, 6, 18, 6)
                        }, OnGenerate), "GenerateButton")),
                        (TestSubmissionBox = Named(Wired(new CheckBox
                        {
                            Margin = new Thickness(18, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Content = "This is a test submission (ISA15 = T)"
                        }, OnTestSubmissionChanged), "TestSubmissionBox")),
                        (OpenFolderButton = Named(Wired(new Button
                        {
                            Content = "Open folder",
                            Padding = new Thickness(18, 6, 18, 6),
                            Margin = new Thickness(8, 0, 0, 0)
                        }, OnOpenFolder), "OpenFolderButton"))
                    }
                },
                (GenerateResult = Named(new TextBlock
                {
                    [Grid.RowProperty] = 5,
                    Margin = new Thickness(0, 16, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                }, "GenerateResult"))
            }
        };
    }

    /// <summary>
    /// Sets the element's Name, registers it in _names, then returns the same instance. This lets
    /// one expression build the control and assign its field, as in (Tabs = Named(new TabControl
    /// {...}, "Tabs")). The constraint to StyledElement is what provides the Name property.
    /// </summary>
    T Named<T>(T element, string name) where T : StyledElement
    {
        // Setting Name lets name-based style selectors match the element; it does not by itself
        // add the element to _names.
        element.Name = name;
        // Registration must happen before _names.Complete runs at the end of InitializeComponent.
        _names.Register(name, element);
        return element;
    }

    /// <summary>
    /// MenuItem does not derive from Button, so it needs its own overload. It subscribes onClick to
    /// Click and returns the item so the call can sit inside Named or a collection initializer.
    /// </summary>
    static MenuItem Wired(MenuItem item, EventHandler<RoutedEventArgs> onClick)
    {
        item.Click += onClick;
        return item;
    }

    /// <summary>
    /// Generic so callers keep the concrete type. RadioButton and CheckBox derive from Button,
    /// which lets SourceWorkbook, SourceRegister and TestSubmissionBox use this overload too.
    /// </summary>
    static T Wired<T>(T button, EventHandler<RoutedEventArgs> onClick) where T : Button
    {
        // Handlers are only added here and this file never removes them, so they stay attached for
        // the control's lifetime.
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Builds a bound text column with a fixed pixel width and a minimum. For example,
    /// TextColumn("Charge", "Charge", 115, 90, "Amount") gives a column headed Charge that shows
    /// the Charge property, starts 115 wide, cannot be dragged below 90, and uses Amount as its
    /// sort path. When sortMemberPath is left out it stays null.
    /// </summary>
    static DataGridTextColumn TextColumn(string header, string path, double width, double minWidth, string? sortMemberPath = null)
        => new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path),
            Width = new DataGridLength(width),
            MinWidth = minWidth,
            SortMemberPath = sortMemberPath
        };
}
