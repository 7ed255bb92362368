namespace BatchBilling.App;

/// <summary>A screen that was open when the program locked, and where it was (<see cref="BookmarkText"/>), to reopen it there.</summary>
public sealed record LockBookmark(LockScreen Screen, string? At);
