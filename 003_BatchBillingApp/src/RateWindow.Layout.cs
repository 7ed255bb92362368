/*
 * Builds the rate window's whole control tree in code instead of markup. There is a footer and a
 * status line along the bottom, a 430-wide left pane of clients and their models, and a right pane
 * with a fixed header over scrolling, collapsible input sections. Each control the rest of the
 * class needs is kept in a field and registered by name, through Named, in one private NameScope.
 * InitializeComponent attaches that scope to the window and completes it as its last step, so
 * every Named call has to happen while the builders run. Text inputs report edits on LostFocus,
 * not on every keystroke, while combo boxes report on SelectionChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BatchBilling.App;

/// <summary>The rate-modelling screen. The register's clients and their saved models are on the left.
/// The selected model's inputs, and the rate they work out to, are on the right. It models a rate and
/// does not bill one.</summary>
public partial class RateWindow : Window, ILockBookmarkable
{
    /// <summary>
    /// Every control passed through Named is registered here. Names must be unique within the
    /// scope, and registration only works before InitializeComponent completes the scope.
    /// </summary>
    private readonly NameScope _nameScope = new();

    /// <summary>
    /// These fields are filled in by the Build methods during InitializeComponent. The null! only
    /// silences nullable warnings, so reading any field before that method has run gives null.
    /// </summary>
    private TextBlock StoreText = null!;
    private TextBlock Status = null!;
    private ComboBox HomeFilter = null!;
    private Button NewModelButton = null!;
    private Button CopyModelButton = null!;
    private Button ArchiveModelButton = null!;
    private Button DeleteModelButton = null!;
    private DataGrid ModelsGrid = null!;
    private DataGrid ClientsGrid = null!;
    private TextBox ModelName = null!;
    private ComboBox CountyBox = null!;
    private TextBox CapacityBox = null!;
    private TextBlock RegionText = null!;
    private TextBlock FrameworkText = null!;
    private TextBlock RateText = null!;
    private TextBlock RateNote = null!;
    private StackPanel Sections = null!;
    private StaffingGrid StaffingSheet = null!;
    private TextBox DayRegularHours = null!;
    private TextBox DayRegularResidents = null!;
    private TextBlock DayRegularDerived = null!;
    private TextBox DayUnexpectedDays = null!;
    private TextBox DayUnexpectedHours = null!;
    private TextBox DayUnexpectedServiceDays = null!;
    private TextBlock DayUnexpectedDerived = null!;
    private TextBox BaseWage = null!;
    private TextBox Cwf = null!;
    private TextBox ReliefPercent = null!;
    private TextBox OvernightWage = null!;
    private TextBox IndividualAsleepWage = null!;
    private TextBox IndividualRemoteHours = null!;
    private TextBox SupervisionWage = null!;
    private TextBox SupervisionPercent = null!;
    private TextBox RnWage = null!;
    private TextBox LpnWage = null!;
    private CheckBox AwakeOvernight = null!;
    private TextBox AwakeOvernightResidents = null!;
    private ComboBox CustomizationBox = null!;
    private TextBlock WageDerived = null!;
    private TextBox TaxesPercent = null!;
    private TextBox BenefitsPercent = null!;
    private TextBlock EmployeeRelatedDerived = null!;
    private ComboBox TransportBox = null!;
    private TextBlock TransportDerived = null!;
    private TextBox GaPercent = null!;
    private TextBox ProgramSupportPercent = null!;
    private TextBox UtilizationPercent = null!;
    private TextBox ProgramSupportAnnual = null!;
    private TextBox BudgetNeutrality = null!;
    private TextBox DaysPerYear = null!;
    private TextBlock ProgramRelatedDerived = null!;
    private TextBlock SpineText = null!;
    private DataGrid BreakdownGrid = null!;

    // -- the page --------------------------------------------------------------------------------------

    private void InitializeComponent()
    {
        Title = "Batch Billing — rate builder";
        Height = 840;
        Width = 1360;
        MinHeight = 600;
        MinWidth = 1080;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel();
        Content = root;
        root.Children.Add(BuildFooter());

        Status = Named("Status", new TextBlock
        {
            Margin = new Thickness(16, 6, 16, 6), TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(Docked(Status, Dock.Bottom));

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("430,*"), Margin = new Thickness(12) };
        body.Children.Add(BuildClientPane());
        body.Children.Add(BuildModelPane());
        root.Children.Add(body);

        NameScope.SetNameScope(this, _nameScope);
        _nameScope.Complete();
    }

    /// <summary>
    /// Returns a border that is already docked to the bottom. InitializeComponent adds it to the
    /// root DockPanel before Status, so it claims the bottom edge first and Status sits just above
    /// it.
    /// </summary>
    private Border BuildFooter()
    {
        var bar = new DockPanel();

        // IsCancel makes the Escape key activate this button as well as a click.
        var close = new Button
        {
            Content = "Close", MinWidth = 100, Padding = new Thickness(12, 6, 12, 6), IsCancel = true
        };
        close.Click += OnClose;
        // Close is docked right before StoreText is added. StoreText is the panel's last child, so
        // it fills the width left of the button and wraps there.
        bar.Children.Add(Docked(close, Dock.Right));

        StoreText = Named("StoreText", new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, Foreground = Brush(0xFF666666),
            TextWrapping = TextWrapping.Wrap
        });
        bar.Children.Add(StoreText);

        // The 0,1,0,0 thickness draws only a top rule, separating the footer from the body.
        return Docked(new Border
        {
            Background = Brush(0xFFF0F0F0), BorderBrush = Brush(0xFFD9D9D9),
            BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(12, 8, 12, 8),
            Child = bar
        }, Dock.Bottom);
    }

    // -- left: clients and their models ----------------------------------------------------------------

    private DockPanel BuildClientPane()
    {
        // The right margin of 12 is the gap between the two panes. Column 0 has a fixed width of
        // 430 in the body grid.
        var pane = new DockPanel { Margin = new Thickness(0, 0, 12, 0) };
        Grid.SetColumn(pane, 0);

        pane.Children.Add(Docked(Note("Rates are modelled against the people already in the register. Somebody "
            + "who is not in it yet has to be added on the Clients and agreements screen first.",
            new Thickness(0, 0, 0, 8)), Dock.Top));

        // A caption plus the home filter. The combo box is the last child, so it stretches across
        // the rest of the row.
        var home = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        home.Children.Add(new TextBlock
        {
            Text = "Home", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        });
        HomeFilter = Named("HomeFilter", new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch });
        HomeFilter.SelectionChanged += OnHomeFilterChanged;
        home.Children.Add(HomeFilter);
        pane.Children.Add(Docked(home, Dock.Top));

        // The models block has its heading on top, its command buttons on the bottom and
        // ModelsGrid filling between them.
        var models = new DockPanel();
        models.Children.Add(Docked(new TextBlock
        {
            Text = "Models for this client", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 6)
        }, Dock.Top));

        // A WrapPanel lets the four buttons flow onto a second line if they don't fit the 430-wide
        // column.
        var commands = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Each button is assigned to its field inside the Add call. The first gets a left margin
        // of 0 and the rest 6, so the gaps fall only between buttons.
        commands.Children.Add(NewModelButton = ModelButton("NewModelButton", "New model", OnNewModel, 0));
        commands.Children.Add(CopyModelButton = ModelButton("CopyModelButton", "Copy", OnCopyModel, 6));
        commands.Children.Add(ArchiveModelButton = ModelButton("ArchiveModelButton", "Archive", OnArchiveModel, 6));
        commands.Children.Add(DeleteModelButton = ModelButton("DeleteModelButton", "Delete permanently", OnDeleteModel, 6));
        models.Children.Add(Docked(commands, Dock.Bottom));

        // MinHeight 120 and MaxHeight 200 cap the models list, so the clients grid keeps most of
        // the pane's height.
        ModelsGrid = Named("ModelsGrid", ListGrid());
        ModelsGrid.MinHeight = 120;
        ModelsGrid.MaxHeight = 200;
        ModelsGrid.SelectionChanged += OnModelSelected;
        // Binding paths such as Name, Rate, Updated and StatusText are resolved by name against
        // each row item at run time. A misspelt path isn't caught by the compiler and just leaves
        // the cell empty.
        ModelsGrid.Columns.Add(Column("Model", "Name", Star, 110));
        ModelsGrid.Columns.Add(Column("Rate", "Rate", new DataGridLength(90), 70));
        ModelsGrid.Columns.Add(Column("Updated", "Updated", new DataGridLength(100), 80));
        ModelsGrid.Columns.Add(Column("Status", "StatusText", new DataGridLength(80), 60));
        models.Children.Add(ModelsGrid);

        // The models block is docked bottom before ClientsGrid is added. ClientsGrid is the last
        // child, so it fills the height between the home filter and this block.
        pane.Children.Add(Docked(new Border
        {
            BorderBrush = Brush(0xFFDDDDDD), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 8, 0, 0), Margin = new Thickness(0, 8, 0, 0),
            Child = models
        }, Dock.Bottom));

        ClientsGrid = Named("ClientsGrid", ListGrid());
        ClientsGrid.SelectionChanged += OnClientSelected;
        ClientsGrid.Columns.Add(Column("Client", "Name", Star, 150));
        ClientsGrid.Columns.Add(Column("Lives in", "HomeName", new DataGridLength(110), 80));
        // The Models column is given the same width and minimum, 80, so it can't be squeezed below
        // its starting size.
        ClientsGrid.Columns.Add(Column("Models", "ModelCount", new DataGridLength(80), 80));
        pane.Children.Add(ClientsGrid);

        return pane;
    }

    /// <summary>
    /// The left argument is the margin before the button. Passing 0 for the first button of a row
    /// keeps it flush with the pane edge.
    /// </summary>
    private Button ModelButton(string name, string text, EventHandler<RoutedEventArgs> click, double left)
    {
        var button = Named(name, new Button
        {
            Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(left, 0, 0, 0)
        });
        button.Click += click;
        return button;
    }

    // -- right: the model ------------------------------------------------------------------------------

    private DockPanel BuildModelPane()
    {
        // Column 1 of the body grid is the star column, so this pane takes all the width left
        // after the 430-wide client pane.
        var pane = new DockPanel();
        Grid.SetColumn(pane, 1);

        // The header is docked top outside the ScrollViewer, so the model name and the worked-out
        // rate stay visible while the sections scroll.
        pane.Children.Add(Docked(BuildHeader(), Dock.Top));

        // The order of these Add calls is the on-screen order of the sections, with the disclaimer
        // text last under the totals.
        Sections = Named("Sections", new StackPanel());
        Sections.Children.Add(BuildStaffingSection());
        Sections.Children.Add(BuildDayHoursSection());
        Sections.Children.Add(BuildWageSection());
        Sections.Children.Add(BuildEmployeeRelatedSection());
        Sections.Children.Add(BuildTransportSection());
        Sections.Children.Add(BuildProgramRelatedSection());
        Sections.Children.Add(BuildTotalsSection());
        Sections.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = Brush(0xFF8A5A00), Margin = new Thickness(0, 4, 0, 12),
            Text = "This screen models a rate. It does not bill one: the authorised rate is the one on the service "
                 + "agreement, and nothing here writes to a billing line. ARRM's own workbook says the same — it is "
                 + "provided for modelling and estimating, and guarantees no rate, revenue or result."
        });

        // The ScrollViewer is the pane's last child, so it fills under the header and scrolls the
        // sections vertically only when they overflow.
        pane.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Sections
        });
        return pane;
    }

    private Border BuildHeader()
    {
        // Columns alternate between caption and input. Only the model-name column is star-sized,
        // so it takes whatever width the county and capacity controls leave.
        var identity = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto"), Margin = new Thickness(0, 0, 0, 8)
        };
        Caption(identity, "Model", 0, 0, new Thickness(0, 0, 8, 0));
        // ModelName is built directly rather than through Input because it has no fixed width. It
        // is wired to OnFieldLeft by hand to match the other text boxes. The watermark shows only
        // while the box is empty.
        ModelName = Named("ModelName", new TextBox { Margin = new Thickness(0, 0, 16, 0), Watermark = "2026 renewal" });
        ModelName.LostFocus += OnFieldLeft;
        identity.Children.Add(At(ModelName, 1, 0));
        Caption(identity, "County", 2, 0, new Thickness(0, 0, 8, 0));
        CountyBox = Named("CountyBox", new ComboBox { MinWidth = 180, Margin = new Thickness(0, 0, 16, 0) });
        CountyBox.SelectionChanged += OnSelectionChanged;
        identity.Children.Add(At(CountyBox, 3, 0));
        Caption(identity, "Licensed capacity", 4, 0, new Thickness(0, 0, 8, 0));
        // Field builds the capacity box 60 wide, places it in column 5, row 0 of identity and
        // wires its LostFocus.
        CapacityBox = Field(identity, "CapacityBox", 5, 0, 60, new Thickness(0));

        var left = new StackPanel();
        Grid.SetColumn(left, 0);
        left.Children.Add(identity);
        left.Children.Add(RegionText = Named("RegionText", new TextBlock
        {
            Foreground = Brush(0xFF555555), TextWrapping = TextWrapping.Wrap
        }));
        left.Children.Add(FrameworkText = Named("FrameworkText", new TextBlock
        {
            Foreground = Brush(0xFF777777), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
        }));

        // The rate stack is right-aligned in its column, and the 20 left margin keeps it clear of
        // the region and framework text.
        var right = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(20, 0, 0, 0)
        };
        Grid.SetColumn(right, 1);
        right.Children.Add(RateText = Named("RateText", new TextBlock
        {
            FontSize = 30, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Right
        }));
        right.Children.Add(RateNote = Named("RateNote", new TextBlock
        {
            Foreground = Brush(0xFF777777), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 260, TextAlignment = TextAlignment.Right
        }));

        // With columns "*,Auto", the rate column is sized to its content. RateNote's MaxWidth of
        // 260 stops a long note from widening it, so the left side keeps the remaining width.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        layout.Children.Add(left);
        layout.Children.Add(right);

        return new Border
        {
            Background = Brush(0xFFF6F8FA), BorderBrush = Brush(0xFFDCE3EA), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 10), Child = layout
        };
    }

    /// <summary>
    /// Only this section and the totals section start expanded. Every other section uses Section's
    /// default of collapsed.
    /// </summary>
    private Expander BuildStaffingSection()
    {
        StaffingSheet = Named("StaffingSheet", new StaffingGrid { Margin = new Thickness(12, 8, 0, 0) });
        return Section("Staffing pattern", StaffingSheet, expanded: true);
    }

    private Expander BuildDayHoursSection()
    {
        var panel = SectionPanel();
        panel.Children.Add(Note("Two small worksheets that land in two different places, and are easy to mix up: "
            + "the first adds to SHARED daytime awake hours, the second to INDIVIDUAL on-site awake hours. The shared "
            + "figure is divided by the licensed capacity and the individual one is not.", new Thickness(0, 0, 0, 10)));

        panel.Children.Add(Heading("Regularly home during the weekday"));
        // The trailing star column absorbs spare width, so the captions and fixed-width boxes stay
        // packed on the left.
        var regular = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,*"), Margin = new Thickness(0, 0, 0, 4)
        };
        Caption(regular, "Hours a week home", 0, 0, new Thickness(0, 0, 8, 0));
        DayRegularHours = Field(regular, "DayRegularHours", 1, 0, 90, new Thickness(0, 0, 16, 0));
        Caption(regular, "Residents home in the day", 2, 0, new Thickness(0, 0, 8, 0));
        DayRegularResidents = Field(regular, "DayRegularResidents", 3, 0, 70, new Thickness(0));
        panel.Children.Add(regular);
        // The derived line sits under its own worksheet so each of the two results shows next to
        // the inputs it comes from.
        panel.Children.Add(DayRegularDerived = Derived("DayRegularDerived", new Thickness(0, 0, 0, 14)));

        panel.Children.Add(Heading("Not regularly home — staff called in"));
        // Three caption and field pairs fill columns 0 to 5. The seventh, star column takes the
        // leftover width, as in the regular grid.
        var unexpected = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,*") };
        Caption(unexpected, "Days a year", 0, 0, new Thickness(0, 0, 8, 0));
        DayUnexpectedDays = Field(unexpected, "DayUnexpectedDays", 1, 0, 80, new Thickness(0, 0, 16, 0));
        Caption(unexpected, "Hours each time", 2, 0, new Thickness(0, 0, 8, 0));
        DayUnexpectedHours = Field(unexpected, "DayUnexpectedHours", 3, 0, 80, new Thickness(0, 0, 16, 0));
        Caption(unexpected, "Service days a year", 4, 0, new Thickness(0, 0, 8, 0));
        DayUnexpectedServiceDays = Field(unexpected, "DayUnexpectedServiceDays", 5, 0, 80, new Thickness(0));
        panel.Children.Add(unexpected);
        panel.Children.Add(DayUnexpectedDerived = Derived("DayUnexpectedDerived", new Thickness(0, 6, 0, 0)));

        return Section("Day hours", panel);
    }

    private Expander BuildWageSection()
    {
        var panel = SectionPanel();
        panel.Children.Add(Note("The wages are yours — an agency pays what it pays, and the figures here are the "
            + "framework's published defaults. The percentages are a different matter: relief, supervision and the "
            + "benefit load are prescribed, so typing over one is modelling a rate DHS would not set.",
            new Thickness(0, 0, 0, 10)));

        // Four rows of up to three caption and field pairs each. Captions sit in the even columns
        // and inputs in the odd ones, and the star column holds the slack.
        var wages = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
        };
        // The bottom margin of 6 spaces the first three rows. Row 3 uses a top margin of 4
        // instead.
        var labelGap = new Thickness(0, 0, 8, 6);

        Caption(wages, "Base wage", 0, 0, labelGap);
        BaseWage = Field(wages, "BaseWage", 1, 0, 90, new Thickness(0, 0, 16, 6));
        Caption(wages, "Competitive workforce %", 2, 0, labelGap);
        Cwf = Field(wages, "Cwf", 3, 0, 80, new Thickness(0, 0, 16, 6));
        Caption(wages, "Relief %", 4, 0, labelGap);
        ReliefPercent = Field(wages, "ReliefPercent", 5, 0, 80, new Thickness(0, 0, 0, 6));

        Caption(wages, "Overnight (asleep) wage", 0, 1, labelGap);
        OvernightWage = Field(wages, "OvernightWage", 1, 1, 90, new Thickness(0, 0, 16, 6));
        Caption(wages, "Individual asleep wage", 2, 1, labelGap);
        IndividualAsleepWage = Field(wages, "IndividualAsleepWage", 3, 1, 80, new Thickness(0, 0, 16, 6));
        Caption(wages, "Individual remote hours a day", 4, 1, labelGap);
        IndividualRemoteHours = Field(wages, "IndividualRemoteHours", 5, 1, 80, new Thickness(0, 0, 0, 6));

        Caption(wages, "Supervision wage", 0, 2, labelGap);
        SupervisionWage = Field(wages, "SupervisionWage", 1, 2, 90, new Thickness(0, 0, 16, 6));
        Caption(wages, "Supervision %", 2, 2, labelGap);
        SupervisionPercent = Field(wages, "SupervisionPercent", 3, 2, 80, new Thickness(0, 0, 16, 6));
        Caption(wages, "RN / LPN wage", 4, 2, labelGap);
        // Two boxes, RN then LPN, share the single cell at column 5, row 2. They are made with
        // Input, not Field, because Field would place each box straight into the grid cell.
        var nursing = new StackPanel { Orientation = Orientation.Horizontal };
        nursing.Children.Add(RnWage = Input("RnWage", 80, new Thickness(0, 0, 6, 6)));
        nursing.Children.Add(LpnWage = Input("LpnWage", 80, new Thickness(0, 0, 0, 6)));
        wages.Children.Add(At(nursing, 5, 2));

        AwakeOvernight = Named("AwakeOvernight", new CheckBox
        {
            Content = "Needs awake overnight staff", Margin = new Thickness(0, 4, 16, 0)
        });
        // Spanning two columns puts the check box over both the caption and field columns 0 and 1
        // of row 3, where a caption would normally sit.
        Grid.SetColumnSpan(AwakeOvernight, 2);
        // The check box reports through IsCheckedChanged, not LostFocus, so a toggle is handled as
        // soon as it happens.
        AwakeOvernight.IsCheckedChanged += OnToggled;
        wages.Children.Add(At(AwakeOvernight, 0, 3));
        Caption(wages, "Residents sharing it", 2, 3, new Thickness(0, 4, 8, 0));
        AwakeOvernightResidents = Field(wages, "AwakeOvernightResidents", 3, 3, 80, new Thickness(0, 4, 16, 0));
        Caption(wages, "Customization", 4, 3, new Thickness(0, 4, 8, 0));
        // Like the county and transport boxes, this combo box reports through the shared
        // OnSelectionChanged handler.
        CustomizationBox = Named("CustomizationBox", new ComboBox { MinWidth = 200, Margin = new Thickness(0, 4, 0, 0) });
        CustomizationBox.SelectionChanged += OnSelectionChanged;
        wages.Children.Add(At(CustomizationBox, 5, 3));

        panel.Children.Add(wages);
        panel.Children.Add(WageDerived = Derived("WageDerived", new Thickness(0, 10, 0, 0)));

        return Section("Direct staffing wages and rules", panel);
    }

    private Expander BuildEmployeeRelatedSection()
    {
        var panel = SectionPanel();
        // Two caption and field pairs, then a star column holding the spare width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,*") };
        Caption(grid, "Taxes and workers' comp %", 0, 0, new Thickness(0, 0, 8, 0));
        TaxesPercent = Field(grid, "TaxesPercent", 1, 0, 80, new Thickness(0, 0, 16, 0));
        Caption(grid, "Other benefits %", 2, 0, new Thickness(0, 0, 8, 0));
        BenefitsPercent = Field(grid, "BenefitsPercent", 3, 0, 80, new Thickness(0));
        panel.Children.Add(grid);
        panel.Children.Add(EmployeeRelatedDerived = Derived("EmployeeRelatedDerived", new Thickness(0, 8, 0, 0)));

        return Section("Employee related expenses", panel);
    }

    private Expander BuildTransportSection()
    {
        var panel = SectionPanel();
        // TransportBox is the row's last child, but its left alignment stops it stretching. It
        // stays at least 280 wide, sized to its content, beside the "Standard" caption.
        var row = new DockPanel();
        row.Children.Add(new TextBlock
        {
            Text = "Standard", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        });
        TransportBox = Named("TransportBox", new ComboBox { MinWidth = 280, HorizontalAlignment = HorizontalAlignment.Left });
        TransportBox.SelectionChanged += OnSelectionChanged;
        row.Children.Add(TransportBox);
        panel.Children.Add(row);
        panel.Children.Add(TransportDerived = Derived("TransportDerived", new Thickness(0, 8, 0, 0)));

        return Section("Transportation", panel);
    }

    private Expander BuildProgramRelatedSection()
    {
        var panel = SectionPanel();
        // Two rows of three pairs: the percentages on row 0 and the annual figure, budget
        // neutrality and service days on row 1.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        // This gap spaces the percentage row from the row beneath it. Row 1 uses plain margins
        // with no bottom gap.
        var labelGap = new Thickness(0, 0, 8, 6);

        Caption(grid, "General and administrative %", 0, 0, labelGap);
        GaPercent = Field(grid, "GaPercent", 1, 0, 80, new Thickness(0, 0, 16, 6));
        Caption(grid, "Program support %", 2, 0, labelGap);
        ProgramSupportPercent = Field(grid, "ProgramSupportPercent", 3, 0, 80, new Thickness(0, 0, 16, 6));
        Caption(grid, "Utilization and absence %", 4, 0, labelGap);
        UtilizationPercent = Field(grid, "UtilizationPercent", 5, 0, 80, new Thickness(0, 0, 0, 6));

        Caption(grid, "Client programming a year", 0, 1, new Thickness(0, 0, 8, 0));
        ProgramSupportAnnual = Field(grid, "ProgramSupportAnnual", 1, 1, 90, new Thickness(0, 0, 16, 0));
        Caption(grid, "Budget neutrality", 2, 1, new Thickness(0, 0, 8, 0));
        BudgetNeutrality = Field(grid, "BudgetNeutrality", 3, 1, 80, new Thickness(0, 0, 16, 0));
        Caption(grid, "Service days a year", 4, 1, new Thickness(0, 0, 8, 0));
        DaysPerYear = Field(grid, "DaysPerYear", 5, 1, 80, new Thickness(0));

        panel.Children.Add(grid);
        panel.Children.Add(ProgramRelatedDerived = Derived("ProgramRelatedDerived", new Thickness(0, 8, 0, 0)));

        return Section("Program related expenses", panel);
    }

    private Expander BuildTotalsSection()
    {
        // The note is docked top and SpineText bottom. BreakdownGrid is added last, so it fills
        // between them.
        var panel = new DockPanel { Margin = new Thickness(12, 8, 0, 0) };
        panel.Children.Add(Docked(Note("Every intermediate the framework worked through, with the cell it comes from "
            + "in ARRM's workbook — so the number can be argued with beside the spreadsheet rather than merely read.",
            new Thickness(0, 0, 0, 10)), Dock.Top));

        SpineText = Named("SpineText", new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Foreground = Brush(0xFF444444)
        });
        panel.Children.Add(Docked(SpineText, Dock.Bottom));

        // MinHeight keeps the breakdown at least 240 high even when it has few rows to show.
        BreakdownGrid = Named("BreakdownGrid", ListGrid());
        BreakdownGrid.MinHeight = 240;
        // The Cell column has a fixed 70 width and no minimum, because the minWidth argument is
        // left null.
        BreakdownGrid.Columns.Add(Column("Cell", "Cell", new DataGridLength(70)));
        BreakdownGrid.Columns.Add(Column("Line", "Label", Star, 220));
        BreakdownGrid.Columns.Add(Column("Amount", "Amount", new DataGridLength(140)));
        panel.Children.Add(BreakdownGrid);

        return Section("Rate totals", panel, expanded: true);
    }

    // -- building blocks -------------------------------------------------------------------------------

    private static readonly DataGridLength Star = new(1, DataGridLengthUnitType.Star);

    /// <summary>
    /// Sets Name and registers the control in the window's scope. It returns the same control, so
    /// it can wrap a constructor inline and be assigned to a field in one expression.
    /// </summary>
    private T Named<T>(string name, T control) where T : Control
    {
        control.Name = name;
        _nameScope.Register(name, control);
        return control;
    }

    /// <summary>
    /// The value is read as 0xAARRGGBB. For example, 0xFF666666 is a fully opaque mid grey. Each
    /// call makes a new immutable brush.
    /// </summary>
    private static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// Sets the DockPanel.Dock attached property and returns the control so the call can be nested.
    /// The property only has an effect when the parent is a DockPanel.
    /// </summary>
    private static T Docked<T>(T control, Dock dock) where T : Control
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    /// <summary>
    /// Sets the Grid row and column attached properties. The column comes first in the arguments
    /// but is set second; the order doesn't matter because the two are independent.
    /// </summary>
    private static T At<T>(T control, int column, int row) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// Adds a vertically centred label at the given cell. It isn't named, so it can't be found
    /// through the name scope.
    /// </summary>
    private static void Caption(Grid grid, string text, int column, int row, Thickness margin)
        => grid.Children.Add(At(new TextBlock
        {
            Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = margin
        }, column, row));

    /// <summary>
    /// Builds a fixed-width, named text box wired to OnFieldLeft. An edit is therefore reported
    /// only when focus leaves the box, not as each character is typed.
    /// </summary>
    private TextBox Input(string name, double width, Thickness margin)
    {
        var box = Named(name, new TextBox { Width = width, Margin = margin });
        box.LostFocus += OnFieldLeft;
        return box;
    }

    /// <summary>
    /// Builds the box through Input, then places it at the given column and row of the grid and
    /// adds it as a child.
    /// </summary>
    private TextBox Field(Grid grid, string name, int column, int row, double width, Thickness margin)
    {
        var box = Input(name, width, margin);
        grid.Children.Add(At(box, column, row));
        return box;
    }

    /// <summary>
    /// A grey, wrapping text block for a section's worked result. It is named so it is registered
    /// alongside the inputs.
    /// </summary>
    private TextBlock Derived(string name, Thickness margin)
        => Named(name, new TextBlock
        {
            Foreground = Brush(0xFF666666), Margin = margin, TextWrapping = TextWrapping.Wrap
        });

    /// <summary>
    /// Static and unnamed, because notes carry fixed text and are never updated after the layout is
    /// built.
    /// </summary>
    private static TextBlock Note(string text, Thickness margin) => new()
    {
        TextWrapping = TextWrapping.Wrap, Foreground = Brush(0xFF555555), Margin = margin, Text = text
    };

    private static TextBlock Heading(string text) => new()
    {
        Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 6)
    };

    /// <summary>
    /// The 12 left and 8 top margin indents section content under the expander header. The staffing
    /// sheet and totals panel set the same margin themselves.
    /// </summary>
    private static StackPanel SectionPanel() => new() { Margin = new Thickness(12, 8, 0, 0) };

    /// <summary>
    /// Sections start collapsed unless expanded is passed as true.
    /// </summary>
    private static Expander Section(string header, Control content, bool expanded = false) => new()
    {
        Header = header, IsExpanded = expanded, Margin = new Thickness(0, 0, 0, 8), Content = content
    };

    /// <summary>
    /// Turning off AutoGenerateColumns means only the columns added through Column appear.
    /// IsReadOnly stops editing inside the cells.
    /// </summary>
    private static DataGrid ListGrid() => new()
    {
        AutoGenerateColumns = false, IsReadOnly = true,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal
    };

    /// <summary>
    /// Builds a text column bound to the given property path. When minWidth is null, the column's
    /// MinWidth is left at the DataGrid default.
    /// </summary>
    private static DataGridTextColumn Column(string header, string path, DataGridLength width, double? minWidth = null)
    {
        var column = new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width };
        if (minWidth is { } min) column.MinWidth = min;
        return column;
    }
}
