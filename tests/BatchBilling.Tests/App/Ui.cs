using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

namespace BatchBilling.Tests.App;

/// <summary>What the screen tests do as a person would: click, pick a menu item, and wait while the UI thread works.</summary>
internal static class Ui
{
    /// <summary>Raises a button's or menu item's click, then lets the UI thread run what it started.</summary>
    public static void Click(Control control)
    {
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The menu item of <paramref name="window"/> with that header.</summary>
    public static MenuItem Menu(Window window, string header) =>
        window.GetLogicalDescendants().OfType<MenuItem>().Single(m => m.Header as string == header);

    public static void Until(Func<bool> done, int seconds = 30) => Until(() => done() ? string.Empty : null, seconds);

    /// <summary>Runs the UI thread's jobs until <paramref name="found"/> gives something, for up to <paramref name="seconds"/>.</summary>
    public static T Until<T>(Func<T?> found, int seconds = 30) where T : class
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (found() is { } value) return value;
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(10);
        }
    }
}

/// <summary>The program's own files a test changes, put back as they were (removed where there were none) on Dispose.</summary>
internal sealed class KeptFiles(params string[] paths) : IDisposable
{
    /// <summary>The program's settings file (AppSettings keeps it in the user's folder).</summary>
    public static readonly string AppSettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BatchBilling", "settings.json");

    private readonly Dictionary<string, byte[]?> _held =
        paths.Distinct().ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);

    /// <summary>Whether <paramref name="path"/> was there when it was kept.</summary>
    public bool Held(string path) => _held[path] is not null;

    public void Dispose()
    {
        foreach (var (path, bytes) in _held)
            if (bytes is not null) File.WriteAllBytes(path, bytes);
            else if (File.Exists(path)) File.Delete(path);
    }
}
