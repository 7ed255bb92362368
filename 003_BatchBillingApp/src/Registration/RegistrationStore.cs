using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BatchBilling.Licensing;
using BatchBilling.Mapper.Model;

namespace BatchBilling.App.Registration;

/// <summary>The registration as this store writes it: the record, its provider, and its secret.</summary>
/// <remarks>
/// The secret is in the same file: one DPAPI blob holds all three.
/// </remarks>
public sealed record StoredRegistration
{
    /// <summary>The registration record as returned on enrolment and check-in.</summary>
    public required Registration Registration { get; init; }

    /// <summary>The billing provider, kept beside the record.</summary>
    public BillingProvider? Provider { get; init; }

    /// <summary>The minted secret, returned once and held here.</summary>
    public required string ClientSecret { get; init; }
}

/// <summary>
/// The registration, at rest: DPAPI under their own entropy, in
/// %ProgramData%\BatchBilling\registration.dat.
/// </summary>
/// <remarks>
/// The blob is sealed at machine scope under this product's own entropy value.
/// </remarks>
public sealed class RegistrationStore
{
    /// <summary>Domain-separation entropy for this store's blob.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BatchBilling.Registration.v1");

    /// <summary>
    /// Fixed at construction: every load and save, including the temp file beside it, works on this
    /// one path.
    /// </summary>
    private readonly string _path;

    /// <summary>Creates a store over the given file, or the default location.</summary>
    /// <param name="path">The file to read and write; null for the default.</param>
    public RegistrationStore(string? path = null)
    {
        // CommonApplicationData is shared by all users, which is why the blob is sealed at machine
        // scope rather than per user.
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BatchBilling",
            "registration.dat");
    }

    /// <summary>The protected file's path, for diagnostics.</summary>
    public string FilePath => _path;

    /// <summary>Reads the stored registration; null when there is none or it will not unseal.</summary>
    public StoredRegistration? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        // Any failure here, from a read, an unseal or a parse, reads as no registration rather
        // than an exception.
        try
        {
            // The entropy and scope must match Save exactly, or Unprotect fails and this returns
            // null.
            return JsonSerializer.Deserialize<StoredRegistration>(
                ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.LocalMachine));
        }
        catch (Exception)
        {
            // A file that will not unseal at this scope is a file no runtime
            // read will unseal either: no registration, not a crash.
            return null;
        }
    }

    /// <summary>Seals and saves the stored registration, atomically.</summary>
    /// <param name="registration">The registration to store; overwrites any previous one.</param>
    public void Save(StoredRegistration registration)
    {
        string? directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, and CreateDirectory would throw on an empty
        // string.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        byte[] sealedBytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(registration), Entropy, DataProtectionScope.LocalMachine);

        // A temp file beside the target, then a move: a crash mid-write leaves
        // the previous blob intact instead of torn.
        string temporary = _path + ".tmp";
        // A leftover temp file from an earlier crash is simply overwritten here.
        File.WriteAllBytes(temporary, sealedBytes);
        // Overwrite replaces the previous blob in one move; without it the move fails once a
        // registration exists.
        File.Move(temporary, _path, overwrite: true);
    }

    /// <summary>Updates the stored provider; false when there is nothing stored or nothing changed.</summary>
    public bool UpdateProvider(BillingProvider? provider)
    {
        if (provider is null)
        {
            return false;
        }

        StoredRegistration? stored = Load();
        if (stored is null)
        {
            return false;
        }

        // Record equality on the provider: an unchanged provider costs no re-seal or write.
        if (stored.Provider == provider)
        {
            return false;
        }

        // The record and the secret are carried over untouched; only the provider is replaced.
        Save(stored with { Provider = provider });
        return true;
    }

    /// <summary>
    /// Applies check-in's renewed expiry and issue instant: true when the
    /// expiry or the issue instant changed.
    /// </summary>
    public bool UpdateRegistration(DateTimeOffset expiresUtc, DateTimeOffset? issuedUtc)
    {
        StoredRegistration? stored = Load();
        if (stored is null)
        {
            return false;
        }

        // A null issue instant means check-in sent none, so it cannot count as a change.
        bool renewed = stored.Registration.ExpiresUtc != expiresUtc
            || (issuedUtc.HasValue && stored.Registration.IssuedUtc != issuedUtc.Value);

        // Saved even when nothing was renewed, so the last-checked time always moves forward.
        Save(stored with
        {
            Registration = stored.Registration with
            {
                ExpiresUtc = expiresUtc,
                IssuedUtc = issuedUtc ?? stored.Registration.IssuedUtc,
                LastCheckedUtc = DateTimeOffset.UtcNow,
            },
        });

        return renewed;
    }

    /// <summary>
    /// Local revocation: the stored expiry is pulled to now, so the next
    /// start reads expired. The high-water mark stays - the clock did not
    /// roll back.
    /// </summary>
    public void Revoke()
    {
        StoredRegistration? stored = Load();
        if (stored is null)
        {
            return;
        }

        // One instant for both fields keeps expiry and last check equal after a revocation.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        Save(stored with
        {
            Registration = stored.Registration with { ExpiresUtc = now, LastCheckedUtc = now },
        });
    }

    /// <summary>
    /// Raises the local high-water mark against a clock running backwards.
    /// Persisted only upward; nothing unlocks.
    /// </summary>
    public void MarkSeen(DateTimeOffset now)
    {
        StoredRegistration? stored = Load();
        DateTimeOffset? mark = stored?.Registration.HighWaterUtc;
        // An equal or later mark already on file is left alone, so the mark never moves backward.
        // Nothing is stored, either, when no registration exists.
        if (stored is null || (mark.HasValue && mark.Value >= now))
        {
            return;
        }

        Save(stored with { Registration = stored.Registration with { HighWaterUtc = now } });
    }
}
