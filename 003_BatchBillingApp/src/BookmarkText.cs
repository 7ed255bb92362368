using System.Globalization;

namespace BatchBilling.App;

/// <summary>
/// A screen's place as one line of text: <c>key=value</c> pairs joined by '&amp;', each part escaped;
/// a key with a null value is written bare.
/// </summary>
public static class BookmarkText
{
    public static string Write(params (string Key, string? Value)[] parts) =>
        string.Join("&", parts.Select(p => p.Value is null
            ? Uri.EscapeDataString(p.Key)
            : Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

    /// <summary>The value written under <paramref name="key"/>; null when there is none.</summary>
    public static string? Value(string? at, string key)
    {
        if (string.IsNullOrEmpty(at)) return null;
        foreach (var part in at.Split('&'))
        {
            var equals = part.IndexOf('=');
            if (equals > 0 && Uri.UnescapeDataString(part[..equals]) == key)
                return Uri.UnescapeDataString(part[(equals + 1)..]);
        }
        return null;
    }

    /// <summary>The whole number written under <paramref name="key"/>, or <paramref name="fallback"/>.</summary>
    public static int Number(string? at, string key, int fallback) =>
        int.TryParse(Value(at, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : fallback;
}
