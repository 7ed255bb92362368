/*
 * Drives the claim mapper from a spreadsheet to an X12 claim interchange. Rows are written into an
 * in-memory ClosedXML workbook and read back by WorkbookReader under an ImportMapping that has
 * first been round-tripped through JSON. ImportValidator checks them against a billing month and a
 * reference date, MonthBatches groups them, and InterchangeBuilder renders the result. The
 * assertions split the output text on '~' and '*' and compare envelope counts and money with the
 * input rows. A last test checks the default rate framework's arithmetic from its own constants.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Group;
using BatchBilling.Mapper.Ingest;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Rates;
using BatchBilling.Mapper.Validate;
using ClosedXML.Excel;
using Xunit;

namespace BatchBilling.Tests.Mapper;

public class ClaimFileTests
{
    /// <summary>
    /// The billing month the rows are validated against, with Today as the date the validator
    /// judges them from, after every March service date.
    /// </summary>
    private static readonly BillingMonth March = new(2025, 3);
    private static readonly DateOnly Today = new(2025, 4, 15);

    /// <summary>
    /// These serve as both the sheet's header row and the map's column names, so mapped column i +
    /// 1 is Headings[i].
    /// </summary>
    private static readonly string[] Headings =
        ["Client ID", "Last Name", "First Name", "DOB", "MA#", "Service Date", "Procedure Code", "Units", "Charge",
         "Principal Diagnosis", "Diagnosis"];

    // In the order the file lists them: by last name, then date.
    private static readonly object[][] GoodRows =
    [
        ["B2", "Jones", "Bob", new DateTime(1975, 2, 2), "07654321", new DateTime(2025, 3, 5), "T2016", 1, 60.5m, "F70", "F70"],
        ["A1", "Smith", "Ann", new DateTime(1980, 5, 1), "01234567", new DateTime(2025, 3, 3), "H2015", 4, 200m, "F84.0", "F84.0"],
        ["A1", "Smith", "Ann", new DateTime(1980, 5, 1), "01234567", new DateTime(2025, 3, 4), "H2015", 4, 200m, "F84.0", "F84.0"],
    ];

    /// <summary>The map as the designer saves it and BatchSession loads it: JSON with enum names.</summary>
    private static ImportMapping SavedMap()
    {
        // Enums are written and read as their names, matching how the map is stored.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
        var map = new ImportMapping
        {
            Name = "test layout", HasHeaderRow = true, Format = ImportFileFormat.Excel,
            Columns = Headings.Select((h, i) => new ImportColumn(i + 1, h, ImportMapping.RequiredFields.Contains(h), 0, 0,
                h is "DOB" or "Service Date" ? ImportDataType.Date
                : h is "Units" ? ImportDataType.Numeric : h is "Charge" ? ImportDataType.Currency : ImportDataType.Text)).ToList(),
        };
        // Serialising and reading back means the tests use only what survives the JSON round trip.
        return JsonSerializer.Deserialize<ImportMapping>(JsonSerializer.Serialize(map, options), options)!;
    }

    private static IReadOnlyList<ImportRow> Read(ImportMapping map, params object[][] rows)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Services");
        for (var c = 0; c < Headings.Length; c++) sheet.Cell(1, c + 1).Value = Headings[c];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        // The stream is rewound after saving, or the reader would start at its end.
        stream.Position = 0;
        return new WorkbookReader().Read(stream, map);
    }

    [Fact]
    public void WorkbookBecomesAnEnvelopedClaimFileWhoseTotalsAreTheRows()
    {
        var map = SavedMap();
        var rows = Read(map, GoodRows);
        // The three data rows come back; the header row is not counted.
        Assert.Equal(3, rows.Count);
        Assert.True(new ImportValidator(map, Today).Validate(rows, March).CanGenerate);

        // All service dates fall in March, so grouping yields exactly one month.
        var month = Assert.Single(MonthBatches.ByMonth(rows.Select(RowRecordFactory.ToRecord).ToList()));
        var provider = new BillingProvider
        {
            Name = "Sunrise Homes", SubmitterId = "A123456", TaxId = "411234567", AddressLine1 = "1 Main St",
            City = "St. Paul", State = "MN", Zip9 = "551010000", ContactName = "Pat", ContactPhone = "6515550100",
        };
        var parameters = new BatchParameters
        {
            StartDate = new DateOnly(2025, 3, 3), BillingDays = 1, ControlNumbers = ControlNumbers.Aligned(42),
            GeneratedUtc = new DateTime(2025, 4, 15, 9, 30, 0, DateTimeKind.Utc), IsTest = true,
        };
        var file = new InterchangeBuilder(new X12Constants(), provider, Payer.MinnesotaDhs)
            .Build(month.Batch.Subscribers, parameters);

        // ISA is fixed-width: its terminator sits at 105.
        Assert.Equal(105, file.IndexOf('~'));
        // RemoveEmptyEntries drops the empty piece after the final '~'.
        var segments = file.Split('~', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split('*')).ToList();
        var tags = segments.Select(s => s[0]).ToList();
        Assert.Equal(["ISA", "GS", "ST"], tags.Take(3));
        Assert.Equal(["SE", "GE", "IEA"], tags.TakeLast(3));
        // The whole file is one transaction set.
        Assert.Single(tags, "ST");
        var st = segments[2];
        var se = segments[^3];
        // The SE count covers ST through SE inclusive, which is every segment except ISA, GS, GE
        // and IEA. For example, 30 segments give an SE01 of 26.
        Assert.Equal((segments.Count - 4).ToString(CultureInfo.InvariantCulture), se[1]);
        // SE02 repeats ST02's control number.
        Assert.Equal(st[2], se[2]);
        // GE closes one transaction set and repeats GS06's group control number.
        Assert.Equal(["GE", "1", segments[1][6]], segments[^2]);
        // IEA closes one group and repeats ISA13's interchange control number.
        Assert.Equal(["IEA", "1", segments[0][13]], segments[^1]);

        // One claim per client, one line per row, and the money is the Charge column's.
        decimal Money(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);
        var claims = segments.Where(s => s[0] == "CLM").ToList();
        // Claim IDs are the client ID plus "-1", in the rows' order, so B2 comes before A1.
        Assert.Equal(["B2-1", "A1-1"], claims.Select(c => c[1]));
        // The CLM charges total 60.5 + 200 + 200 = 460.5, the Charge column's sum.
        Assert.Equal(GoodRows.Sum(r => (decimal)r[8]), claims.Sum(c => Money(c[2])));
        var lines = segments.Where(s => s[0] == "SV1").ToList();
        Assert.Equal(GoodRows.Select(r => $"HC:{r[6]}"), lines.Select(l => l[1]));
        Assert.Equal(GoodRows.Select(r => r[7].ToString()), lines.Select(l => l[4]));
        // The A1 claim's 400 equals its two 200 lines; Skip(1) passes over the single B2 line.
        Assert.Equal(Money(claims[1][2]), lines.Skip(1).Sum(l => Money(l[2])));
    }

    [Fact]
    public void BadRowIsReportedAsBlocking()
    {
        var map = SavedMap();
        object[] bad = [.. GoodRows[0]];
        // The edited copy of the first good row is the only thing wrong with this input.
        bad[4] = "7654321";   // the MA# lost its leading zero
        var result = new ImportValidator(map, Today).Validate(Read(map, GoodRows[1], bad), March);

        var failure = Assert.Single(result.Blocking);
        // The header takes sheet row 1 and GoodRows[1] row 2, so the bad row is row 3.
        Assert.Equal((3, "MA#"), (failure.RowNumber, failure.Field));
        Assert.False(result.CanGenerate);
    }

    [Fact]
    public void DefaultFrameworkBuildsABreakdownFromItsConstants()
    {
        var framework = RateFrameworks.Default;
        var inputs = RateInputs.From(framework.Constants) with
        {
            CountyName = "Hennepin", Staffing = new StaffingAverages { IndividualAwake = 2m },
        };
        var rate = framework.Build(inputs);

        // The version is the framework's own, not a date taken from the inputs.
        Assert.Equal((CorporateBasicFramework.Key, "2026-04"), (rate.FrameworkKey, rate.FrameworkVersion));
        // 17.02 grossed by the 6.7% competitive workforce factor, for two individual hours.
        Assert.Equal(18.16m, rate.Amount("C6"));
        // 36.32 is 18.16 for each of the two awake individual hours.
        Assert.Equal(36.32m, rate.Amount("E34"));
        // The annual program support of 2832.90 is spread over 365 days.
        Assert.Equal(2832.90m / 365m, rate.ProgramSupportDaily);
        Assert.Equal("Metro Region", rate.Region?.Name);
        var final = rate.FinalUnitRate!.Value;
        // The final unit rate is the grossed-up subtotal times 1.017, compared to 10 decimal
        // places.
        Assert.Equal(rate.GrossedUpSubtotal * 1.017m, final, 10);
        Assert.Equal(3, rate.ColaSteps.Count);
        // The three steps compound 1%, 5% and 1% on the final unit rate.
        Assert.Equal(final * 1.01m * 1.05m * 1.01m, rate.PostColaTotal!.Value, 10);
    }
}
