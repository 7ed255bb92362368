using System;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Versioning;

namespace BatchBilling.Data;

/// <summary>
/// Protects values this installation has to write to disk and later read
/// back, such as the database password. The protected bytes are stored as
/// base-64 text, because the application's settings file is JSON and cannot
/// hold raw bytes directly.
///
/// DPAPI is the protection on Windows. On every other operating system the
/// same values go through AES-256-GCM, with the key derived through HKDF's
/// extract-and-expand step.
/// </summary>
public static class SecretProtection
{
    /// <summary>
    /// Changing this string makes stored database secrets unreadable.
    /// </summary>
    private static readonly SecretProtector Protector =
        SecretProtector.For(SecretProtector.DatabasePurpose);

    /// Encrypts a value so it can be stored on disk. Returns the input
    /// unchanged when it is null or empty.
    public static string Protect(string value)
    {
        // Null and empty values are stored as they are, so an unset password stays unset on disk.
        if (string.IsNullOrEmpty(value)) return value;
        byte[] bytes = Protector.Protect(Encoding.UTF8.GetBytes(value));
        return Convert.ToBase64String(bytes);
    }

    /// Reverses Protect. Returns the input unchanged when it is null or empty.
    public static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        // Throws FormatException when the stored text is not valid base-64.
        byte[] bytes = Protector.Unprotect(Convert.FromBase64String(value));
        return Encoding.UTF8.GetString(bytes);
    }
}

/// <summary>
/// A protector bound to one purpose, so a value written for one role cannot be
/// read back in another. Registration and operator values use different
/// purposes from the database connection string.
/// </summary>
public sealed class SecretProtector
{
    public const string DatabasePurpose = "BatchBilling.Database.v1";
    public const string RegistrationPurpose = "BatchBilling.Registration.v1";
    public const string OperatorPurpose = "BatchBilling.Operator.v1";

    private readonly byte[] _purpose;

    /// <summary>
    /// The purpose feeds the key or entropy, so changing a purpose string makes values already
    /// stored under it unreadable.
    /// </summary>
    private SecretProtector(string purpose) { _purpose = Encoding.UTF8.GetBytes(purpose); }

    public static SecretProtector For(string purpose)
    {
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        return new SecretProtector(purpose);
    }

    private static readonly IPlatformSecretProtector Platform = SelectPlatform();

    private static IPlatformSecretProtector SelectPlatform()
    {
        // Chosen once per process; every purpose shares this platform protector.
        if (OperatingSystem.IsWindows()) return new DpapiSecretProtector();
        return new MachineKeySecretProtector();
    }

    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        return Platform.Protect(plaintext, _purpose);
    }

    public byte[] Unprotect(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        return Platform.Unprotect(ciphertext, _purpose);
    }
}

/// <summary>
/// Windows DPAPI, with the purpose bytes as optional entropy so each purpose's
/// ciphertext is distinct.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DpapiSecretProtector : IPlatformSecretProtector
{
    public byte[] Protect(byte[] plaintext, byte[] purpose)
        => ProtectedData.Protect(plaintext, purpose, DataProtectionScope.LocalMachine);

    public byte[] Unprotect(byte[] ciphertext, byte[] purpose)
        => ProtectedData.Unprotect(ciphertext, purpose, DataProtectionScope.LocalMachine);
}

/// <summary>
/// AES-256-GCM, envelope format:
///
///   [0]      version byte (1)
///   [1..13)  12-byte random nonce
///   [13..29) 16-byte authentication tag
///   [29..)   ciphertext
///
/// No header is bound as additional data: the version byte is constant, the
/// nonce is random, and the purpose is not carried in the envelope at all (it
/// is mixed into key derivation).
///
/// The key is HKDF-SHA256 (extract + expand) over the machine identity, with
/// the purpose as the info string, so each purpose's values are distinct.
/// </summary>
internal sealed class MachineKeySecretProtector : IPlatformSecretProtector
{
    private const byte Version = 1;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private const int KeyLength = 32;
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("BatchBilling.SecretProtector.v1");

    private readonly string _identity;

    public MachineKeySecretProtector() : this(null) { }

    /// <param name="identity">
    /// The machine identity to derive from. Null means MachineIdentity.Value.
    /// </param>
    internal MachineKeySecretProtector(string identity)
    {
        // Null is kept as an empty string, and the machine identity is read only when a key is
        // derived.
        _identity = identity ?? string.Empty;
    }

    public byte[] Protect(byte[] plaintext, byte[] purpose)
    {
        // The envelope is header plus plaintext length. A 10-byte plaintext gives 1 + 12 + 16 + 10
        // = 39 bytes.
        var envelope = new byte[1 + NonceLength + TagLength + plaintext.Length];
        envelope[0] = Version;
        var nonce = envelope.AsSpan(1, NonceLength);
        var tag = envelope.AsSpan(1 + NonceLength, TagLength);
        var ciphertext = envelope.AsSpan(1 + NonceLength + TagLength);

        // A fresh random nonce on every call means the same value protected twice gives different
        // bytes. GCM must never reuse a nonce under the same key.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(DeriveKey(purpose), TagLength);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);
        return envelope;
    }

    public byte[] Unprotect(byte[] ciphertext, byte[] purpose)
    {
        // Anything under 29 bytes cannot hold the header. Exactly 29 bytes is a protected empty
        // plaintext.
        if (ciphertext.Length < 1 + NonceLength + TagLength || ciphertext[0] != Version)
            throw new CryptographicException("The stored value was not written by this installation, or has been altered.");

        var nonce = ciphertext.AsSpan(1, NonceLength);
        var tag = ciphertext.AsSpan(1 + NonceLength, TagLength);
        var encrypted = ciphertext.AsSpan(1 + NonceLength + TagLength);
        var plaintext = new byte[encrypted.Length];

        using var aes = new AesGcm(DeriveKey(purpose), TagLength);
        // Throws when the tag does not match: the bytes were altered, or the machine identity or
        // purpose differs from when they were written.
        aes.Decrypt(nonce, encrypted, tag, plaintext);
        return plaintext;
    }

    /// <summary>
    /// The key is derived again on every call. The same identity and purpose always give the same
    /// key.
    /// </summary>
    private byte[] DeriveKey(byte[] purpose) => HKDF.DeriveKey(
        HashAlgorithmName.SHA256,
        Encoding.UTF8.GetBytes(_identity.Length == 0 ? MachineIdentity.Value : _identity),
        KeyLength, Salt, purpose);
}
