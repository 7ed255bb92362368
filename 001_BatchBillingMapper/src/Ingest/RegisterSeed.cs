/*
 * Holds the homes, clients, agreements and billing lines read from a register workbook, along with
 * any notes from the read. It also counts those records and describes them as a short English
 * phrase.
 */
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.Mapper.Ingest;

/// <summary>
/// A register workbook's billing register, read out as records.
/// </summary>
public sealed record RegisterSeed(
    IReadOnlyList<Home> Homes,
    IReadOnlyList<RegisteredClient> Clients,
    IReadOnlyList<ServiceAgreement> Agreements,
    IReadOnlyList<BillingLine> Lines,
    IReadOnlyList<string> Notes)
{
    public static readonly RegisterSeed Empty = new(
        Array.Empty<Home>(),
        Array.Empty<RegisteredClient>(),
        Array.Empty<ServiceAgreement>(),
        Array.Empty<BillingLine>(),
        Array.Empty<string>());

    /// <summary>
    /// Notes are not counted, so a seed that carries only notes still reports IsEmpty and "nothing
    /// new".
    /// </summary>
    public int Total => Homes.Count + Clients.Count + Agreements.Count + Lines.Count;

    public bool IsEmpty => Total == 0;

    public string Summary()
    {
        if (IsEmpty) return "nothing new";

        var parts = new List<string>(4);
        void Part(int count, string one, string many)
        {
            if (count > 0) parts.Add($"{count} {(count == 1 ? one : many)}");
        }

        Part(Homes.Count,      "home",              "homes");
        Part(Clients.Count,    "client",            "clients");
        Part(Agreements.Count, "service agreement", "service agreements");
        Part(Lines.Count,      "billing line",      "billing lines");

        // With 2 homes, no clients and 1 service agreement, the result is "2 homes and 1 service
        // agreement"; any earlier parts are joined with commas.
        return parts.Count == 1
            ? parts[0]
            : $"{string.Join(", ", parts.Take(parts.Count - 1))} and {parts[^1]}";
    }
}
