using Avalonia.Controls;

namespace BatchBilling.App;

/// <summary>
/// Tracks which lock screen each open window belongs to (so the lock machinery can re-open the
/// right one) and shows every modal window through one place: register, install the lock cover and
/// inactivity watch, show modal, await the result — no call site repeats that sequence.
/// </summary>
static class Screens
{
    private static readonly System.Collections.Generic.Dictionary<Window, LockScreen> Kinds = new();

    /// <summary>The lock screen <paramref name="window"/> is registered as, if any.</summary>
    internal static LockScreen? KindOf(Window window) =>
        Kinds.TryGetValue(window, out var kind) ? kind : null;

    internal static async System.Threading.Tasks.Task ShowTracked(this Window window, Window owner, LockScreen? screen = null)
    {
        // Registration runs before showing, so the cover and watch are in place when the window
        // first appears.
        Register(window, screen);
        await window.ShowDialog(owner);
    }

    internal static async System.Threading.Tasks.Task<T> ShowTracked<T>(this Window window, Window owner, LockScreen? screen = null)
    {
        Register(window, screen);
        return await window.ShowDialog<T>(owner);
    }

    internal static void ShowTracked(this Window window)
    {
        Register(window, null);
        window.Show();
    }

    private static void Register(Window window, LockScreen? screen)
    {
        // Only windows given a lock screen are kept in Kinds; others still get the cover and watch
        // below.
        if (screen is { } kind)
        {
            // Indexer rather than Add, so registering the same window twice overwrites instead of
            // throwing.
            Kinds[window] = kind;

            // Removes the entry when the window closes, so Kinds never keeps closed windows alive;
            // the handler also detaches itself.
            void OnClosed(object? sender, System.EventArgs e)
            {
                window.Closed -= OnClosed;
                Kinds.Remove(window);
            }

            window.Closed += OnClosed;
        }

        WindowCover.Install(window);
        OperatorActivity.Watch(window);
    }
}
