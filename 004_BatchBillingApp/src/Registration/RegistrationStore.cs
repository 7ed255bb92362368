using System.IO;
using System.Text.Json;
using BatchBilling.Data;
using BatchBilling.Licensing;
using BatchBilling.Mapper.Model;

namespace BatchBilling.App.Registration;

/// <summary>Everything the app needs to operate one enrolled client: the registration claims, the
/// authenticated-API client credentials, and that client's org(s).</summary>
public sealed record StoredRegistration
{
    public required BatchBilling.Licensing.Registration Registration { get; init; }

    public BillingProvider? Provider { get; init; }

    public IReadOnlyList<BillingProvider>? Providers { get; init; }

    /// <summary>
    /// Same fallback as on the enrollment response: a non-empty Providers list wins, otherwise the
    /// single Provider, otherwise an empty list.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] // derived view, not state — don't widen v1 persisted files
    public IReadOnlyList<BillingProvider> ProviderList =>
        Providers is { Count: > 0 } ps ? ps : Provider is { } single ? [single] : [];

    /// <summary>The client's own OAuth 2.0 credentials, returned once at enrollment. Secret — never logged.</summary>
    public required string ClientSecret { get; init; }
}

/// <summary>
/// Persists the enrollment result + the registration's high-water timestamp. Stored DPAPI-protected in
/// the shared Batch Billing folder. The high-water mark is the monotonic clock floor: it only ever moves
/// forward from real responses, never from local time.
/// </summary>
public sealed class RegistrationStore
{
    private static readonly SecretProtector Protector = SecretProtector.For("BatchBilling.Registration.v1");

    private readonly string _path;

    public RegistrationStore(string? path = null)
    {
        _path = path ?? AppPaths.InShared("registration.dat");
    }

    public string FilePath => _path;

    /// <summary>Load and unprotect the store; null if absent or undecryptable.</summary>
    public StoredRegistration? Load()
    {
        // A missing file and an undecryptable one both come back as null, and the caller treats
        // either as unregistered.
        if (!File.Exists(_path)) return null;
        try
        {
            byte[] data = File.ReadAllBytes(_path);
            byte[] clear = Protector.Unprotect(data);
            return JsonSerializer.Deserialize<StoredRegistration>(clear);
        }
        catch (Exception)
        {
            return null; // corrupt / wrong machine → treat as unregistered
        }
    }

    public void Save(StoredRegistration registration)
    {
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        byte[] clear = JsonSerializer.SerializeToUtf8Bytes(registration);
        byte[] protectedBytes = Protector.Protect(clear);

        string tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, protectedBytes);
        File.Move(tmp, _path, overwrite: true); // atomic replace
    }

    /// <summary>Replace the org roster, touching nothing else. True when it changed (a grouped registration
    /// gaining or losing an org); false when it didn't.</summary>
    public bool UpdateProviders(IReadOnlyList<BillingProvider> providers)
    {
        // An empty or null roster is refused rather than stored, so a bad response cannot wipe out
        // the org list.
        if (providers is not { Count: > 0 }) return false;
        StoredRegistration? cur = Load();
        if (cur is null) return false;

        // Compares element by element in order, so the same orgs in a new order count as a change
        // and are saved.
        if (cur.ProviderList.SequenceEqual(providers)) return false;
        // Provider is kept equal to the first org so that readers of the single-provider field
        // still see a valid value.
        Save(cur with { Providers = providers, Provider = providers[0] });
        return true;
    }

    /// <summary>
    /// Apply fresh, signature-verified claims from a validate/check response. Returns true when the
    /// expiry changed (the caller should push it to the scheduler). Never called with unverified input.
    /// </summary>
    public bool UpdateRegistration(DateTimeOffset expiresUtc, DateTimeOffset? issuedUtc)
    {
        StoredRegistration? cur = Load();
        if (cur is null) return false;

        bool expiryChanged = cur.Registration.ExpiresUtc != expiresUtc;
        // A null issued time means "not reported": the stored value is kept and the change is not
        // counted.
        bool issuedChanged = issuedUtc.HasValue && cur.Registration.IssuedUtc != issuedUtc;

        // Saves even when nothing changed, so LastCheckedUtc always records this check.
        Save(cur with
        {
            Registration = cur.Registration with
            {
                ExpiresUtc = expiresUtc,
                IssuedUtc = issuedUtc ?? cur.Registration.IssuedUtc,
                LastCheckedUtc = DateTimeOffset.UtcNow,
            },
        });

        // True when either the expiry or the issued time changed, not only the expiry.
        return expiryChanged || issuedChanged;
    }

    /// <summary>Force the stored registration expired, immediately. Powers the hub's "deactivate this
    /// installation" authority (revocation): the entitlement lock engages on the next tick instead of at
    /// the next renewal — the same state that client-side clock tampering produces.</summary>
    public void Revoke()
    {
        StoredRegistration? cur = Load();
        if (cur is null) return;
        // The expiry is set to the current local time, so the registration reads as expired from
        // this moment on.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        Save(cur with
        {
            Registration = cur.Registration with { ExpiresUtc = now, LastCheckedUtc = now },
        });
    }

    /// <summary>Advance the monotonic high-water clock (only moves forward).</summary>
    public void MarkSeen(DateTimeOffset now)
    {
        StoredRegistration? cur = Load();
        if (cur is null) return;

        DateTimeOffset? hw = cur.Registration.HighWaterUtc;

        // The mark only moves forward: an earlier or equal time is ignored. For example, with the
        // mark at 10:00, a call with 09:58 leaves it at 10:00, and one with 10:05 moves it to
        // 10:05.
        if (hw.HasValue && hw.Value >= now) return;

        Save(cur with
        {
            Registration = cur.Registration with { HighWaterUtc = now },
        });
    }
}
