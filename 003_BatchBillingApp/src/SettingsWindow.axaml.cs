using Avalonia.Controls;
using Avalonia.Interactivity;
using BatchBilling.App.Session;
using BatchBilling.Data;

namespace BatchBilling.App;

/// <summary>
/// What this computer keeps about where things are: the records' database, the import map, the
/// folder claim files go to, and how early an agreement that is running out is warned about.
/// Saving closes with true, and the owner then opens the records again.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly DatabaseSettingsStore _store;
    private readonly DatabaseSettings _loaded = new();
    private string? _mapPath;

    public SettingsWindow(DatabaseSettingsStore? store = null)
    {
        InitializeComponent();
        _store = store ?? new DatabaseSettingsStore();

        try
        {
            _loaded = _store.Load();
            CurrentText.Text = "In use: " + _loaded.Describe();
        }
        catch (Exception ex)
        {
            // An unreadable file is said, and the form starts from the defaults so it can be set again.
            CurrentText.Text = ex.Message;
        }

        SqlServerRadio.IsChecked = _loaded.Provider == DatabaseProvider.SqlServer;
        SqliteRadio.IsChecked = !SqlServerRadio.IsChecked;
        FileBox.Text = _loaded.FilePath;
        FileBox.Watermark = DatabaseSettings.DefaultFile;
        ServerBox.Text = _loaded.Server;
        DatabaseBox.Text = _loaded.Database;
        UserBox.Text = _loaded.UserId;
        PasswordBox.Text = _loaded.Password;
        ShowDatabaseKind();

        var settings = AppSettings.Load();
        _mapPath = settings.MapPath;
        ShowMap();
        OutputFolderBox.Text = settings.OutputDirectory;
        WarningDaysBox.Value = settings.AgreementWarningDays;
    }

    private void OnDatabaseKindChanged(object? sender, RoutedEventArgs e) => ShowDatabaseKind();

    private void ShowDatabaseKind()
    {
        SqlitePanel.IsVisible = SqlServerRadio.IsChecked != true;
        ServerPanel.IsVisible = SqlServerRadio.IsChecked == true;
    }

    private void ShowMap() =>
        MapText.Text = string.IsNullOrWhiteSpace(_mapPath) ? "The standard map." : _mapPath;

    /// <summary>The designer starts from the map in use, or the standard one when none is chosen.</summary>
    private async void OnDesignMap(object? sender, RoutedEventArgs e)
    {
        var current = string.IsNullOrWhiteSpace(_mapPath) ? StandardMap.Ensure() : _mapPath;
        if (current is null)
        {
            await Dialogs.WarnAsync(this, "There is no import map to start from: the standard map is missing from this installation.");
            return;
        }

        MapDesignerWindow designer;
        try
        {
            designer = new MapDesignerWindow(BatchSession.LoadMapping(current), Blank(OutputFolderBox.Text));
        }
        catch (Exception ex)
        {
            await Dialogs.WarnAsync(this, $"The import map {current} could not be read. {ex.Message}");
            return;
        }

        if (!await designer.ShowTracked<bool>(this) || designer.SavedPath is null) return;
        _mapPath = designer.SavedPath;
        ShowMap();
    }

    private async void OnChooseOutput(object? sender, RoutedEventArgs e)
    {
        var folder = await FileDialogs.FolderAsync(this, "Choose where claim files should go", Blank(OutputFolderBox.Text));
        if (folder is not null) OutputFolderBox.Text = folder;
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        var database = new DatabaseSettings
        {
            Provider = SqlServerRadio.IsChecked == true ? DatabaseProvider.SqlServer : DatabaseProvider.Sqlite,
            FilePath = Blank(FileBox.Text),
            Server = Blank(ServerBox.Text),
            Database = Blank(DatabaseBox.Text),
            UserId = Blank(UserBox.Text),
            Password = string.IsNullOrEmpty(PasswordBox.Text) ? null : PasswordBox.Text,
            // Not offered here (see DatabaseSettings), so whatever the file held is kept.
            TrustServerCertificate = _loaded.TrustServerCertificate
        };

        // Incomplete settings are refused here rather than found by the first query.
        if (database.WhatIsMissing() is { } missing)
        {
            Problem(missing);
            return;
        }

        try
        {
            _store.Save(database);
        }
        catch (Exception ex)
        {
            Problem($"The database settings could not be saved to {_store.FilePath}. {ex.Message}");
            return;
        }

        var settings = AppSettings.Load();
        settings.MapPath = _mapPath;
        settings.OutputDirectory = Blank(OutputFolderBox.Text);
        settings.AgreementWarningDays = (int)(WarningDaysBox.Value ?? settings.AgreementWarningDays);
        settings.Save();

        Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    private void Problem(string message)
    {
        ProblemText.Text = message;
        ProblemText.IsVisible = true;
    }

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
