using System.Collections;

namespace BatchBilling.Remit.Findings;

/// <summary>
/// An append-only log of findings. Validation, the reconciliation audit, and the conversions all
/// report through one of these so they count, colour, and render problems the same way.
/// </summary>
public sealed class FindingList : IEnumerable<Finding>
{
    private readonly List<Finding> _items = [];

    public IReadOnlyList<Finding> Items => _items;
    public int Count => _items.Count;

    /// <summary>
    /// Returns the same finding it stored, so a caller can raise and keep it in one step.
    /// </summary>
    public Finding Add(Finding finding)
    {
        _items.Add(finding);
        return finding;
    }

    public Finding Error(string code, string message, string file = "", string transaction = "",
        string location = "", string tag = "", string detail = "")
        => Add(new Finding(Severity.Error, code, message, file, transaction, location, tag, detail));

    public Finding Warning(string code, string message, string file = "", string transaction = "",
        string location = "", string tag = "", string detail = "")
        => Add(new Finding(Severity.Warning, code, message, file, transaction, location, tag, detail));

    public Finding Info(string code, string message, string file = "", string transaction = "",
        string location = "", string tag = "", string detail = "")
        => Add(new Finding(Severity.Info, code, message, file, transaction, location, tag, detail));

    /// <summary>
    /// Appends the other list's findings after this list's own, in their raised order, and leaves
    /// the other list unchanged.
    /// </summary>
    public void Extend(FindingList other) => _items.AddRange(other._items);

    /// <summary>
    /// Returns a fresh list, so later additions do not show up in it.
    /// </summary>
    public IReadOnlyList<Finding> OfSeverity(Severity severity)
        => _items.Where(f => f.Severity == severity).ToList();

    public int CountOf(Severity severity) => _items.Count(f => f.Severity == severity);

    /// <summary>The code of every finding, in the order raised.</summary>
    public IReadOnlyList<string> Codes() => _items.Select(f => f.Code).ToList();

    /// <summary>Errors first, then warnings, then information. Stable within a tier.</summary>
    public IReadOnlyList<Finding> InSheetOrder()
        => _items.OrderBy(f => f.Severity switch
        {
            Severity.Error => 0,
            Severity.Warning => 1,
            _ => 2,
        }).ToList();

    /// <summary>
    /// Enumerates the live list, so adding a finding mid-enumeration throws.
    /// </summary>
    public IEnumerator<Finding> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
