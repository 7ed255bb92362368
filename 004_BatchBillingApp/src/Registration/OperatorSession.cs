using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BatchBilling.Data;

namespace BatchBilling.App.Registration;

/// <summary>
/// The signed-in person: Person Id + display name. Offline continuity across restarts for up to
/// <see cref="OperatorSessionStore.GraceDays"/> without the hub, but NOT an entitlement — the client registration still gates
/// the license, so sharing an operator file gains nothing without also copying <c>registration.dat</c>.
/// </summary>
public sealed record OperatorSession
{
    /// <summary>The person — the auth principal and the digital signature.</summary>
    public required int PersonId { get; init; }

    public required string Name { get; init; }

    public string? Email { get; init; }

    /// <summary>The organization this operator is working under: the default for new sweeps and the sweep
    /// being viewed, never a restriction (0 = none chosen; the client's first org stands in).</summary>
    public int ActiveClientId { get; init; }

    public required DateTimeOffset SignedInUtc { get; init; }

    /// <summary>Last successful server verification (IsActiveUser / fresh sign-in) — offline gate anchor.</summary>
    public required DateTimeOffset LastVerifiedUtc { get; init; }

    /// <summary>Rotating OAuth2 refresh token (null after a legacy sign-in with no token fallback).</summary>
    public string? RefreshToken { get; init; }

    /// <summary>Within the grace window of the last successful server verification.</summary>
    public bool IsUsableAt(DateTimeOffset now) => LastVerifiedUtc <= now && now - LastVerifiedUtc < TimeSpan.FromDays(OperatorSessionStore.GraceDays);
}

/// <summary>
/// Holds the last-good operator session, DPAPI-protected like <see cref="RegistrationStore"/>.
/// </summary>
public sealed class OperatorSessionStore
{
    /// <summary>Days the last server verification is trusted before a fresh sign-in is required.</summary>
    public const int GraceDays = 30;

    private static readonly SecretProtector Protector = SecretProtector.For(SecretProtector.OperatorPurpose);

    private readonly string _path;

    public OperatorSessionStore(string? path = null)
    {
        _path = path ?? AppPaths.InShared("operator.dat");
    }

    public string FilePath => _path;

    /// <summary>
    /// Returns null for both a missing file and an unreadable one, so the caller cannot tell a
    /// signed-out operator from a corrupt file.
    /// </summary>
    public OperatorSession? Load()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            return JsonSerializer.Deserialize<OperatorSession>(Protector.Unprotect(File.ReadAllBytes(_path)));
        }
        catch (Exception)
        {
            return null; // corrupt / wrong machine → treat as signed out; caller asks for a fresh login
        }
    }

    public void Save(OperatorSession session)
    {
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        byte[] clear = JsonSerializer.SerializeToUtf8Bytes(session);
        byte[] protectedBytes = Protector.Protect(clear);

        // The write goes to a sibling temp file that is then moved over the target, so a crash
        // mid-write leaves the previous session intact instead of a truncated file.
        string tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, protectedBytes);
        File.Move(tmp, _path, overwrite: true); // atomic
    }

    /// <summary>Refresh the offline-grace anchor after a server round trip that confirmed the person is active,
    /// optionally rotating the stored refresh token.</summary>
    public void MarkVerified(DateTimeOffset now, string? refreshToken = null)
    {
        // Only an existing session can be refreshed. With no stored session this does nothing, so
        // a fresh sign-in must Save first.
        OperatorSession? cur = Load();
        if (cur is null) return;
        // A null or blank token keeps the stored one, so a verification that returns no new token
        // does not erase the rotating refresh token.
        Save(cur with { LastVerifiedUtc = now, RefreshToken = string.IsNullOrWhiteSpace(refreshToken) ? cur.RefreshToken : refreshToken });
    }

    public void SignOut()
    {
        try
        {
            // Any deletion failure is swallowed. A session left on disk stays usable until its
            // grace window runs out.
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (Exception)
        {
            /* best effort — leaving a stale file hides the lock until grace expires */
        }
    }
}
