/*
 * Exchanges a setup code and this computer's name for the installation's identity in a single JSON
 * POST to Core. A rejected code, an unreadable reply, a timeout or an unreachable host each come
 * back as a failed EnrollmentResult carrying a message for the user.
 */
using System.Net.Http.Json;

namespace BatchBilling.App.Registration;

/// <summary>
/// Uses a setup code to obtain this installation's identity in one step.
/// </summary>
public sealed class EnrollmentClient
{
    private readonly HttpClient _http;

    public EnrollmentClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<EnrollmentResult> EnrollAsync(
        string coreBaseUrl, string code, string machineName, CancellationToken ct = default)
    {
        // Trimming the trailing slash means a base address given with or without one still yields
        // a single slash before the path.
        var url = coreBaseUrl.TrimEnd('/') + "/api/batchbilling/enroll";

        try
        {
            var response = await _http.PostAsJsonAsync(url, new { code, machineName }, ct);
            if (!response.IsSuccessStatusCode)
                return EnrollmentResult.Failed(
                    "That setup code was not accepted. Check it, or ask for a new one to be issued.");

            var payload = await response.Content.ReadFromJsonAsync<EnrollmentResponse>(ct);
            // A reply without a ClientId is treated as unreadable, even when the status was a
            // success.
            if (payload is null || string.IsNullOrWhiteSpace(payload.ClientId))
                return EnrollmentResult.Failed("Core sent a reply this version cannot read.");

            return EnrollmentResult.Succeeded(payload);
        }
        catch (TaskCanceledException)
        {
            // This catch covers both the HttpClient timeout (30 seconds when the client is created
            // here) and cancellation through ct, and both get the same message.
            return EnrollmentResult.Failed(
                "Core did not answer in time. Check this computer's internet connection and try again.");
        }
        catch (HttpRequestException)
        {
            // Any other exception, such as a reply body that is not valid JSON, is not caught here
            // and reaches the caller.
            return EnrollmentResult.Failed(
                $"Could not reach {coreBaseUrl}. Check the address and this computer's connection.");
        }
    }
}
