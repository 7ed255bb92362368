/*
 * CipherFile makes a keyed SQLCipher database with its schema in a temp folder, and each test
 * writes to one store on it and reads the data back. Some reads go through a second Connections on
 * the same file and key, as another terminal would open it. AssertSealed then checks that the file
 * is encrypted, that the given text is unreadable in its bytes, and that it opens with its own key
 * only. Each test uses its own CipherFile, disposed at the end.
 */
using System.Text;
using BatchBilling.App.Session;
using BatchBilling.Data;
using BatchBilling.Data.Security;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Rates;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BatchBilling.Tests.Data;

/// <summary>A SQLCipher database in a temp folder, keyed and with its schema, as RecordStores opens it.</summary>
internal sealed class CipherFile : IDisposable
{
    /// <summary>
    /// Each instance has its own temp folder, which Dispose deletes.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("bb-data-").FullName;
    /// <summary>
    /// A new key for each file; Dispose releases it.
    /// </summary>
    public DataEncryptionKey Key { get; } = DataEncryptionKey.Create();
    public string File => Path.Combine(Folder, "data", "billing.db");
    /// <summary>
    /// New settings on each read, all pointing at the same file.
    /// </summary>
    public DatabaseSettings Settings => new() { FilePath = File };
    public Connections Connections { get; }

    public CipherFile()
    {
        // The key is passed as a function that returns this instance's key.
        Connections = new Connections(Settings, () => Key);
        // The tables are made once here, so each test starts on an empty schema.
        new SchemaInitializer(Connections).EnsureSchema();
    }

    /// <summary>The file is SQLCipher's: no plaintext header, none of the given text in its bytes,
    /// and it opens with its key only.</summary>
    public static void AssertSealed(string file, DataEncryptionKey key, params string[] secrets)
    {
        // Pooled connections share one cache, and closing the last one writes the WAL into the file.
        SqliteConnection.ClearAllPools();
        // Read only after the pools are cleared, so the bytes include what was still in the WAL.
        byte[] bytes = System.IO.File.ReadAllBytes(file);
        Assert.False(Connections.IsPlaintextDatabase(file));
        // A plaintext SQLite file begins with the 15 bytes "SQLite format 3".
        Assert.NotEqual("SQLite format 3"u8.ToArray(), bytes[..15]);
        foreach (string secret in secrets)
            Assert.True(bytes.AsSpan().IndexOf(Encoding.UTF8.GetBytes(secret)) < 0, secret + " is readable in " + file);
        var settings = new DatabaseSettings { FilePath = file };
        // Opening with no key, or with a fresh wrong key, must fail with SQLite's "not a database"
        // message.
        Assert.Contains("not a database", new Connections(settings).TryOpen());
        Assert.Contains("not a database", new Connections(settings, DataEncryptionKey.Create).TryOpen());
        // With the right key TryOpen gives no problem text.
        Assert.Null(new Connections(settings, () => key).TryOpen());
    }

    public void Dispose()
    {
        // Clearing the pools keeps pooled connections from holding the file open while the folder
        // is deleted.
        SqliteConnection.ClearAllPools();
        Key.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}

public class DataStoreTests
{
    /// <summary>
    /// A fixed time, so the records' times compare exactly.
    /// </summary>
    private static readonly DateTimeOffset Stamp = new(2025, 3, 1, 9, 30, 0, TimeSpan.Zero);

    [Fact]
    public void Control_numbers_are_seeded_reserved_and_read_back_per_provider_and_payer()
    {
        using var db = new CipherFile();
        var store = new DbControlNumberStore(db.Connections);
        var allocator = new ControlNumberAllocator(store);
        SubmissionIdentity a = new("PROV1", "PAYERA"), b = new("PROV1", "PAYERB");

        // Reserve gives the number after the seed: a seeded at 41 gives 42 and then 43, b at 7
        // gives 8.
        allocator.Seed(a, 41);
        allocator.Seed(b, 7);
        Assert.Equal(ControlNumbers.Aligned(42), allocator.Reserve(a));
        Assert.Equal(ControlNumbers.Aligned(43), allocator.Reserve(a));
        Assert.Equal(ControlNumbers.Aligned(8), allocator.Reserve(b));
        // An identity never seeded cannot reserve, and seeding a below what it has already
        // reserved (43) is refused.
        Assert.Throws<InvalidOperationException>(() => allocator.Reserve(new("PROV1", "UNSEEDED")));
        Assert.Throws<InvalidOperationException>(() => allocator.Seed(a, 40));

        // A second store on the same file, as another terminal would open it.
        var other = new DbControlNumberStore(new Connections(db.Settings, () => db.Key));
        Assert.Equal(ControlNumbers.Aligned(43), other.Read(a));
        Assert.Equal(ControlNumbers.Aligned(8), other.Read(b));
        // The location text is "file", two spaces, then the file's path.
        Assert.Equal("file  " + db.File, other.Location);
        CipherFile.AssertSealed(db.File, db.Key, "PAYERA");
    }

    [Fact]
    public void Batch_history_adds_sets_status_floors_syncs_and_removes()
    {
        using var db = new CipherFile();
        // The batches table as an earlier version made it, before its last four columns.
        using (var old = db.Connections.Open())
        using (var command = old.CreateCommand())
        {
            // Replaces the batches table with its older layout; EnsureSchema below must bring it
            // up to date without losing the table.
            command.CommandText = "DROP TABLE batches; CREATE TABLE batches (id TEXT PRIMARY KEY, provider_id, payer_id, " +
                "control_number, file_name, path, generated_utc, is_test, clients, claims, lines, total, status, status_changed_utc, note);";
            command.ExecuteNonQuery();
        }
        new SchemaInitializer(db.Connections).EnsureSchema();
        var history = new DbBatchHistoryStore(db.Connections);
        SubmissionIdentity scope = new("PROV1", "PAYER");
        // Each batch's control number also sets its time, that many minutes after Stamp.
        BatchRecord Batch(string id, int number, string payer = "PAYER") => new()
        {
            Id = id, ProviderId = "PROV1", PayerId = payer, ControlNumber = number, FileName = id + ".x12",
            GeneratedUtc = Stamp.AddMinutes(number), Total = 123.45m,
            Procedures = [new BatchProcedure("H2016", "U1", 3, 6, 123.45m)],
        };

        history.Add(Batch("b5", 5));
        history.Add(Batch("b6", 6));
        history.Add(Batch("b9", 9, payer: "OTHER"));
        // No batch has a status that counts yet, so there is no floor.
        Assert.Null(BatchHistory.FloorFor(history.All, scope));

        // The note is kept trimmed, "  997 ok " becoming "997 ok", and a missing id gives false.
        Assert.True(history.SetStatus("b6", BatchStatus.Accepted, "  997 ok "));
        Assert.True(history.SetStatus("b9", BatchStatus.Submitted, null));
        Assert.False(history.SetStatus("missing", BatchStatus.Accepted, null));
        // The floor is one past the accepted batch's number, 6 + 1 = 7; b9 is for another payer
        // and does not count.
        Assert.Equal(7, BatchHistory.FloorFor(history.All, scope));
        BatchRecord b6 = history.All.Single(b => b.Id == "b6");
        Assert.Equal(("997 ok", 123.45m), (b6.Note, b6.Total));
        Assert.Equal(new BatchProcedure("H2016", "U1", 3, 6, 123.45m), b6.Procedures.Single());

        // Marking all as synced empties the unsynced list, and a later status change makes b5
        // unsynced again.
        history.MarkSynced(["b5", "b6", "b9"]);
        Assert.Empty(history.Unsynced());
        history.SetStatus("b5", BatchStatus.Rejected, null);
        Assert.Equal("b5", history.Unsynced().Single().Id);

        // Removing an id a second time gives false.
        Assert.True(history.Remove("b9"));
        Assert.False(history.Remove("b9"));
        Assert.Equal(["b5", "b6"], history.All.Select(b => b.Id));

        // The file record the program falls back to sets an unreadable file aside before writing over it.
        string file = Path.Combine(db.Folder, "batches.json");
        // A file that is not valid JSON, where the file store keeps its batches.
        System.IO.File.WriteAllText(file, "{ broken");
        new FileBatchHistoryStore(file).Add(Batch("b7", 7));
        // The broken text is moved to a file named batches.json.unreadable- followed by a suffix,
        // and a new file holds b7 only.
        Assert.Equal("{ broken", System.IO.File.ReadAllText(Directory.GetFiles(db.Folder, "batches.json.unreadable-*").Single()));
        Assert.Equal("b7", new FileBatchHistoryStore(file).All.Single().Id);
    }

    [Fact]
    public void Client_agreements_and_the_register_round_trip_through_the_sealed_file()
    {
        using var db = new CipherFile();
        var agreements = new DbClientAgreementStore(db.Connections);
        // An agreement for C1, later saved again with 130 contract units.
        var agreement = new ClientAgreement("PROV1", "C1", "AG-1", 120, "note", Stamp,
            new DateOnly(2025, 1, 1), new DateOnly(2025, 6, 30), 4, 480);
        agreements.Save(agreement);
        // Saving the same provider and client again replaces the row, so one agreement remains,
        // with 130 units.
        agreements.Save(agreement with { ContractUnits = 130 });
        Assert.Equal(agreement with { ContractUnits = 130 }, agreements.For("PROV1").Single().Value);
        Assert.Empty(agreements.For("PROV2"));

        var register = new DbClientRegister(db.Connections);
        register.Save(new Home { ProviderId = "PROV1", HomeId = "H1", Name = "Maple House", Line1 = "1 Elm St", City = "Saint Paul", State = "MN", Zip = "55101" });
        register.Save(new RegisteredClient { ProviderId = "PROV1", ClientId = "C1", HomeId = "H1", LastName = "Quillfeather", FirstName = "Ada", DateOfBirth = new DateOnly(1980, 2, 3) });
        var service = new ServiceAgreement { ProviderId = "PROV1", AgreementId = "A1", ClientId = "C1", Number = "N-77", Start = new DateOnly(2025, 1, 1), End = new DateOnly(2025, 12, 31), AuthorizedUnits = 365 };
        register.Save(service);
        // Saved with 0 units a day, read back as 1; the rate keeps four decimals.
        register.Save(new BillingLine { ProviderId = "PROV1", LineId = "L1", AgreementId = "A1", ProcedureCode = "H2016", Modifier1 = "U1", UnitsPerDay = 0, Rate = 212.3456m });
        byte[] pdf = "%PDF-1.4 signed care plan"u8.ToArray();
        register.Attach(new AgreementDocument("PROV1", "A1", "plan.pdf", "application/pdf", pdf, Stamp));
        // Saving the agreement again with a new number keeps the attached document, as the
        // read-back shows.
        register.Save(service with { Number = "N-78" });

        RegisterSnapshot snapshot = register.Snapshot("PROV1");
        RegisteredClient client = snapshot.Clients.Single();
        Assert.Equal(("Maple House", new DateOnly(1980, 2, 3)), (snapshot.HomeOf(client)!.Name, client.DateOfBirth));
        // The agreement runs all of 2025, so it is in force on 1 March.
        ServiceAgreement inForce = snapshot.InForce("C1", new DateOnly(2025, 3, 1))!;
        Assert.Equal(("N-78", "plan.pdf", (long)pdf.Length, 365), (inForce.Number, inForce.DocumentFileName, inForce.DocumentByteCount, inForce.AuthorizedUnits));
        BillingLine line = snapshot.LinesFor("A1").Single();
        Assert.Equal((1, 212.3456m, "H2016 U1"), (line.UnitsPerDay, line.Rate, line.Label));
        Assert.Equal(pdf, register.Document("PROV1", "A1")!.Content);
        Assert.True(register.Snapshot("PROV2").IsEmpty);
        // Names, the PDF's text and the agreement number are all unreadable in the file.
        CipherFile.AssertSealed(db.File, db.Key, "Quillfeather", "Maple House", "signed care plan", "AG-1");

        // Removing the agreement removes its document too.
        Assert.True(register.RemoveAgreement("PROV1", "A1"));
        Assert.Null(register.Document("PROV1", "A1"));
        Assert.True(agreements.Remove("PROV1", "C1"));
        Assert.Empty(agreements.For("PROV1"));
    }

    [Fact]
    public void Rate_models_and_the_not_billed_log_are_saved_and_read_back()
    {
        using var db = new CipherFile();
        var models = new DbRateModelStore(db.Connections);
        var model = new RateModel
        {
            ProviderId = "PROV1", ModelId = "M1", ClientId = "C1", Name = "Base", FrameworkKey = RateFrameworks.Default.Key,
            FrameworkVersion = "2025", Inputs = new RateInputs { BaseWage = 18.25m, LicensedCapacity = 3 }, UpdatedUtc = Stamp,
        };
        // One hour of the remote awake staffing, checked after the round trip.
        model.Staffing.RemoteAwake[2] = 2.5m;
        models.Save(model);
        // M2 has a later UpdatedUtc than M1; the rename saves M1 again with its own time.
        models.Save(model with { ModelId = "M2", Name = "Later", UpdatedUtc = Stamp.AddDays(1) });
        models.Save(model with { Name = "Renamed" });

        RateModel read = models.Find("PROV1", "M1")!;
        Assert.Equal(("Renamed", 18.25m, 3, 2.5m), (read.Name, read.Inputs.BaseWage, read.Inputs.LicensedCapacity, read.Staffing.RemoteAwake[2]));
        // For C1 the models come back M2 first, the one with the later UpdatedUtc.
        Assert.Equal(["M2", "M1"], models.For("PROV1", "C1").Select(m => m.ModelId));
        Assert.True(models.Remove("PROV1", "M2"));
        Assert.Single(models.All("PROV1"));

        var log = new DbNotBilledLog(db.Connections);
        // Days that differ only by name and by when they were struck.
        NotBilledDay Day(string name, DateTimeOffset struck) =>
            new("PROV1", "C1", name, null, "2025-03-04", "H2016", 4, 12.5m, "march.xlsx", "b1.x12", "b1", struck, "No agreement");
        NotBilledDay early = Day("Ames, Ann", Stamp), late = Day("Zorn, Zed", Stamp.AddHours(1));
        log.Record([early]);
        log.Record([late]);
        // Recording an empty list is accepted and adds nothing.
        log.Record([]);
        // The later-struck day comes first.
        Assert.Equal([late, early], log.For("PROV1"));
        Assert.Empty(log.For("PROV2"));
    }

    [Fact]
    public void Legacy_import_brings_json_batches_and_control_numbers_in_once()
    {
        using var db = new CipherFile();
        var numbers = new DbControlNumberStore(db.Connections);
        var history = new DbBatchHistoryStore(db.Connections);
        // PROV2 already has 50 in the database, above the file's 3.
        numbers.Write(new("PROV2", "PAYER"), ControlNumbers.Aligned(50));
        string numbersFile = Path.Combine(db.Folder, "control-numbers.json"), batchesFile = Path.Combine(db.Folder, "batches.json");
        System.IO.File.WriteAllText(numbersFile, """
            { "PROV1|PAYER": { "Interchange": 12, "FunctionalGroup": 12, "TransactionSet": 12, "IssuedUtc": "2024-01-01T00:00:00+00:00" },
              "PROV2|PAYER": { "Interchange": 3, "FunctionalGroup": 3, "TransactionSet": 3, "IssuedUtc": "2024-01-01T00:00:00+00:00" },
              "no-bar": { "Interchange": 1, "FunctionalGroup": 1, "TransactionSet": 1, "IssuedUtc": "2024-01-01T00:00:00+00:00" } }
            """);
        System.IO.File.WriteAllText(batchesFile, """
            [ { "Id": "b11", "ProviderId": "PROV1", "PayerId": "PAYER", "ControlNumber": 11, "FileName": "b11.x12", "GeneratedUtc": "2024-01-01T00:00:00+00:00", "Status": 2, "Total": 99.5 },
              { "Id": "b12", "ProviderId": "PROV1", "PayerId": "PAYER", "ControlNumber": 12, "FileName": "b12.x12", "GeneratedUtc": "2024-01-02T00:00:00+00:00", "Status": 4 } ]
            """);

        // One control number comes in (PROV1); PROV2 is already held and "no-bar" is not counted;
        // both batches come in.
        Assert.Equal(new ImportResult(1, 2, null), LegacyImport.Run(db.Connections, numbersFile, batchesFile));
        Assert.Equal(ControlNumbers.Aligned(12), numbers.Read(new("PROV1", "PAYER")));
        Assert.Equal(ControlNumbers.Aligned(50), numbers.Read(new("PROV2", "PAYER")));
        // Status 2 is read as Accepted and 4 as NeverSent, so only b11 sets the floor: 11 + 1 =
        // 12.
        Assert.Equal([BatchStatus.Accepted, BatchStatus.NeverSent], history.All.Select(b => b.Status));
        Assert.Equal(12, BatchHistory.FloorFor(history.All, new("PROV1", "PAYER")));
        // A second run brings nothing in.
        Assert.Equal(new ImportResult(0, 0, null), LegacyImport.Run(db.Connections, numbersFile, batchesFile));

        System.IO.File.WriteAllText(numbersFile, "{ broken");
        // A numbers file that is not valid JSON gives a problem instead of a result.
        Assert.NotNull(LegacyImport.Run(db.Connections, numbersFile, batchesFile).Problem);
    }
}
