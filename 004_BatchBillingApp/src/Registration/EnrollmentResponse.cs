using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using BatchBilling.Licensing;
using BatchBilling.Mapper.Model;

namespace BatchBilling.App.Registration;

/// <summary>
/// The billing service's answer to a successful enrollment — everything the client needs to authenticate
/// to the API and renew its own registration afterwards.
/// </summary>
public sealed record EnrollmentResponse
{
    /// <summary>Base URL of the billing API, ending in "/".</summary>
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; init; } = string.Empty;

    /// <summary>OAuth 2.0 token endpoint.</summary>
    [JsonPropertyName("tokenUrl")]
    public string TokenUrl { get; init; } = string.Empty;

    /// <summary>The client's own OAuth credentials (client-credentials grant).</summary>
    [JsonPropertyName("clientId")]
    public string ClientId { get; init; } = string.Empty;

    /// <summary>The OAuth 2.0 client secret.</summary>
    [JsonPropertyName("clientSecret")]
    public string ClientSecret { get; init; } = string.Empty;

    /// <summary>When the issued registration expires.</summary>
    [JsonPropertyName("registrationExpiresUtc")]
    public DateTimeOffset RegistrationExpiresUtc { get; init; }

    /// <summary>When the registration was issued.</summary>
    [JsonPropertyName("registrationIssuedUtc")]
    public DateTimeOffset RegistrationIssuedUtc { get; init; }

    /// <summary>Back-compat (single-provider enrollments): the first org's default practice.</summary>
    [JsonPropertyName("provider")]
    public ProviderPayload? Provider { get; init; }

    /// <summary>Every organization the registration covers (1:N).</summary>
    [JsonPropertyName("providers")]
    public List<ProviderPayload>? Providers { get; init; }

    /// <summary>
    /// Prefers the "providers" list whenever it has at least one entry and falls back to the single
    /// "provider" only when the list is null or empty. Entries whose conversion yields null are
    /// dropped, so a non-empty list can still produce an empty result. With no providers at all,
    /// the result is an empty list, never null.
    /// </summary>
    public List<BillingProvider> ProviderList() =>
        Providers is { Count: > 0 } ps
            ? [.. ps.Select(p => p.ToBillingProvider()).OfType<BillingProvider>()]
            : Provider?.ToBillingProvider() is { } single ? [single] : [];
}

/// <summary>Outcome of an enrollment call.</summary>
public sealed record EnrollmentResult(bool Success, string? Error, EnrollmentResponse? Response)
{
    /// <summary>
    /// Success always carries a response and a null error.
    /// </summary>
    public static EnrollmentResult Succeeded(EnrollmentResponse response) => new(true, null, response);
    /// <summary>
    /// Failure always carries an error and a null response, so callers can branch on Success alone.
    /// </summary>
    public static EnrollmentResult Failed(string error) => new(false, error, null);
}
