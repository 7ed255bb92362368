using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace BatchBilling.App;

/// <summary>The open, save and folder pickers, over the owner window's StorageProvider, answering in local paths.</summary>
public static class FileDialogs
{
    public static readonly FilePickerFileType Workbooks = new("Excel workbooks") { Patterns = ["*.xlsx", "*.xlsm"] };
    public static readonly FilePickerFileType ImportMaps = new("Import maps") { Patterns = ["*.json"] };
    public static readonly FilePickerFileType Remittances = new("Remittance advices (835, PDF)") { Patterns = ["*.835", "*.edi", "*.x12", "*.txt", "*.pdf"] };
    public static readonly FilePickerFileType AllFiles = new("All files") { Patterns = ["*"] };

    /// <summary>One file, or null when nothing was chosen.</summary>
    public static async Task<string?> OpenAsync(Window owner, string title, IReadOnlyList<FilePickerFileType> types, string? folder = null)
    {
        var chosen = await OpenAsync(owner, title, types, folder, many: false);
        return chosen.Count > 0 ? chosen[0] : null;
    }

    /// <summary>The files chosen; empty when none were.</summary>
    public static Task<IReadOnlyList<string>> OpenManyAsync(Window owner, string title, IReadOnlyList<FilePickerFileType> types, string? folder = null) =>
        OpenAsync(owner, title, types, folder, many: true);

    /// <summary>Where to save, or null when cancelled.</summary>
    public static async Task<string?> SaveAsync(Window owner, string title, string suggestedName, IReadOnlyList<FilePickerFileType> types, string? folder = null)
    {
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            FileTypeChoices = types,
            ShowOverwritePrompt = true,
            SuggestedStartLocation = await StartAt(owner, folder),
        });
        return file?.TryGetLocalPath();
    }

    /// <summary>A folder, or null when cancelled.</summary>
    public static async Task<string?> FolderAsync(Window owner, string title, string? folder)
    {
        var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await StartAt(owner, folder),
        });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    private static async Task<IReadOnlyList<string>> OpenAsync(Window owner, string title, IReadOnlyList<FilePickerFileType> types, string? folder, bool many)
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = many,
            FileTypeFilter = types,
            SuggestedStartLocation = await StartAt(owner, folder),
        });
        // A file with no local path (a portal or a phone) cannot be read by path, so it is left out.
        return [.. files.Select(f => f.TryGetLocalPath()).OfType<string>()];
    }

    /// <summary>The folder to start in, when it is given and still there.</summary>
    private static async Task<IStorageFolder?> StartAt(Window owner, string? folder) =>
        string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)
            ? null
            : await owner.StorageProvider.TryGetFolderFromPathAsync(folder);
}
