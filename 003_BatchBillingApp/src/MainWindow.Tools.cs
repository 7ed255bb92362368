using Avalonia.Controls;
using Avalonia.Interactivity;
using BatchBilling.App.Session;

namespace BatchBilling.App;

/// <summary>The Tools menu's screens: clients and agreements, the rate builder, remittances and settings.</summary>
public partial class MainWindow : Window
{
    private async void OnOpenRegister(object? sender, RoutedEventArgs e) =>
        await OpenRegisterAsync();

    /// <summary>
    /// The register of one provider's homes, clients, agreements and lines. <paramref name="at"/> is
    /// the screen's bookmark when it is reopened after an unlock, and names the provider it showed.
    /// </summary>
    private async Task OpenRegisterAsync(string? at = null)
    {
        if (_records.Register is not { } register)
        {
            await RecordsUnreachableAsync("the clients and agreements");
            return;
        }

        if (await RecordsProviderAsync(BookmarkText.Value(at, RegisterWindow.ProviderKey)) is not { } providerId) return;

        // The imported rows let the register offer the workbook's clients.
        var window = new RegisterWindow(register, providerId, _session.Rows, _session.WorkbookName ?? string.Empty,
            DateOnly.FromDateTime(DateTime.Today), at);
        await window.ShowTracked(this, LockScreen.Register);
    }

    private async void OnOpenRateBuilder(object? sender, RoutedEventArgs e) =>
        await OpenRateBuilderAsync();

    private async Task OpenRateBuilderAsync(string? at = null)
    {
        if (_records.Register is not { } register || _records.RateModels is not { } models)
        {
            await RecordsUnreachableAsync("the rate models");
            return;
        }

        if (await RecordsProviderAsync(BookmarkText.Value(at, RateWindow.ProviderKey)) is not { } providerId) return;

        await new RateWindow(register, models, providerId, at).ShowTracked(this, LockScreen.RateBuilder);
    }

    private async void OnOpenRemittances(object? sender, RoutedEventArgs e)
    {
        // The spreadsheet goes where the claim files go, unless the window is told otherwise.
        var folder = string.IsNullOrWhiteSpace(OutputBox.Text) ? AppSettings.Load().OutputDirectory : OutputBox.Text;
        var window = new RemitWindow(folder ?? string.Empty, RunningVersion);
        await window.ShowTracked(this, LockScreen.Remittances);
    }

    private async void OnOpenSettings(object? sender, RoutedEventArgs e) =>
        await OpenSettingsAsync();

    private async Task OpenSettingsAsync()
    {
        var window = new SettingsWindow();
        if (!await window.ShowTracked<bool>(this, LockScreen.Settings)) return;

        OutputBox.Text = AppSettings.Load().OutputDirectory;
        UpdateOutputActions();
        ShowSetup();
        ReopenRecords();
    }

    /// <summary>Opens the records again, on whatever database Settings now names.</summary>
    private void ReopenRecords()
    {
        _records = RecordStores.Open(key: CurrentVaultKey);
        _numbers = _records.Numbers;
        _history = _records.History;
        UpdateGateState();
    }

    /// <summary>
    /// Whose records to open: the one a bookmark names, the only provider, or the one chosen when
    /// this computer bills for several. Null when there is none, or the choice was cancelled.
    /// </summary>
    private async Task<string?> RecordsProviderAsync(string? bookmarked)
    {
        if (bookmarked is not null) return bookmarked;
        return (await ChooseProviderAsync(ProviderPurpose.Records, "there are no records to open"))?.SubmitterId;
    }

    private Task RecordsUnreachableAsync(string what) =>
        Dialogs.WarnAsync(this, $"The records at {_records.Settings.Describe()} cannot be reached, so {what} cannot be opened. " +
            "Check the connection in Settings." + (_records.Problem is { } problem ? Environment.NewLine + Environment.NewLine + problem : string.Empty));
}
