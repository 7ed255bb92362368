using BatchBilling.App.Update;

namespace BatchBilling.App;

/// <summary>
/// What the "What's new" window needs to show, gathered in one place.
///
/// It holds the running version, the notes bundled with it, and, when an
/// update is waiting, that version too.
///
/// AvailableVersion is the version of that waiting update, or null when
/// there is none.
/// </summary>
public sealed record WhatsNewFacts(
    string Version,
    ReleaseNotes Notes,
    string? AvailableVersion = null);
