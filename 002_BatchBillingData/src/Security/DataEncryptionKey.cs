/*
 * Holds a 32-byte data key in an array that stays pinned for the object's lifetime, so the runtime
 * does not relocate it and leave copies elsewhere in memory. It hands the key out as a read-only
 * span or as hex text, and it zeroes the array on disposal.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BatchBilling.Data.Security;

public sealed class DataEncryptionKey : IDisposable
{
    public const int Bytes = 32;

    private readonly byte[] _key;
    private GCHandle _pin;
    private bool _disposed;

    private DataEncryptionKey(byte[] key)
    {
        _key = key;
        _pin = GCHandle.Alloc(_key, GCHandleType.Pinned);
    }

    public static DataEncryptionKey Create() => new(RandomNumberGenerator.GetBytes(Bytes));

    /// <summary>
    /// Throws on any length other than 32. It copies the bytes into its own array and then zeroes
    /// the caller's array, so the caller's buffer is always wiped after a successful call.
    /// </summary>
    public static DataEncryptionKey Adopt(byte[] key)
    {
        if (key.Length != Bytes)
        {
            throw new ArgumentException($"A data encryption key is {Bytes} bytes.", nameof(key));
        }

        byte[] copy = new byte[Bytes];
        Array.Copy(key, copy, Bytes);
        CryptographicOperations.ZeroMemory(key);
        return new DataEncryptionKey(copy);
    }

    /// <summary>
    /// Reads the live array. After Dispose it throws rather than returning zeroed bytes.
    /// </summary>
    public ReadOnlySpan<byte> Span
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _key;
        }
    }

    /// <summary>
    /// Turns the 32 key bytes into 64 uppercase hex characters, the form Export embeds in the
    /// ATTACH statement.
    /// </summary>
    public string ToSqlCipherHex()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Convert.ToHexString(_key);
    }

    /// <summary>
    /// A repeated call returns at once. The key is zeroed before the pin is freed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        CryptographicOperations.ZeroMemory(_key);
        if (_pin.IsAllocated)
        {
            _pin.Free();
        }

        _disposed = true;
    }
}
