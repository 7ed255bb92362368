using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BatchBilling.Licensing;

namespace BatchBilling.App.Registration;

/// <summary>Sends a setup code or a setup-code-free claim to Core and collects the reply.</summary>
/// <remarks>
/// Kept free of any UI so the redemption path can be exercised against a real HTTP endpoint. Two
/// front doors into the same installation flow: <see cref="EnrollAsync"/> sends the manual setup code
/// (anonymous endpoint), <see cref="ClaimAsync"/> carries the signed-in customer's bearer token.
/// </remarks>
public sealed class EnrollmentClient
{
    private readonly HttpClient _http;

    public EnrollmentClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<EnrollmentResult> EnrollAsync(string coreBaseUrl, string code, string machineName, CancellationToken ct = default)
    {
        var endpoint = coreBaseUrl.TrimEnd('/') + "/api/batchbilling/enroll";

        try
        {
            // The code and machine name are sent with no authorization header; this endpoint is
            // anonymous.
            using var response = await _http.PostAsJsonAsync(endpoint, new { code, machineName }, ct);

            // Every failure status gets the same message, so a network-level refusal and a wrong
            // code read the same to the user.
            if (!response.IsSuccessStatusCode)
            {
                return EnrollmentResult.Failed("That setup code was not accepted. Check it, or ask for a new one to be issued.");
            }

            var payload = await response.Content.ReadFromJsonAsync<EnrollmentResponse>(ct);
            // A reply without a client id cannot be stored as a registration, so it counts as a
            // failure.
            if (payload is null || string.IsNullOrWhiteSpace(payload.ClientId))
            {
                return EnrollmentResult.Failed("Core sent a reply this version cannot read.");
            }

            return EnrollmentResult.Succeeded(payload);
        }
        catch (TaskCanceledException)
        {
            return EnrollmentResult.Failed("Core did not answer in time. Check this computer's internet connection and try again.");
        }
        catch (HttpRequestException)
        {
            return EnrollmentResult.Failed($"Could not reach {coreBaseUrl}. Check the address and this computer's connection.");
        }
    }

    /// <summary>
    /// Sends the signed-in customer's access token to Core and collects the registration.
    /// <paramref name="existingClientId"/> lets an installation that can no longer reach its stored
    /// credentials ask for its existing identity rather than a new one.
    /// </summary>
    public async Task<EnrollmentResult> ClaimAsync(string coreBaseUrl, string accessToken, string machineName, int? installId = null, string? existingClientId = null, CancellationToken ct = default)
    {
        var endpoint = coreBaseUrl.TrimEnd('/') + "/api/batchbilling/claim";

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = JsonContent.Create(new { machineName, installId, existingClientId });
            // The request is disposed with the method because the using is declared after it is
            // built.
            using var _ = request;
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await _http.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                // A refusal that carries a plain sentence from Core is shown as it stands; any other
                // body falls through to the generic line.
                var detail = await SafeMessageAsync(response, ct);
                var message = detail ?? "This computer could not be registered. Sign in again, or ask for a setup code instead.";
                return EnrollmentResult.Failed(message);
            }

            var payload = await response.Content.ReadFromJsonAsync<EnrollmentResponse>(ct);
            if (payload is null || string.IsNullOrWhiteSpace(payload.ClientId))
            {
                return EnrollmentResult.Failed("Core sent a reply this version cannot read.");
            }

            return EnrollmentResult.Succeeded(payload);
        }
        catch (TaskCanceledException)
        {
            return EnrollmentResult.Failed("Core did not answer in time. Check this computer's internet connection and try again.");
        }
        catch (HttpRequestException)
        {
            return EnrollmentResult.Failed($"Could not reach {coreBaseUrl}. Check the address and this computer's connection.");
        }
    }

    /// <summary>
    /// Extracts Core's sentence from a refused-claim response, or null when the body is not a plain
    /// sentence. Only a 400 is read; a body that is empty, too long or looks like markup belongs in the
    /// generic branch, not in a dialog.
    /// </summary>
    private static async Task<string?> SafeMessageAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.StatusCode != HttpStatusCode.BadRequest)
        {
            return null;
        }

        try
        {
            var raw = await response.Content.ReadAsStringAsync(ct);
            // Surrounding quotes are stripped so a JSON string body displays as plain text.
            var text = raw.Trim().Trim('"');
            // Empty, long (400 characters or more) or tag-like bodies return null so markup never
            // reaches a dialog.
            return text.Length > 0 && text.Length < 400 && !text.StartsWith('<') ? text : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
