using System.Security.Cryptography;
using System.Text;

namespace BatchBilling.Data.Security;

/// <summary>Which way a door was opened — the client needs to know <em>why</em> in
/// order to say something useful, not just "wrong".</summary>
public enum UnlockOutcome
{
    Unlocked,

    /// <summary>No vault file exists — this database has never been protected.</summary>
    NotEnrolled,

    /// <summary>The vault file exists but cannot be read back.</summary>
    Unreadable,

    /// <summary>The door was tried and would not open. Indistinguishable,
    /// deliberately, between a wrong secret and a vault with other doors.</summary>
    Refused,

    /// <summary>The route asked for is not one this vault has.</summary>
    NoSuchRoute,
}

/// <summary>
/// The server-side holder of the data key: a vault file on disk, the doors in
/// it, and the state of <em>this process</em> — locked until a door opens it,
/// unlocked until the key is dropped again.
///
/// <para>This is the single place in the system that talks to <see cref="VaultStore"/>,
/// <see cref="KeyVault"/> and the doors at the same time. Everything underneath
/// is deliberately kept single-purpose so it can be tested without a server
/// running; this class is the one that says "the server's door is open".</para>
///
/// <para>Thread-safe for the word of "safe" that matters here: <see cref="Unlock"/>
/// and <see cref="Lock"/> come from a request handler, <see cref="Key"/> is read
/// from many, and a stale read is impossible because the reference is swapped
/// atomically. The previous key is <em>always</em> zeroed when replaced — the
/// whole reason for holding keys in unpinned memory is that they do not linger.</para>
/// </summary>
public sealed class VaultGate : IDisposable
{
    private readonly VaultStore _store;
    private readonly KeyVault _keys;
    private readonly string _installId;

    private DataEncryptionKey? _key;

    public VaultGate(VaultStore store, string installId)
    {
        (_store, _installId) = (store, installId);
        _keys = new KeyVault(installId);
    }

    /// <summary>Whether there is a vault to open at all.</summary>
    public bool IsEnrolled => _store.Exists;

    /// <summary>Whether the key is currently held — i.e. whether the server can
    /// encrypt and decrypt right now.</summary>
    public bool IsUnlocked => _key != null;

    /// <summary>The held key, or <c>null</c> if the door is shut.</summary>
    public DataEncryptionKey? Key => _key;

    /// <summary>
    /// Create the vault: a fresh data key behind a passphrase door <em>and</em> a
    /// recovery door, written together.
    ///
    /// <para>Doing both wraps now matters: the recovery code has to exist before
    /// it has anything to open, and writing them in one file write means there
    /// is no moment at which a protected practice has only one way back in.</para>
    ///
    /// <para>Refused if a vault already exists — enrolment is a once-a-database
    /// act, and allowing a second would silently orphan every encrypted value
    /// already sealed under the first key.</para>
    /// </summary>
    public VaultResult Enroll(string passphrase, DateTimeOffset now)
    {
        if (IsEnrolled)
            return new VaultResult(UnlockOutcome.Refused);

        if (string.IsNullOrWhiteSpace(passphrase))
            return new VaultResult(UnlockOutcome.Refused);

        // The code is generated and then normalised again by ToSecret, so the wrap is made over
        // exactly the form that Normalize will later produce from typed input.
        string code = RecoveryCode.New();
        var key = DataEncryptionKey.Create();

        // The passphrase and the recovery code are the material the two doors
        // are made of, so like every other secret here they belong on the
        // managed heap for the shortest time possible: materialised, used, and
        // zeroed in the finally below.
        byte[] passphraseBytes = Encoding.UTF8.GetBytes(passphrase);
        byte[] codeBytes = RecoveryCode.ToSecret(code);

        try
        {
            // Both doors go into one record list and are written by one Write call, so the file
            // never holds only one of them.
            var file = new VaultFile
            {
                InstallId = _installId,
                Records = new List<WrapRecord>
                {
                    _keys.Wrap(key, WrapKind.Passphrase, passphraseBytes, now),
                    _keys.Wrap(key, WrapKind.Recovery, codeBytes, now),
                },
            };
            _store.Write(file);

            // The creating session is trivially unlocked: it holds the key it
            // just created.
            _key = key;
            // The plaintext recovery code leaves the gate only in this result. It is not kept
            // anywhere else in the shown code.
            return new VaultResult(UnlockOutcome.Unlocked, code);
        }
        catch
        {
            // The key never escaped or was never installed — do not let an
            // exception leave an unreferenced secret sitting on the heap.
            key.Dispose();
            // The key is disposed of only on failure; on success it is owned by _key and is
            // released by Lock.
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passphraseBytes);
            CryptographicOperations.ZeroMemory(codeBytes);
        }
    }

    /// <summary>
    /// A null passphrase becomes empty bytes instead of throwing, and Unwrap then refuses it like
    /// any other wrong secret.
    /// </summary>
    public VaultResult UnlockWithPassphrase(string passphrase)
        => Open(WrapKind.Passphrase, Encoding.UTF8.GetBytes(passphrase ?? string.Empty));

    public VaultResult UnlockWithRecoveryCode(string code)
        => Open(WrapKind.Recovery, RecoveryCode.ToSecret(code));

    /// <summary>Open with the service key released by <see cref="Credentials.ServiceCredential"/>;
    /// this is what makes the lock boundary-enforced rather than vendor-policy.</summary>
    public VaultResult UnlockWithService(string released)
    {
        var file = _store.Read();
        if (file is null) return new VaultResult(ReadFailure());

        // A missing service door is reported as NoSuchRoute before any key is parsed, keeping it
        // separate from Refused.
        if (file.Records.All(r => r.Kind != WrapKind.Service))
            return new VaultResult(UnlockOutcome.NoSuchRoute);

        var key = ServiceUnlock.Open(file, _keys, released);
        if (key is null) return new VaultResult(UnlockOutcome.Refused);

        Adopt(key);
        return new VaultResult(UnlockOutcome.Unlocked);
    }

    /// <summary>
    /// Record a service door against an <em>already-unlocked</em> vault, so a
    /// staged rollout can put both forms in place before one is used.
    ///
    /// <para>False if not currently unlocked (there is no key to wrap), if the
    /// vault cannot be read, or if the released key cannot be recorded.</para>
    /// </summary>
    public bool RecordServiceKey(string released, DateTimeOffset now)
    {
        // An unlocked key is required because the new service door has to wrap the key that is
        // already held.
        if (_key is null || string.IsNullOrWhiteSpace(released)) return false;

        var file = _store.Read();
        if (file is null) return false;

        var next = ServiceUnlock.Record(file, _keys, _key, released, now);
        if (next is null) return false;

        // Record returns a new file and leaves the one that was read unchanged, so nothing is
        // persisted until this write.
        _store.Write(next);
        return true;
    }

    /// <summary>
    /// Change the passphrase without losing any data.
    ///
    /// <para>Because the passphrase only ever wraps the key, changing it is a
    /// cheap re-wrap — no row is touched, and no recovery code is invalidated,
    /// because the key it opens is unchanged. Requires the vault to currently be
    /// unlocked, so a locked server cannot be talked into rewriting doors.</para>
    /// </summary>
    public bool ChangePassphrase(string passphrase, DateTimeOffset now)
    {
        if (_key is null || string.IsNullOrWhiteSpace(passphrase)) return false;

        var file = _store.Read();
        if (file is null) return false;

        byte[] secret = Encoding.UTF8.GetBytes(passphrase);
        try
        {
            // Every existing passphrase door is removed before the new one is added, so there is
            // never more than one after this write and the old passphrase stops opening the vault.
            var records = file.Records.Where(r => r.Kind != WrapKind.Passphrase).ToList();
            records.Add(_keys.Wrap(_key, WrapKind.Passphrase, secret, now));
            _store.Write(file with { Records = records });
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>Drop the key. The server keeps running, but can no longer read or
    /// write protected columns until a door is opened again. This is the lever
    /// that makes an at-rest-only threat model finishable.</summary>
    public void Lock()
    {
        // The old key is disposed of before the reference is cleared, so it is not left behind in
        // memory.
        _key?.Dispose();
        _key = null;
    }

    public void Dispose() => Lock();

    private VaultResult Open(WrapKind kind, byte[] secret)
    {
        try
        {
            var file = _store.Read();
            if (file is null) return new VaultResult(ReadFailure());

            // Only the first record of the requested kind is tried.
            var record = file.Records.FirstOrDefault(r => r.Kind == kind);
            if (record is null) return new VaultResult(UnlockOutcome.NoSuchRoute);

            var key = _keys.Unwrap(record, secret);
            if (key is null) return new VaultResult(UnlockOutcome.Refused);

            Adopt(key);
            return new VaultResult(UnlockOutcome.Unlocked);
        }
        finally
        {
            // The secret is zeroed on every path, including the early returns for a missing file
            // or missing route.
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    private void Adopt(DataEncryptionKey key)
    {
        // The key being replaced is disposed of first, so unlocking again does not leave the
        // previous copy held.
        _key?.Dispose();
        _key = key;
    }

    /// <summary>Distinguishes "nothing has been protected yet" from "protected,
    /// but this file is damaged" — the first means migrate, the second means
    /// stop and restore, and neither is a wrong passphrase.</summary>
    private UnlockOutcome ReadFailure()
        => _store.Exists ? UnlockOutcome.Unreadable : UnlockOutcome.NotEnrolled;
}

/// <summary>What a remote caller is told. Deliberately carries no detail about
/// <em>why</em> a door refused beyond the outcome itself — in particular it
/// never carries a reason that would help an attacker sort secrets by how
/// short they are.</summary>
public sealed record VaultResult(UnlockOutcome Outcome, string? RecoveryCode = null)
{
    public bool Ok => Outcome == UnlockOutcome.Unlocked;
}
