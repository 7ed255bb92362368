namespace BatchBilling.Remit.Findings;

/// <summary>
/// One observation about a remittance file — a conformance problem, a reconciliation mismatch,
/// a condition to review. One engine produces these for validation, audit, and conversion alike;
/// the three commands only decide which ones they print and whether to stop.
/// </summary>
public sealed record Finding(Severity Severity, string Code, string Message,
    string File = "", string Transaction = "", string Location = "", string Tag = "",
    string Detail = "")
{
    /// <summary>A one-line rendering for a log: severity, code, where, and the message.</summary>
    public string LogText()
    {
        // Empty fields are left out of the location, and File and Detail never appear in the log
        // line.
        string where = string.Join(' ', new[] { Transaction, Location, Tag }.Where(x => !string.IsNullOrEmpty(x)));
        return where.Length != 0
            ? $"[{Label(Severity)}] {Code} ({where}): {Message}"
            : $"[{Label(Severity)}] {Code}: {Message}";
    }

    /// <summary>
    /// Any severity other than Error or Warning is labelled info.
    /// </summary>
    public static string Label(Severity severity) => severity switch
    {
        Severity.Error => "error",
        Severity.Warning => "warning",
        _ => "info",
    };
}
