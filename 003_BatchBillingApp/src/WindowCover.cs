/*
 * Wraps each window's content in a panel that stacks the original content under a hidden, opaque
 * cover, then shows or hides that cover on request. A static map ties each wrapped window to its
 * content and cover, so Install must run before Raise or Lower; both quietly do nothing for a
 * window that isn't in the map. Raising the cover also disables the content, and lowering it
 * enables the content again. Every cover's button reports through one static event, and closing a
 * window drops its entry.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BatchBilling.App;

/// <summary>
/// Pins a lock cover over a top-level window. One cover is installed per
/// window; it then sits hidden and is raised and lowered. The window's
/// content becomes a child of the host, kept behind the cover so the
/// behind-content is disabled for as long as the cover is up.
/// </summary>
internal static class WindowCover
{
    /// <summary>
    /// Keyed by window instance. An entry is removed only by the Closed handler that Install
    /// attaches, so a window that never closes stays referenced here.
    /// </summary>
    private static readonly Dictionary<Window, Sheet> Installed = new();

    /// <summary>
    /// Raised when someone presses the cover's own button.
    /// </summary>
    internal static event Action? RetryRequested;

    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(0x9F, 0xB3, 0xC8));

    /// <summary>Wraps the window's content in a host that can carry a cover. Idempotent.</summary>
    internal static void Install(Window window)
    {
        // Exempt windows are never wrapped, so Raise, Lower and IsCovered treat them as
        // uninstalled.
        if (window is ILockExempt) return;

        if (Installed.ContainsKey(window)) return;

        // Content that isn't a Control, such as a string, is wrapped in a ContentControl so it can
        // be a panel child. Null content becomes an empty ContentControl.
        var content = window.Content as Control ?? new ContentControl { Content = window.Content };
        var cover = Build();

        // The window lets go of the control first, because a control can have only one visual
        // parent.
        window.Content = null;
        var host = new Panel();
        host.Children.Add(content);
        // Added after the content, so the Panel draws the cover on top of it.
        host.Children.Add(cover);
        window.Content = host;

        Installed[window] = new Sheet(content, cover);

        void OnClosed(object? sender, EventArgs e)
        {
            // The handler removes itself, so the closure that captures the window is not kept by
            // the event.
            window.Closed -= OnClosed;
            Installed.Remove(window);
        }

        window.Closed += OnClosed;
    }

    internal static void Raise(Window window) => Set(window, covered: true);
    internal static void Lower(Window window) => Set(window, covered: false);

    internal static bool IsCovered(Window window) =>
        Installed.TryGetValue(window, out var sheet) && sheet.Cover.IsVisible;

    private static void Set(Window window, bool covered)
    {
        // Windows that were never installed or are exempt are ignored.
        if (!Installed.TryGetValue(window, out var sheet)) return;
        sheet.Cover.IsVisible = covered;
        // Disabling the content keeps input and focus off the controls under the cover, beyond
        // just hiding them.
        sheet.Content.IsEnabled = !covered;
    }

    private static Border Build()
    {
        var retry = new Button
        {
            Content = "Enter the passphrase",
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(18, 6),
            Margin = new Thickness(0, 6, 0, 0),
        };
        retry.Click += OnRetry;
        AutomationProperties.SetAutomationId(retry, "LockCoverRetry");

        // Starts hidden and uses a fully opaque background, so nothing underneath shows through
        // while raised.
        var cover = new Border
        {
            IsVisible = false,
            Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x33), 1),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 460,
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Batch Billing",
                        FontSize = 22,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = "Locked",
                        FontSize = 16,
                        Foreground = Muted,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = "This computer was left for a while. Nothing has been closed and nothing " +
                               "you had typed has been lost — enter the passphrase to carry on exactly where " +
                               "you left off.",
                        Foreground = Muted,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        TextAlignment = Avalonia.Media.TextAlignment.Center,
                    },
                    retry,
                },
            },
        };

        AutomationProperties.SetAutomationId(cover, "LockCover");
        return cover;
    }

    /// <summary>
    /// All covers share this handler, so subscribers are not told which window's button was
    /// pressed.
    /// </summary>
    private static void OnRetry(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        RetryRequested?.Invoke();

    private sealed record Sheet(Control Content, Border Cover);
}
