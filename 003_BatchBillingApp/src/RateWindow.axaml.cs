using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using BatchBilling.App.Session;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Rates;

namespace BatchBilling.App;

/// <summary>
/// Modelling only. Builds a rate from the staffing the home's own schedule
/// describes, by moving the corporate Daily Rate Calculator's ASSUMPTION
/// cells. Nothing this screen does is written into a billed batch, and the
/// window says so while it is open.
///
/// Per-client: what a home pays is settled between the home and the payer,
/// and two homes in the same county are not the same buildings. Versioned:
/// what was modelled is kept, and is never quietly rewritten. Archived:
/// nothing the program reads is taken away.
/// </summary>
public partial class RateWindow : Window, ILockBookmarkable
{
    internal const string ProviderKey = "provider";
    private const string ClientKey = "client";
    private const string ModelKey = "model";

    private readonly ClientRegisterService _register;
    private readonly IRateModelStore _store;
    private readonly string _providerId;
    private readonly DispatcherTimer _saveTimer;

    private readonly ObservableCollection<ClientRow> _clients = [];
    private readonly ObservableCollection<ModelRow> _models = [];
    private readonly ObservableCollection<BreakdownRow> _breakdown = [];

    private RegisterSnapshot _snapshot = RegisterSnapshot.Empty;
    private IReadOnlyList<RateModel> _stored = [];
    private RateModel? _editing;
    private IRateFramework _framework = RateFrameworks.Default;
    private StaffingPattern _pattern = new();
    private string? _clientId;
    private bool _loading;
    private bool _savePending;
    private readonly string? _at;

    public RateWindow(
        ClientRegisterService register,
        IRateModelStore store,
        string providerId,
        string? at = null)
    {
        InitializeComponent();

        _register = register;
        _store = store;
        _providerId = providerId;
        _at = at;

        ClientsGrid.ItemsSource = _clients;
        ModelsGrid.ItemsSource = _models;
        BreakdownGrid.ItemsSource = _breakdown;

        StoreText.Text = "Kept in " + register.Location +
            ". Modelling only — nothing here is billed.";

        _saveTimer = new DispatcherTimer { Interval = SaveAfter };
        _saveTimer.Tick += (_, _) =>
        {
            Flush();
        };

        // The staffing matrix announces a change. Writing it back must also
        // re-derive, or the +/- buttons would move the numbers only after
        // the next keystroke elsewhere.
        StaffingSheet.PatternChanged += (_, _) => Recalculate();

        FillChoices();
        Load();
    }

    protected override void OnClosed(EventArgs e)
    {
        // A pending save must not wait out the timer while the window drops.
        Flush();
        // The timer is stopped after the final flush so a tick cannot fire against a closed
        // window.
        _saveTimer.Stop();
        base.OnClosed(e);
    }

    private void FillChoices()
    {
        // Index 0 is a placeholder prompt, so a model whose county is not in the list leaves the
        // box on no valid county.
        var counties = new List<string> { "Select County" };
        counties.AddRange(RegionalVariance.Counties.Select(c => c.Name));
        CountyBox.ItemsSource = counties;
        CountyBox.SelectedIndex = 0;

        FillAddOnChoices();
    }

    /// <summary>The add-on boxes list the options of the framework the worksheet is under.</summary>
    private void FillAddOnChoices()
    {
        CustomizationBox.ItemsSource = _framework.Constants.CustomizationOptions
            .Select(o => o.Label).ToList();
        TransportBox.ItemsSource = _framework.Constants.TransportOptions
            .Select(o => o.Label + " — " + Money(o.AnnualAmount) + " a year").ToList();
    }

    /// <summary>
    /// async void is what lets a constructor start loading. Failures in the read are caught here,
    /// but anything thrown after the warning is not.
    /// </summary>
    private async void Load()
    {
        try
        {
            _snapshot = _register.Snapshot(_providerId);
            _stored = _store.All(_providerId);
        }
        catch (Exception ex)
        {
            // The window still opens: a damaged reference or unwritable store
            // is a warning, not a reason to lose the screen.
            _snapshot = RegisterSnapshot.Empty;
            _stored = [];
            await Dialogs.WarnAsync(this, "The register and the rate models could not be read. " + ex.Message,
                "Batch Billing");
        }

        RefreshHomes();
        RefreshClients();

        // The staffing matrix has to be filled and wired before a model is
        // loaded into it — loading fires the matrix's own event, which
        // recalculates against its fields, and must already be bound.
        ShowModel(null);

        ReturnToBookmark();
    }

    /// <summary>
    /// Records provider, client and model so the window can reopen on the same place; the client
    /// and model are null when nothing is chosen.
    /// </summary>
    public string? Bookmark() =>
        BookmarkText.Write((ProviderKey, _providerId), (ClientKey, _clientId), (ModelKey, _editing?.ModelId));

    private void ReturnToBookmark()
    {
        // With no bookmark the window stays on its default state. If the bookmarked client is no
        // longer listed, the model part is not tried either.
        if (_at is null) return;

        var client = _clients.FirstOrDefault(r => r.Client.ClientId == BookmarkText.Value(_at, ClientKey));
        if (client is null) return;

        ClientsGrid.SelectedItem = client;

        // The model list is looked up only after selecting the client, because that selection is
        // what fills _models.
        var model = _models.FirstOrDefault(r => r.ModelId == BookmarkText.Value(_at, ModelKey));
        if (model is not null) ModelsGrid.SelectedItem = model;
    }

    // --- Lists -------------------------------------------------------------

    private void RefreshHomes()
    {
        var chosen = HomeFilter.SelectedItem as HomeChoice;

        var homes = new List<HomeChoice> { new(null, "(everyone)") };
        homes.AddRange(_snapshot.Homes.OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
            .Select(h => new HomeChoice(h.HomeId, h.Name)));

        // Setting ItemsSource and SelectedItem raises SelectionChanged; the flag keeps
        // OnHomeFilterChanged from refreshing clients in the middle of this rebuild.
        _loading = true;
        HomeFilter.ItemsSource = homes;
        // When the previously chosen home is gone after a reload, the filter falls back to
        // "(everyone)" at index 0 rather than to no selection, so the client list always has a
        // filter to read.
        HomeFilter.SelectedItem = homes.FirstOrDefault(c => c.Id == chosen?.Id) ?? homes[0];
        _loading = false;
    }

    private void RefreshClients()
    {
        // The current client is remembered so it can be reselected after the list is rebuilt and
        // the filter applied. Inactive clients are never listed.
        var keep = _clientId;
        var homeId = (HomeFilter.SelectedItem as HomeChoice)?.Id;

        _loading = true;
        _clients.Clear();

        // ToDictionary throws if two homes share a HomeId, so the snapshot must carry unique home
        // ids.
        var homeNames = _snapshot.Homes.ToDictionary(h => h.HomeId, h => h.Name);

        foreach (var c in _snapshot.Clients
            .Where(c => c.IsActive && (homeId is null || c.HomeId == homeId))
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // A client with no home, or whose home is missing from the snapshot, shows an empty
            // home name.
            var home = c.HomeId is not null && homeNames.TryGetValue(c.HomeId, out var n) ? n : string.Empty;
            // The version count includes archived models, since _stored holds every model kept for
            // the provider.
            var versions = _stored.Count(m => m.ClientId == c.ClientId);
            _clients.Add(new ClientRow(c, home, versions));
        }

        // Re-point the list at the same client.
        ClientsGrid.SelectedItem = _clients.FirstOrDefault(r => r.Client.ClientId == keep);

        // With no selection SelectionChanged never fires, so the model list
        // and the worksheet would keep the filter being READ, not the one
        // shown.
        _loading = false;
        if (ClientsGrid.SelectedItem is null)
        {
            Flush();
            _clientId = null;
            ShowModel(null);
            RefreshModels();
        }
    }

    private void RefreshModels()
    {
        var keep = _editing?.ModelId;

        _loading = true;
        _models.Clear();

        // Active models come before archived ones, and within each group the most recently updated
        // comes first.
        foreach (var m in _stored.Where(m => m.ClientId == _clientId)
            .OrderByDescending(m => m.IsActive).ThenByDescending(m => m.UpdatedUtc))
        {
            _models.Add(new ModelRow(m));
        }

        // Reselects the model being edited if it still belongs to this client; otherwise nothing
        // is selected.
        ModelsGrid.SelectedItem = _models.FirstOrDefault(r => r.ModelId == keep);
        _loading = false;

        EnableButtons();
    }

    private void EnableButtons()
    {
        NewModelButton.IsEnabled = _clientId is not null;
        CopyModelButton.IsEnabled = _editing is not null;
        ArchiveModelButton.IsEnabled = _editing is not null;
        DeleteModelButton.IsEnabled = _editing is not null;
        // An archived model offers to be restored instead of archived again.
        ArchiveModelButton.Content = _editing?.IsActive == false ? "Bring back" : "Archive";
        Sections.IsEnabled = _editing is not null;
        StaffingSheet.SetEditable(_editing is not null);
    }

    private void OnHomeFilterChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        RefreshClients();
    }

    private void OnClientSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;

        // Any pending edit is written before the client changes, because _editing is about to be
        // replaced and later saves would go to the new model.
        Flush();
        _clientId = (ClientsGrid.SelectedItem as ClientRow)?.Client.ClientId;

        RefreshModels();
        // The first row is the newest active model, given the order RefreshModels sorts by; with
        // no models the worksheet is cleared and locked.
        ShowModel(_models.FirstOrDefault()?.Model);
        if (_models.Count > 0) ModelsGrid.SelectedIndex = 0;
    }

    private void OnModelSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;

        Flush();
        ShowModel((ModelsGrid.SelectedItem as ModelRow)?.Model);
    }

    // --- The worksheet -----------------------------------------------------

    private void ShowModel(RateModel? model)
    {
        _editing = model;
        _pattern = model?.Staffing ?? new StaffingPattern();

        // A model wins over the framework currently selected in the register,
        // because what was built must come out the same on every machine.
        var found = model is null ? RateFrameworks.Default : RateFrameworks.Find(model.FrameworkKey);
        // An unknown framework key falls back to the default so the worksheet still fills; the
        // unmatched result is kept in found so the notice below can warn that the figures are not
        // to be relied on.
        _framework = found ?? RateFrameworks.Default;

        // Filling the fields raises change and selection events; the flag stops each one from
        // recalculating against a half-filled worksheet.
        _loading = true;

        StaffingSheet.Show(_pattern);

        // With no model the fields show the framework's own constants, so a fresh worksheet starts
        // from the calculator's assumptions rather than from blanks or zeros.
        var inputs = model?.Inputs ?? RateInputs.From(_framework.Constants);

        ModelName.Text = model?.Name ?? string.Empty;
        CountyBox.SelectedItem = inputs.CountyName;
        CapacityBox.Text = Whole(inputs.LicensedCapacity);

        DayRegularHours.Text = Plain(inputs.DayHours.RegularlyHome.HoursPerWeek);
        DayRegularResidents.Text = Whole(inputs.DayHours.RegularlyHome.ResidentsHomeInTheDay);
        DayUnexpectedDays.Text = Plain(inputs.DayHours.NotRegularlyHome.UnexpectedDaysPerYear);
        DayUnexpectedHours.Text = Plain(inputs.DayHours.NotRegularlyHome.HoursPerOccurrence);
        DayUnexpectedServiceDays.Text = Plain(inputs.DayHours.NotRegularlyHome.ServiceDaysPerYear);

        BaseWage.Text = Plain(inputs.BaseWage);
        Cwf.Text = AsPercent(inputs.CompetitiveWorkforceFactor);
        ReliefPercent.Text = AsPercent(inputs.ReliefPercent);
        OvernightWage.Text = Plain(inputs.OvernightWage);
        IndividualAsleepWage.Text = Plain(inputs.IndividualAsleepWage);
        IndividualRemoteHours.Text = Plain(inputs.IndividualRemoteHours);
        SupervisionWage.Text = Plain(inputs.SupervisionWage);
        SupervisionPercent.Text = AsPercent(inputs.SupervisionPercent);
        RnWage.Text = Plain(inputs.RegisteredNurseWage);
        LpnWage.Text = Plain(inputs.LicensedPracticalNurseWage);
        AwakeOvernight.IsChecked = inputs.RequiresAwakeOvernight;
        AwakeOvernightResidents.Text = Whole(inputs.ResidentsRequiringAwakeOvernight);
        FillAddOnChoices();
        // A stored add-on that matches no option gives -1, which leaves the box with no selection
        // instead of picking a wrong option.
        CustomizationBox.SelectedIndex = CustomizationIndex(inputs.CustomizationHourlyAddOn);

        TaxesPercent.Text = AsPercent(inputs.TaxesAndWorkersComp);
        BenefitsPercent.Text = AsPercent(inputs.OtherBenefits);
        // Same rule as the customization box: an exact decimal match or no selection.
        TransportBox.SelectedIndex = TransportIndex(inputs.TransportationAnnual);

        GaPercent.Text = AsPercent(inputs.GeneralAndAdministrative);
        ProgramSupportPercent.Text = AsPercent(inputs.ProgramSupport);
        UtilizationPercent.Text = AsPercent(inputs.UtilizationAndAbsence);
        ProgramSupportAnnual.Text = Plain(inputs.ProgramSupportAnnual);
        BudgetNeutrality.Text = Plain(inputs.BudgetNeutralityFactor);
        DaysPerYear.Text = Plain(inputs.DaysPerYear);

        _loading = false;
        EnableButtons();
        // Render runs only after the flag is cleared and every field is filled, so the breakdown
        // reflects the whole model. A null model renders nothing.
        Render(model?.Build());

        FrameworkText.Text = model is null ? string.Empty :
            found is null
                ? $"Built under \"{model.FrameworkKey}\" version {model.FrameworkVersion}, which this " +
                  "version of Batch Billing does not carry. The figures below are shown with Corporate Basic's steps " +
                  "and should not be trusted."
                : _framework.DisplayName + " — " + model.FrameworkVersion + " figures. Modelled, not authorised.";
    }

    /// <summary>
    /// Looks for an exact decimal match against the current framework's options; -1 when none
    /// matches, including when the list is empty.
    /// </summary>
    private int CustomizationIndex(decimal addOn)
    {
        var options = _framework.Constants.CustomizationOptions;
        for (var i = 0; i < options.Count; i++)
            if (options[i].HourlyAddOn == addOn) return i;
        return -1;
    }

    private int TransportIndex(decimal annual)
    {
        var options = _framework.Constants.TransportOptions;
        for (var i = 0; i < options.Count; i++)
            if (options[i].AnnualAmount == annual) return i;
        return -1;
    }

    private void OnFieldLeft(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Recalculate();
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) => Recalculate();
    private void OnToggled(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Recalculate();
}
