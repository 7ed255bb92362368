using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BatchBilling.App.Support;

namespace BatchBilling.App;

/// <summary>
/// Reports operator input to the idle watchdog: it attaches to every open window
/// and reports key-down, pointer-down and pointer-move — the idle clock restarts on any of those. It watches the
/// windows, never touches a control, so it changes nothing else.
/// </summary>
internal static class OperatorActivity
{
	/// <summary>
	/// The windows activity is reported for.
	/// </summary>
	private static readonly List<Window> Watched = new();

	/// <summary>
	/// Set while the app is locked. While it is set, no
	/// keystroke or pointer input is reported.
	/// </summary>
	internal static bool IsLocked { get; private set; }

	internal static event Action Happened;

	internal static void Watch(Window window)
	{
		// Watching the same window twice would attach a second set of handlers and report each
		// input twice, so a repeat call is skipped.
		if (Watched.Contains(window))
			return;
		Watched.Add(window);
		// Tunnel routing delivers the event on its way down from the window, so input counts even
		// when a control inside marks it handled and stops it bubbling.
		window.AddHandler(InputElement.KeyDownEvent, OnInput, RoutingStrategies.Tunnel);
		window.AddHandler(InputElement.PointerPressedEvent, OnInput, RoutingStrategies.Tunnel);
		window.AddHandler(InputElement.PointerMovedEvent, OnInput, RoutingStrategies.Tunnel);
		// The local function captures this window, so each watched window gets its own Closed
		// handler and removes only its own handlers.
		void OnClosed(object sender, EventArgs e)
		{
			window.Closed -= OnClosed;
			window.RemoveHandler(InputElement.KeyDownEvent, OnInput);
			window.RemoveHandler(InputElement.PointerPressedEvent, OnInput);
			window.RemoveHandler(InputElement.PointerMovedEvent, OnInput);
			Watched.Remove(window);
		}
		window.Closed += OnClosed;
	}

	/// <summary>
	/// The bookmark of every open window naming a lockable
	/// screen, on the UI thread.
	/// </summary>
	internal static IReadOnlyList<LockBookmark> Bookmarks()
	{
		var bookmarks = new List<LockBookmark>();
		// The copy lets a window close during the loop without the removal breaking the
		// enumeration.
		foreach (var window in Watched.ToList())
		{
			if (Screens.KindOf(window) is not LockScreen kind)
				continue;
			string bookmark = null;
			try
			{
				bookmark = (window as ILockBookmarkable)?.Bookmark();
			}
			catch (Exception ex)
			{
				SupportLog.Failure($"bookmarking {kind}", ex);
			}
			// A bookmark that failed or that the window cannot supply is still recorded as null,
			// so the screen is listed without a bookmark.
			bookmarks.Add(new LockBookmark(kind, bookmark));
		}
		return bookmarks;
	}

	/// <summary>
	/// Every kind of lockable screen one of the watched windows is showing.
	/// </summary>
	internal static IReadOnlySet<LockScreen> OpenScreens() =>
		Watched.Select(Screens.KindOf)
			.OfType<LockScreen>()
			.ToHashSet();

	/// <summary>The window that had focus when the lock fell — restored after an unlock.</summary>
	private static Avalonia.Controls.Window _wasActive;

	/// <summary>The window that had focus when the lock fell, if it was one of ours.</summary>
	internal static Avalonia.Controls.Window Frontmost() => _wasActive;

	/// <summary>
	/// Covers every open window, remembering the one that had focus.
	/// </summary>
	internal static void CoverAll()
	{
		// When no watched window is active, this is null and no focus is restored after the
		// unlock.
		_wasActive = Watched.FirstOrDefault(w => w.IsActive);
		foreach (var window in Watched.ToList())
		{
			try { WindowCover.Raise(window); }
			catch (Exception ex) { SupportLog.Failure("covering a window on lock", ex); }
		}
	}

	/// <summary>
	/// Lifts every cover, then restores focus to the window that had it
	/// when the lock fell.
	/// </summary>
	internal static void UncoverAll()
	{
		foreach (var window in Watched.ToList())
		{
			try { WindowCover.Lower(window); }
			catch (Exception ex) { SupportLog.Failure("uncovering a window after an unlock", ex); }
		}
		// The remembered window is cleared before activating it, so a second unlock finds nothing
		// left to refocus.
		var focused = _wasActive;
		_wasActive = null;
		// A window that closed while the app was locked has left Watched and is not activated
		// again.
		try { if (focused is not null && Watched.Contains(focused)) focused.Activate(); }
		catch (Exception ex) { SupportLog.Failure("restoring focus after an unlock", ex); }
	}

	/// <summary>Marks the app locked; cleared by <see cref="MarkUnlocked"/>.</summary>
	internal static void MarkLocked() => IsLocked = true;

	/// <summary>Clears the locked mark once the lock has cleared.</summary>
	internal static void MarkUnlocked() => IsLocked = false;

	private static void OnInput(object sender, RoutedEventArgs e)
	{
		// While the app is locked, the idle clock is not restarted by input.
		if (IsLocked)
			return;
		Happened?.Invoke();
	}
}
