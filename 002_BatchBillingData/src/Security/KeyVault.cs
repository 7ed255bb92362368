/*
 * Wraps a data encryption key with AES-GCM under a 32-byte key-encryption key. That key is either
 * derived from a secret with Argon2id, whose salt and cost settings are stored in the record, or
 * supplied directly for Service records. Each record holds a base64 nonce, ciphertext and tag. The
 * install id is bound in as associated data, so a record opens only under the same install id.
 * Records are gathered in a VaultFile, which is serialized as indented JSON with enum names.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using Konscious.Security.Cryptography;

namespace BatchBilling.Data.Security;

public sealed record WrapRecord
{
    public required WrapKind Kind { get; init; }

    /// <summary>
    /// Salt is null for Service records; Unwrap relies on that to refuse opening them from a
    /// secret.
    /// </summary>
    public string? Salt { get; init; }

    public required string Nonce { get; init; }

    public required string Ciphertext { get; init; }

    public required string Tag { get; init; }

    public int MemoryKib { get; init; }

    public int Iterations { get; init; }

    public int Lanes { get; init; }

    public DateTimeOffset WrittenUtc { get; init; }
}

public sealed record VaultFile
{
    public int Version { get; init; } = 1;

    public required string InstallId { get; init; }

    public List<WrapRecord> Records { get; init; } = [];
}

public sealed class KeyVault
{
    /// <summary>
    /// The defaults are 64 MiB of memory, three passes and four lanes. The values actually used are
    /// stored in each record, so Unwrap derives with the record's own settings rather than these
    /// constants.
    /// </summary>
    public const int DefaultMemoryKib = 64 * 1024;

    public const int DefaultIterations = 3;

    public const int DefaultLanes = 4;

    private const int SaltBytes = 16;

    private const int NonceBytes = 12;

    private const int TagBytes = 16;

    private const int KekBytes = 32;

    private readonly string _installId;

    public KeyVault(string installId)
    {
        _installId = installId;
    }

    public WrapRecord Wrap(DataEncryptionKey key, WrapKind kind, ReadOnlySpan<byte> secret, DateTimeOffset now, int memoryKib = DefaultMemoryKib, int iterations = DefaultIterations, int lanes = DefaultLanes)
    {
        if (kind == WrapKind.Service)
        {
            throw new ArgumentException("A service record wraps a key the server supplies, not a derived one. Use WrapWithKek.", nameof(kind));
        }

        byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] kek = Derive(secret, salt, memoryKib, iterations, lanes);
        try
        {
            WrapRecord record = Seal(key, kind, kek, now);
            // Seal produces the record without derivation data. The with-expression adds the salt
            // and cost settings Unwrap needs to re-derive the same key-encryption key.
            return record with { Salt = Convert.ToBase64String(salt), MemoryKib = memoryKib, Iterations = iterations, Lanes = lanes };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    public WrapRecord WrapWithKek(DataEncryptionKey key, ReadOnlySpan<byte> kek, DateTimeOffset now)
    {
        return Seal(key, WrapKind.Service, kek, now);
    }

    public DataEncryptionKey? Unwrap(WrapRecord record, ReadOnlySpan<byte> secret)
    {
        // A record without a salt was wrapped with a supplied key and cannot be opened from a
        // secret; an empty secret (which Argon2 will not take) opens nothing either.
        if (record.Salt is null || secret.IsEmpty)
        {
            return null;
        }

        byte[] kek = Derive(secret, Convert.FromBase64String(record.Salt), record.MemoryKib, record.Iterations, record.Lanes);
        try
        {
            return Open(record, kek);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    public DataEncryptionKey? UnwrapWithKek(WrapRecord record, ReadOnlySpan<byte> kek)
    {
        return Open(record, kek);
    }

    private WrapRecord Seal(DataEncryptionKey key, WrapKind kind, ReadOnlySpan<byte> kek, DateTimeOffset now)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        // GCM ciphertext is as long as its plaintext. 32 bytes matches DataEncryptionKey.Bytes, so
        // this is also the length Open decrypts into.
        byte[] ciphertext = new byte[KekBytes];
        byte[] tag = new byte[TagBytes];

        using AesGcm cipher = new(kek, TagBytes);
        cipher.Encrypt(nonce, key.Span, ciphertext, tag, AssociatedData());

        return new WrapRecord
        {
            Kind = kind,
            Nonce = Convert.ToBase64String(nonce),
            Ciphertext = Convert.ToBase64String(ciphertext),
            Tag = Convert.ToBase64String(tag),
            WrittenUtc = now,
        };
    }

    private DataEncryptionKey? Open(WrapRecord record, ReadOnlySpan<byte> kek)
    {
        // A wrong-length key returns null. A wrong secret, any altered field or a different
        // install id makes Decrypt throw, and that also returns null after zeroing the buffer. On
        // success, Adopt copies the buffer and zeroes it.
        if (kek.Length != KekBytes)
        {
            return null;
        }

        byte[] key = new byte[KekBytes];
        try
        {
            using AesGcm cipher = new(kek, TagBytes);
            cipher.Decrypt(
                Convert.FromBase64String(record.Nonce),
                Convert.FromBase64String(record.Ciphertext),
                Convert.FromBase64String(record.Tag),
                key,
                AssociatedData());

            return DataEncryptionKey.Adopt(key);
        }
        catch (Exception error) when (error is CryptographicException or FormatException or ArgumentException)
        {
            CryptographicOperations.ZeroMemory(key);
            return null;
        }
    }

    private byte[] AssociatedData()
    {
        // The install id's UTF-8 bytes are authenticated but not encrypted. Sealing and opening
        // must both use the same install id.
        return Encoding.UTF8.GetBytes(_installId);
    }

    private static byte[] Derive(ReadOnlySpan<byte> secret, byte[] salt, int memoryKib, int iterations, int lanes)
    {
        using Argon2id derive = new(secret.ToArray())
        {
            Salt = salt,
            MemorySize = memoryKib,
            Iterations = iterations,
            DegreeOfParallelism = lanes,
        };
        // Argon2id is asked for exactly 32 bytes, the AES-256 key size that Open requires.
        return derive.GetBytes(KekBytes);
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(VaultFile vault)
    {
        return JsonSerializer.Serialize(vault, Json);
    }

    /// <summary>
    /// Malformed JSON returns null instead of throwing. The literal text "null" also returns null.
    /// </summary>
    public static VaultFile? Deserialize(string text)
    {
        try
        {
            return JsonSerializer.Deserialize<VaultFile>(text, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
