namespace BatchBilling.Mapper.Preview;

/// Rejoins a line's modifier columns for display.
public static class ModifierText
{
    /// <summary>
    /// Null gives an empty string; blank entries are dropped and the rest are trimmed and joined
    /// with single spaces.
    /// </summary>
    public static string Of(IReadOnlyList<string>? modifiers)
        => modifiers is null
            ? string.Empty
            : string.Join(' ', modifiers.Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()));
}
