using System;
using System.Collections.Generic;
using System.Linq;
namespace BatchBilling.Remit.X12;
/// <summary>
/// An ordered multiset keyed by (for example) adjustment reason code.
/// The <see cref="Get"/> lookup returns the first occurrence.
/// <see cref="All"/> preserves every occurrence for callers that care,
/// reached through an explicit name.
/// </summary>
public sealed class Bucket<T>
{
    /// <summary>
    /// Ordinal comparison keeps keys case-sensitive, so "co" and "CO" are distinct, matching how
    /// the code tables are keyed.
    /// </summary>
    private readonly Dictionary<string, T> _first = new Dictionary<string, T>(StringComparer.Ordinal);
    private readonly List<KeyValuePair<string, T>> _all = new List<KeyValuePair<string, T>>();
    public IReadOnlyList<KeyValuePair<string, T>> All => _all;
    public void Add(string key,T value)
    {
        _all.Add(new KeyValuePair<string, T>(key, value));
        // TryAdd leaves an existing entry alone, so a repeated key keeps its first value while
        // _all still records every occurrence in arrival order.
        _first.TryAdd(key, value);
    }
    public T Get(string key, T fallback = default)
    {
        return _first.TryGetValue(key, out var v) ? v : fallback;
    }
    public bool Has(string key)
    {
        return _first.ContainsKey(key);
    }
    public IEnumerable<T> AllFor(string key)
    {
        return _all.Where(pair => string.Equals(pair.Key, key, StringComparison.Ordinal)).Select(pair => pair.Value);
    }
}
