/*
 * Records and lists the shifts that were struck from an export, using the not_billed table. From
 * turns one export's StruckDay items into NotBilledDay records that all share a single UTC stamp.
 * Record inserts those records inside one transaction, and For reads a provider's rows back,
 * newest export first. The charge and the timestamp are written through Money.ToDb and
 * Money.StampToDb with the IsSqlite flag, and For reads them back through Money.FromDb and
 * Money.StampFromDb.
 */
using System.Globalization;
using BatchBilling.Mapper.Model;
using BatchBilling.Mapper.Preview;

namespace BatchBilling.Data;

/// <summary>
/// The struck rows of every export, for the not-billed ledger. Billable rows
/// leave a receipt in the 837; struck rows left nothing, so without this log
/// there is no record of what was not sent or why.
/// </summary>
public sealed class DbNotBilledLog
{
    private readonly Connections _connections;

    public DbNotBilledLog(Connections connections)
    {
        _connections = connections;
    }

    /// <summary>Record one export's struck rows; one row per struck shift.</summary>
    public void Record(IEnumerable<NotBilledDay> days)
    {
        // The input is materialized once, so the empty check can return before any connection is
        // opened and the source is enumerated only one time.
        var rows = days.ToList();
        if (rows.Count == 0) return;

        using var connection = _connections.Open();
        // One transaction covers the whole export, so all of its rows commit together. If any
        // insert throws, the transaction is disposed uncommitted and none of this export's rows
        // are kept.
        using var transaction = connection.BeginTransaction();

        // Read once for the loop; it selects the storage form Money uses for the charge and for
        // the struck stamp on every row.
        var sqlite = _connections.IsSqlite;
        foreach (var day in rows)
        {
            // Each row gets a fresh command, enlisted in the open transaction; a command on a
            // connection with a pending transaction has to carry that transaction.
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO not_billed\n" +
                "    (batch_id, provider_id, client_id, client_name, claim_id, service_date,\n" +
                "     procedure_code, units, charge, workbook_name, claim_file_name, struck_utc,\n" +
                "     reason)\n" +
                "VALUES\n" +
                "    (@batch, @provider, @client, @name, @claim, @date,\n" +
                "     @procedure, @units, @charge, @workbook, @file, @struck,\n" +
                "     @reason)";

            Add(command, "@batch", day.BatchId);
            Add(command, "@provider", day.ProviderId);
            Add(command, "@client", day.ClientId);
            Add(command, "@name", day.ClientName);
            Add(command, "@claim", day.ClaimId);
            // ServiceDate is already text; From formats it as yyyy-MM-dd, so it is stored as
            // given.
            Add(command, "@date", day.ServiceDate);
            Add(command, "@procedure", day.ProcedureCode);
            Add(command, "@units", day.Units);
            Add(command, "@charge", Money.ToDb(day.Charge, sqlite));
            Add(command, "@workbook", day.WorkbookName);
            Add(command, "@file", day.ClaimFileName);
            Add(command, "@struck", Money.StampToDb(day.StruckUtc, sqlite));
            Add(command, "@reason", day.Reason);

            command.ExecuteNonQuery();
        }

        // Committing only after the loop means a partial export is never saved.
        transaction.Commit();
    }

    /// <summary>Every struck row for the provider, newest export first.</summary>
    public IReadOnlyList<NotBilledDay> For(string providerId)
    {
        using var connection = _connections.Open();
        using var command = connection.CreateCommand();

        // Rows from one export share one struck_utc, so the descending stamp sorts exports newest
        // first and client_name orders the rows within each export.
        command.CommandText =
            "SELECT provider_id, client_id, client_name, claim_id, service_date, procedure_code,\n" +
            "       units, charge, workbook_name, claim_file_name, batch_id, struck_utc, reason\n" +
            "FROM not_billed\n" +
            "WHERE provider_id = @provider\n" +
            "ORDER BY struck_utc DESC, client_name";
        Add(command, "@provider", providerId);

        using var reader = command.ExecuteReader();

        var list = new List<NotBilledDay>();
        while (reader.Read())
        {
            // The SELECT list runs in the record's parameter order, so ordinal n feeds parameter
            // n. Columns 3 and 8 through 12 are checked for NULL and come back as null.
            list.Add(new NotBilledDay(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetInt32(6),
                Money.FromDb(reader.GetValue(7)),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                Money.StampFromDb(reader.GetValue(11)),
                reader.IsDBNull(12) ? null : reader.GetString(12)));
        }

        return list;
    }

    /// <summary>Build the rows from one export's struck days.</summary>
    public static IReadOnlyList<NotBilledDay> From(
        IEnumerable<StruckDay> struck,
        string providerId,
        string batchId,
        string claimFileName,
        string workbookName)
    {
        // Taken once, so every row built by this call carries the same StruckUtc and For keeps the
        // export's rows together.
        var now = DateTimeOffset.UtcNow;

        // Zip pairs each StruckDay's Row with its own Reason by position. Because both sides are
        // projected from struck, it has to yield the same items in the same order both times it is
        // enumerated. ClaimId is left null here. For example, last name L and first name F become
        // the ClientName "L, F".
        return struck
            .Select(d => d.Row)
            .Zip(struck.Select(d => d.Reason))
            .Select(pair => new NotBilledDay(
                providerId,
                pair.First.ClientId,
                pair.First.LastName + ", " + pair.First.FirstName,
                null,
                pair.First.StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                pair.First.ProcedureCode,
                pair.First.Units,
                pair.First.Charge,
                workbookName,
                claimFileName,
                batchId,
                now,
                StrikeReasons.Label(pair.Second)))
            .ToList();
    }

    /// <summary>
    /// Routes every binding through Connections.Parameter so the provider-specific parameter is
    /// built in one place.
    /// </summary>
    private static void Add(System.Data.Common.DbCommand command, string name, object? value)
    {
        command.Parameters.Add(Connections.Parameter(command, name, value));
    }
}

/// <summary>
/// One struck day. The per-shift copy of what StruckDay carries, plus the
/// export that asked for it and the moment it was struck. ClaimId is null
/// when no claim was written for the day.
/// </summary>
public sealed record NotBilledDay(
    string ProviderId,
    string ClientId,
    string ClientName,
    string? ClaimId,
    string ServiceDate,
    string ProcedureCode,
    int Units,
    decimal Charge,
    string? WorkbookName,
    string? ClaimFileName,
    string BatchId,
    DateTimeOffset StruckUtc,
    string? Reason = null);
