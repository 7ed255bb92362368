using System.Security.Cryptography;
using System.Text;

namespace BatchBilling.Data.Security;

/// <summary>
/// The escrow code handed to someone who cannot remember their passphrase.
///
/// <para>A character alphabet with the look-alikes already removed — no
/// <c>O</c>, no <c>l/I</c> — because this code is *spoken*: over the
/// phone to a front desk, read off a printout, typed from a shoebox. A code
/// that has to be read twice is a code that locks people out, and a locked-out
/// practice is the outcome this whole exercise was meant to prevent.</para>
///
/// <para>20 characters is ~100 bits of entropy (32^20), which is more than
/// enough for a 256-bit wrap and already beyond a grindable secret.
/// Generated with the platform CSPRNG and never stored anywhere except the
/// vault under its wrap.</para>
/// </summary>
public static class RecoveryCode
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Characters in a code, before grouping.</summary>
    public const int Characters = 20;

    private const int GroupSize = 4;

    public static string New()
    {
        // Capacity is 20 characters plus 20 / 4 = 5, one more than the four dashes actually
        // written.
        var sb = new StringBuilder(Characters + Characters / GroupSize);
        for (int i = 0; i < Characters; i++)
        {
            // A dash goes before every fourth character except the first, giving five groups of
            // four, e.g. XXXX-XXXX-XXXX-XXXX-XXXX.
            if (i > 0 && i % GroupSize == 0) sb.Append('-');
            sb.Append(Alphabet[Pick()]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Rejection sampling, so the distribution is exactly uniform whatever the
    /// alphabet's length.
    /// </summary>
    private static int Pick()
    {
        const int span = byte.MaxValue + 1;
        // With 32 symbols, 256 % 32 is 0, so the limit is 256 and no byte is ever rejected; a
        // length that does not divide 256 would shrink the limit and force redraws.
        int limit = span - span % Alphabet.Length;
        byte b;
        do
        {
            b = RandomNumberGenerator.GetBytes(1)[0];
        }
        while (b >= limit);

        // Only bytes below the limit reach here, so every index is equally likely.
        return b % Alphabet.Length;
    }

    /// <summary>
    /// Whatever the person typed, normalised back to the form the wrap was made
    /// with — upper-case, dashes dropped, whitespace dropped, and the characters
    /// we never generate (<c>I</c>, <c>L</c>, <c>O</c>) mapped to what they must
    /// have been meant to be.
    ///
    /// <para>That mapping is the whole point of omitting the look-alikes: it
    /// makes the code forgiving at the receiving end.</para>
    /// </summary>
    public static string Normalize(string? typed)
    {
        // Null, empty and blank input all become the empty string, which LooksLikeOne then rejects
        // on length.
        if (string.IsNullOrWhiteSpace(typed)) return string.Empty;

        var sb = new StringBuilder(typed.Length);
        string upper = typed.ToUpperInvariant();
        for (int i = 0; i < upper.Length; i++)
        {
            char c = upper[i];
            // Dashes, spaces and any other punctuation are dropped here, so the grouping never
            // affects the secret.
            if (!char.IsLetterOrDigit(c)) continue;

            sb.Append(c switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => c,
            });
        }
        return sb.ToString();
    }

    /// <summary>True if the normalised input could *be* a code, before trying it.</summary>
    public static bool LooksLikeOne(string? typed)
    {
        string clean = Normalize(typed);
        // Length and alphabet are both checked, because the mapping above never removes a
        // character that the alphabet does not contain.
        return clean.Length == Characters && clean.All(c => Alphabet.Contains(c));
    }

    /// <summary>The secret bytes an attempt should be hashed into.</summary>
    public static byte[] ToSecret(string? typed) => Encoding.UTF8.GetBytes(Normalize(typed));
}
