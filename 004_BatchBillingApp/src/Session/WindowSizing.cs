namespace BatchBilling.App.Session;

/// <summary>A window size in device-independent pixels.</summary>
public readonly record struct WindowBounds(double Width, double Height);

/// <summary>Works out how large the program's window should start.</summary>
/// <remarks>
/// Written out as plain arithmetic with no dependency on the window toolkit, so the window opens at a
/// <b>defined</b> size rather than one derived from its content each time.
/// </remarks>
public static class WindowSizing
{
    /// <summary>Narrowest the window may open at, device-independent pixels.</summary>
    public const double MinimumWidth = 720;

    /// <summary>Shortest the window may open at, device-independent pixels.</summary>
    public const double MinimumHeight = 560;

    /// <summary>Largest a DEFAULT size is allowed to be, width.</summary>
    /// <remarks>
    /// A preference for large monitors. NOT a cap on a size the user has already chosen and the program has
    /// remembered - see <see cref="Restore"/>.
    /// </remarks>
    private const double PreferredMaximumWidth = 1180;

    /// <summary>Largest a DEFAULT size is allowed to be, height. See <see cref="PreferredMaximumWidth"/>.</summary>
    private const double PreferredMaximumHeight = 900;

    /// <summary>Fraction of the display's usable area a default window occupies.</summary>
    private const double ShareOfWorkingArea = 0.85;

    /// <summary>The size a first run should open at, before any remembered size applies.</summary>
    /// <remarks>
    /// A share of the working area, kept between the minimum size and the preferred maximum size.
    /// </remarks>
    public static WindowBounds Default(double workingWidth, double workingHeight) =>
        new(
            Clamp(workingWidth * ShareOfWorkingArea, MinimumWidth, PreferredMaximumWidth),
            Clamp(workingHeight * ShareOfWorkingArea, MinimumHeight, PreferredMaximumHeight));

    /// <summary>Decides whether a remembered size may be reopened at, and what.</summary>
    /// <remarks>
    /// Returns <c>null</c> when there is nothing usable to restore - nothing stored, a corrupt or
    /// non-finite value, a size below the minimum, or a size that no longer fits the available area
    /// (a display that has been unplugged). The caller then falls back to <see cref="Default"/>.
    /// <b>No upper preference cap, by design</b>: a size the user resized near to the full working area
    /// is their choice and is remembered.
    /// </remarks>
    public static WindowBounds? Restore(double? storedWidth, double? storedHeight, double workingWidth, double workingHeight)
    {
        // Both values must be present and finite and positive; a stored zero or NaN is treated the
        // same as nothing stored.
        if (storedWidth is not { } width || storedHeight is not { } height ||
            !IsUsable(width) || !IsUsable(height))
        {
            return null;
        }

        // A remembered size below the minimum is discarded rather than enlarged, so the caller's
        // default applies instead.
        if (width < MinimumWidth || height < MinimumHeight)
        {
            return null;
        }

        // A size larger than the current working area, for example 1900 wide on a 1280-wide
        // display, means the display has changed; falling back avoids opening partly off screen.
        if (width > workingWidth || height > workingHeight)
        {
            return null;
        }

        return new WindowBounds(width, height);
    }

    /// <summary>
    /// NaN fails every comparison, so it is rejected explicitly before the range checks run.
    /// </summary>
    private static bool IsUsable(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;

    /// <summary>
    /// Min is checked first, so if min ever exceeded max the result would be min. On a 1000x600
    /// working area, Default gives 850 clamped up to 720? No: 850 stays 850, and 510 is raised to
    /// 560.
    /// </summary>
    private static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
}
