/*
 * Handles window and preview events: opening and closing call the window-size helpers, resizes in
 * the normal state record the last normal size, and the debounce tick reshapes the preview once;
 * the row predicates combine Passes with the Included flag.
 */
using System;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using BatchBilling.Data.Security;
using BatchBilling.Mapper;
using BatchBilling.Remit;

namespace BatchBilling.App;

public partial class MainWindow : Window
{
    private void OnWindowOpened(object? sender, EventArgs e)
    {
        ApplyWindowSize();
    }

    // Remember the size a user resized to, so restart restores the exact footprint.
    private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Sizes reported while maximized or minimized are skipped, so they never replace the last
        // normal size.
        if (WindowState == WindowState.Normal)
        {
            _lastNormalSize = e.NewSize;
        }
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        RememberWindowSize();
    }

    private void OnPreviewAreaSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        CapPreviewChrome(e.NewSize.Height);
    }

    private DataEncryptionKey? CurrentVaultKey()
    {
        // Returns null when no vault is set.
        return _vault?.Key;
    }

    private void OnFilterDebounceTick(object? sender, EventArgs e)
    {
        // Stopping first means each tick runs the shaping once; the timer fires again only after a
        // restart.
        _filterDebounce.Stop();
        ApplyPreviewShaping();
    }

    private bool PreviewRowFilter(object item)
    {
        // Items that are not a PreviewRow are rejected without calling Passes.
        return item is PreviewRow row && Passes(row);
    }

    private bool IsShownAndIncluded(PreviewRow row)
    {
        return Passes(row) && row.Included;
    }

    private bool IsHiddenAndIncluded(PreviewRow row)
    {
        return !Passes(row) && row.Included;
    }
}
