using System.Globalization;

namespace BatchBilling.Mapper.Ingest;

public sealed record DaysToAdd(ImportRow Template, DateOnly From, DateOnly To, int? Units = null, decimal? Charge = null)
{
    public int Days => To.DayNumber - From.DayNumber + 1;
}

public sealed record AddedDays(
    IReadOnlyList<ImportRow> Rows,
    IReadOnlyDictionary<int, string> Descriptions,
    IReadOnlyList<SkippedDay> Skipped,
    string? Problem = null)
{
    public static AddedDays Refused(string problem) => new AddedDays(
        Array.Empty<ImportRow>(),
        new Dictionary<int, string>(),
        Array.Empty<SkippedDay>(),
        problem);

    public int Count => Rows.Count;
    public decimal Total => Rows.Sum(ChargeRule.Of);
}

public static class DayAddition
{
    public const int FirstRowNumber = 2_000_000;

    public static AddedDays Days(DaysToAdd request, IReadOnlyList<ImportRow> existing)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(existing);
        if (request.To < request.From) return AddedDays.Refused($"The last day ({Readable(request.To)}) is before the first ({Readable(request.From)}).");

        var template = request.Template;
        var client = template["Client ID"];
        var procedure = template["Procedure Code"];

        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in existing) if (TryDate(row["Service Date"], out var d)) have.Add(Key(row["Client ID"], d, row["Procedure Code"]));

        var next = Next(existing);
        var rows = new List<ImportRow>(request.Days);
        var descriptions = new Dictionary<int, string>();
        var skipped = new List<SkippedDay>();

        var overrides = Overrides(request);

        for (var day = request.From; day <= request.To; day = day.AddDays(1))
        {
            if (have.Contains(Key(client, day, procedure)))
            {
                skipped.Add(new SkippedDay(day, Readable(day) + " is already in this import" + (procedure.Length > 0 ? " for " + procedure : string.Empty) + ", so it was not added again."));
                continue;
            }

            var single = RowEdits.AsSingleDay(template, day);
            if (overrides.Count > 0) single = RowEdits.With(single, overrides);
            single = single with { RowNumber = next };
            rows.Add(single);
            descriptions[next] = Name(template) + " — " + Readable(day);
            next++;
        }

        return new AddedDays(rows, descriptions, skipped);
    }

    private static int Next(IReadOnlyList<ImportRow> existing) => existing.Count == 0
        ? FirstRowNumber
        : Math.Max(FirstRowNumber, existing.Max(r => r.RowNumber) + 1);

    private static List<KeyValuePair<string, string>> Overrides(DaysToAdd request)
    {
        var values = new List<KeyValuePair<string, string>>(2);
        if (request.Units is { } units) values.Add(new KeyValuePair<string, string>("Units", RowEdits.CountText(units)));
        if (request.Charge is { } charge) values.Add(new KeyValuePair<string, string>("Charge", RowEdits.MoneyText(charge)));
        return values;
    }

    private static string Name(ImportRow row)
    {
        var last = row["Last Name"];
        var first = row["First Name"];
        if (last.Length == 0) return first.Length > 0 ? first : row["Client ID"];
        return first.Length > 0 ? last + ", " + first : last;
    }

    private static string Key(string clientId, DateOnly day, string procedure) => $"{clientId}|{day:yyyyMMdd}|{procedure}";
    private static string Readable(DateOnly day) => day.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
    private static bool TryDate(string value, out DateOnly date) => RowEdits.TryDate(value, out date);
}
