using System.Security.Cryptography;

namespace BatchBilling.Data.Security;

/// <summary>
/// The vault side of the service door: what to persist, and how to open it.
///
/// <para>Kept apart from <see cref="VaultGate"/> deliberately — recording and
/// opening are pure functions of (file, secret) and can be tested without a
/// server running, which is most of why this feature is testable at all.</para>
/// </summary>
public static class ServiceUnlock
{
    /// <summary>
    /// A copy of <paramref name="vault"/> that also opens with
    /// <paramref name="released"/> — replacing any service door already present
    /// but keeping every other door untouched. <c>null</c> if the vault has no
    /// other door, or if <paramref name="released"/> is not a well-formed key.
    ///
    /// <para>Replacing rather than accumulating is the point of a rotation: the
    /// old key must stop working the instant the new one is recorded, or the
    /// rotation protected nothing.</para>
    /// </summary>
    public static VaultFile? Record(VaultFile vault, KeyVault keys, DataEncryptionKey key, string released, DateTimeOffset now)
    {
        // Refused when the only doors are service doors, so a rotation can never leave the vault
        // openable by the machine key alone.
        if (!vault.Records.Any(r => r.Kind != WrapKind.Service))
            return null;

        byte[] kek;
        try
        {
            kek = Convert.FromBase64String(released);
        }
        catch (FormatException)
        {
            return null;
        }

        // Only a 32-byte key is accepted; any other decoded length gets null rather than an
        // exception.
        if (kek.Length != 32)
            return null;

        try
        {
            var wrap = keys.WrapWithKek(key, kek, now);
            // An existing service door is dropped, so the previous released key stops opening the
            // vault once this copy is written.
            var records = vault.Records.Where(r => r.Kind != WrapKind.Service).ToList();
            records.Add(wrap);
            return vault with { Records = records };
        }
        finally
        {
            // The decoded key bytes are zeroed whether the wrap succeeds or throws.
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    /// <summary>Open the vault with a released service key, or <c>null</c> if no
    /// route exists or the key is not the one that made it.</summary>
    public static DataEncryptionKey? Open(VaultFile vault, KeyVault keys, string released)
    {
        if (string.IsNullOrWhiteSpace(released)) return null;

        var record = vault.Records.FirstOrDefault(r => r.Kind == WrapKind.Service);
        if (record is null) return null;

        byte[] kek;
        try
        {
            kek = Convert.FromBase64String(released);
        }
        catch (FormatException)
        {
            return null;
        }

        try
        {
            // A wrong length is treated as a refusal, the same as a key that fails to unwrap.
            return kek.Length == 32 ? keys.UnwrapWithKek(record, kek) : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }
}
