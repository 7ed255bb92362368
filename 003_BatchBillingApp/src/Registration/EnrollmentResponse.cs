using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BatchBilling.Licensing;
using BatchBilling.Mapper.Model;

namespace BatchBilling.App.Registration;

/// <summary>The portal's enrollment reply: everything after the install key.</summary>
public sealed record EnrollmentResponse
{
    /// <summary>The licensing API base URL (uploads and check-ins).</summary>
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; init; } = string.Empty;

    /// <summary>
    /// The token endpoint the client id and secret are exchanged at.
    /// </summary>
    [JsonPropertyName("tokenUrl")]
    public string TokenUrl { get; init; } = string.Empty;

    /// <summary>The fixed client id from the quote.</summary>
    [JsonPropertyName("clientId")]
    public string ClientId { get; init; } = string.Empty;

    /// <summary>The minted secret, returned exactly once.</summary>
    [JsonPropertyName("clientSecret")]
    public string ClientSecret { get; init; } = string.Empty;

    /// <summary>
    /// When the registration lapses; the store keeps this as the expiry that check-in renews and
    /// revocation pulls to now.
    /// </summary>
    [JsonPropertyName("registrationExpiresUtc")]
    public DateTimeOffset RegistrationExpiresUtc { get; init; }

    /// <summary>
    /// When the portal issued this registration; check-in may later replace it.
    /// </summary>
    [JsonPropertyName("registrationIssuedUtc")]
    public DateTimeOffset RegistrationIssuedUtc { get; init; }

    /// <summary>The provider, as the portal sent it.</summary>
    [JsonPropertyName("provider")]
    public ProviderPayload Provider { get; init; }
}

/// <summary>The outcome of an enrolment: success and its registration, or the reason it failed.</summary>
public sealed record EnrollmentResult(bool Success, string? Error, EnrollmentResponse? Response)
{
    /// <summary>A successful enrolment and its registration.</summary>
    /// <param name="response">The minted registration, returned exactly once.</param>
    /// <returns>The successful result.</returns>
    public static EnrollmentResult Succeeded(EnrollmentResponse response) => new(true, null, response);

    /// <summary>A failed enrolment and its reason.</summary>
    /// <param name="error">The reason the enrolment failed.</param>
    /// <returns>The failed result.</returns>
    public static EnrollmentResult Failed(string error) => new(false, error, null);
}
