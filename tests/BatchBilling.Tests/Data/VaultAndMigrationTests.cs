/*
 * Tests the encrypted-database setup from both ends. A VaultGate enrols a passphrase into a
 * VaultStore file, which yields a key and a recovery code. Connections takes a delegate that
 * returns the key, so each use opens the database under whatever key the gate holds at that
 * moment. The second test turns a plaintext SQLite file into an encrypted one through
 * DatabaseMigration, then checks the backups. Each test works in its own temp folder and clears
 * SQLite's connection pools before deleting that folder.
 */
using BatchBilling.Data;
using BatchBilling.Data.Security;
using BatchBilling.Mapper.Envelope;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BatchBilling.Tests.Data;

public class VaultAndMigrationTests
{
    /// <summary>
    /// Control numbers are written and read back under this identity, and its second value is the
    /// text handed to CipherFile.AssertSealed.
    /// </summary>
    private static readonly SubmissionIdentity Scope = new("PROV1", "PAYERSECRET");

    [Fact]
    public void Vault_enrols_with_a_passphrase_and_reopens_the_database_by_passphrase_or_recovery_code()
    {
        // A fresh folder per run keeps vault and database files from one run out of the next.
        string folder = Directory.CreateTempSubdirectory("bb-vault-").FullName;
        try
        {
            var store = new VaultStore(Path.Combine(folder, "vault", "keyvault.json"));
            var settings = new DatabaseSettings { FilePath = Path.Combine(folder, "data", "billing.db") };
            string code;
            // The first gate is disposed before the second opens, so the reopening below starts
            // only from what the store file holds.
            using (var first = new VaultGate(store, "install-1"))
            {
                // Unlocking before any enrolment reports NotEnrolled, which is a different outcome
                // from Refused.
                Assert.Equal(UnlockOutcome.NotEnrolled, first.UnlockWithPassphrase("correct horse").Outcome);
                VaultResult enrolled = first.Enroll("correct horse", DateTimeOffset.UtcNow);
                Assert.True(enrolled.Ok);
                code = enrolled.RecoveryCode!;
                // A second enrolment on an enrolled vault is refused, so the first passphrase and
                // recovery code stay the only ways in.
                Assert.Equal(UnlockOutcome.Refused, first.Enroll("another", DateTimeOffset.UtcNow).Outcome);
                // The delegate is read at each use, so this connection factory follows the gate's
                // key rather than a copy taken now.
                var connections = new Connections(settings, () => first.Key);
                new SchemaInitializer(connections).EnsureSchema();
                new DbControlNumberStore(connections).Write(Scope, ControlNumbers.Aligned(41));
                CipherFile.AssertSealed(settings.SqliteFile, first.Key!, "PAYERSECRET");
            }

            using var gate = new VaultGate(store, "install-1");
            Assert.Equal(UnlockOutcome.Refused, gate.UnlockWithPassphrase("wrong horse").Outcome);
            Assert.False(gate.IsUnlocked);
            // The right passphrase under a different install name is still refused, so the vault
            // only opens for the install it was enrolled under.
            Assert.Equal(UnlockOutcome.Refused, new VaultGate(store, "install-2").UnlockWithPassphrase("correct horse").Outcome);

            Assert.True(gate.UnlockWithPassphrase("correct horse").Ok);
            Assert.Equal(ControlNumbers.Aligned(41), new DbControlNumberStore(new Connections(settings, () => gate.Key)).Read(Scope));
            gate.Lock();
            // After Lock, the recovery code in lower case still unlocks, so case does not matter
            // when the code is entered.
            Assert.True(gate.UnlockWithRecoveryCode(code.ToLowerInvariant()).Ok);
            Assert.Equal(ControlNumbers.Aligned(41), new DbControlNumberStore(new Connections(settings, () => gate.Key)).Read(Scope));
        }
        finally
        {
            // Pooled connections can keep the database file open, and the recursive delete needs
            // those handles gone.
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void Migration_encrypts_a_plaintext_database_keeps_its_backup_and_scrubs_old_ones()
    {
        string folder = Directory.CreateTempSubdirectory("bb-migrate-").FullName;
        using var key = DataEncryptionKey.Create();
        try
        {
            // The plaintext source sits at the folder root, while the encrypted target goes into a
            // data subfolder that does not exist yet.
            string plain = Path.Combine(folder, "batchbilling.db"), encrypted = Path.Combine(folder, "data", "billing.db");
            string backups = Path.Combine(folder, "pre-encrypt-backup"), stale = Path.Combine(backups, "old.db");
            var plainConnections = new Connections(new DatabaseSettings { FilePath = plain });
            new SchemaInitializer(plainConnections).EnsureSchema();
            new DbControlNumberStore(plainConnections).Write(Scope, ControlNumbers.Aligned(41));
            Directory.CreateDirectory(backups);
            File.WriteAllText(stale, "an old plaintext copy");
            // The stale copy is dated 15 days back so that ForgetOldBackups treats it as old,
            // while the backup made by Run below is new.
            File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-15));
            // Pools are cleared before migrating so that no pooled connection holds the plaintext
            // file while Run moves or deletes it.
            SqliteConnection.ClearAllPools();
            Assert.True(Connections.IsPlaintextDatabase(plain));

            var migration = new DatabaseMigration(plain, encrypted, backups);
            Assert.True(migration.IsNeeded());
            MigrationOutcome outcome = migration.Run(key, DateTimeOffset.UtcNow);

            Assert.Equal(MigrationResult.Migrated, outcome.Result);
            Assert.False(File.Exists(plain));
            // The backup stays plaintext, and only the new file is sealed under the key.
            Assert.True(Connections.IsPlaintextDatabase(outcome.Backup!));
            CipherFile.AssertSealed(encrypted, key, "PAYERSECRET");
            var connections = new Connections(new DatabaseSettings { FilePath = encrypted }, () => key);
            Assert.Equal(ControlNumbers.Aligned(41), new DbControlNumberStore(connections).Read(Scope));
            Assert.False(migration.IsNeeded());
            // Once the migration has run, a second Run finds nothing to do.
            Assert.Equal(MigrationResult.NothingToDo, migration.Run(key, DateTimeOffset.UtcNow).Result);
            // A run that stopped after moving the encrypted file into place still scrubs the plain file.
            File.Copy(outcome.Backup!, plain);
            // The restored plain copy and an empty marker file beside the encrypted file recreate
            // that interrupted state, and only the plain file's removal is checked.
            File.WriteAllText(encrypted + ".migrating", "");
            migration.Run(key, DateTimeOffset.UtcNow);
            Assert.False(File.Exists(plain));

            // Exactly one file goes, the 15-day-old copy, while the migration's fresh backup
            // survives.
            Assert.Equal(1, migration.ForgetOldBackups(DateTimeOffset.UtcNow));
            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(outcome.Backup));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, recursive: true);
        }
    }
}
