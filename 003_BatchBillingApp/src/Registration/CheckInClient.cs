using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BatchBilling.Licensing;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Model;

namespace BatchBilling.App.Registration;

public enum CheckInOutcome
{
    /// <summary>Core confirmed the registration.</summary>
    Confirmed,

    /// <summary>The registration was revoked or is no longer recognised, and has been dropped.</summary>
    NotRegistered,

    /// <summary>No usable confirmation was obtained from Core.</summary>
    Unreachable,
}

/// <summary>
/// The outcome of one check-in, the registration's new expiry when it was confirmed, and
/// whether the stored registration changed.
/// </summary>
public sealed record CheckInResult(
    CheckInOutcome Outcome,
    DateTimeOffset? ExpiresUtc = null,
    string? Message = null,
    bool Changed = false);

public sealed class CheckInClient
{
    private readonly HttpClient _http;

    public CheckInClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<CheckInResult> CheckInAsync(
        RegistrationStore store, IBatchHistoryStore? history = null, CancellationToken ct = default)
    {
        var stored = store.Load();
        if (stored is null)
            return new CheckInResult(CheckInOutcome.Unreachable, Message: "This computer is not set up.");

        var registration = stored.Registration;

        try
        {
            // A refused token is reported as Unreachable, not NotRegistered, so bad credentials
            // never revoke the stored registration.
            var token = await TokenAsync(registration, stored.ClientSecret, ct);
            if (token is null)
                return new CheckInResult(CheckInOutcome.Unreachable,
                    Message: "This installation's credentials were not accepted.");

            using var request = new HttpRequestMessage(
                HttpMethod.Post, registration.BaseUrl.TrimEnd('/') + "/api/batchbilling/checkin");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var response = await _http.SendAsync(request, ct);

            // Only 404 revokes. Other error codes leave the registration in place and count as
            // Unreachable.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // This registration is no longer one Core recognises. Stop trusting it rather
                // than announcing a provider identity that no longer means anything.
                store.Revoke();
                return new CheckInResult(CheckInOutcome.NotRegistered, Changed: true,
                    Message: "This installation is no longer registered. Set it up again to continue.");
            }

            if (!response.IsSuccessStatusCode)
                return new CheckInResult(CheckInOutcome.Unreachable,
                    Message: $"Core answered {(int)response.StatusCode}.");

            var payload = await response.Content.ReadFromJsonAsync<CheckInResponse>(ct);
            if (payload is null)
                return new CheckInResult(CheckInOutcome.Unreachable,
                    Message: "Core sent a reply this version cannot read.");

            // Revoked is an answer, not a transport fault. Honour it the same way as a failed
            // lookup above — otherwise a provider administratively switched off continues to
            // announce and bill indefinitely as long as the credentials exchange.
            if (Revoked(payload.Status) || payload.RegistrationExpiresUtc is null)
            {
                store.Revoke();
                return new CheckInResult(CheckInOutcome.NotRegistered, Changed: true,
                    Message: payload.Message
                        ?? "This installation has been switched off. Get in touch if that is unexpected.");
            }

            // Any status other than Active or Revoked leaves the registration untouched. An
            // unknown status is never taken as confirmation.
            if (!Active(payload.Status))
                return new CheckInResult(CheckInOutcome.Unreachable, Message: "Core sent a reply this version cannot read.");

            // Provider details are stored before the expiry, so both reflect the same reply.
            store.UpdateProvider(payload.Provider?.ToBillingProvider());

            var changed = store.UpdateRegistration(
                payload.RegistrationExpiresUtc.Value, payload.RegistrationIssuedUtc);

            // Reported only after the registration is confirmed and stored, using the same token.
            if (history is not null)
                await ReportBatchesAsync(registration, token, history, ct);

            return new CheckInResult(CheckInOutcome.Confirmed,
                payload.RegistrationExpiresUtc, payload.Message, changed);
        }
        catch (Exception ex)
        {
            // Timeouts, network faults and unreadable JSON all end here. The stored registration
            // is left as it was.
            return new CheckInResult(CheckInOutcome.Unreachable, Message: ex.Message);
        }
    }

    // Reporting is not what the trust decision hangs off, so a failure here must not turn a
    // confirmed check-in into an unreachable one. The batches stay queued and go next time.
    private async Task ReportBatchesAsync(Licensing.Registration registration, string token,
                                          IBatchHistoryStore history, CancellationToken ct)
    {
        try
        {
            var unsynced = history.Unsynced();
            if (unsynced.Count == 0)
                return;

            using var request = new HttpRequestMessage(
                HttpMethod.Post, registration.BaseUrl.TrimEnd('/') + "/api/batchbilling/batches");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = JsonContent.Create(new ReportEnvelope(unsynced));

            var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                return;

            var ack = await response.Content.ReadFromJsonAsync<BatchAck>(ct);
            // Only the identifiers the server lists are marked synced. Everything else stays
            // queued for next time.
            if (ack?.Acknowledged is { Count: > 0 } acknowledged)
                history.MarkSynced(acknowledged);
        }
        catch (Exception)
        {
            // Still queued. Delivery is retried at the next check-in.
        }
    }

    private async Task<string?> TokenAsync(Licensing.Registration registration, string clientSecret, CancellationToken ct)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = registration.ClientId,
            ["client_secret"] = clientSecret,
            ["scope"] = "shared.api",
        });

        var response = await _http.PostAsync(registration.TokenUrl, content, ct);
        if (!response.IsSuccessStatusCode)
            return null;

        var token = await response.Content.ReadFromJsonAsync<TokenResponse>(ct);
        // A successful response with an empty token counts the same as a refusal.
        return string.IsNullOrWhiteSpace(token?.AccessToken) ? null : token.AccessToken;
    }

    private static bool Active(string? status)
        => string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase);

    private static bool Revoked(string? status)
        => string.Equals(status, "Revoked", StringComparison.OrdinalIgnoreCase);

    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }
    }

    private sealed class CheckInResponse
    {
        public string? Status { get; set; }
        public DateTimeOffset? RegistrationExpiresUtc { get; set; }
        public DateTimeOffset? RegistrationIssuedUtc { get; set; }
        public string? Message { get; set; }
        public ProviderPayload? Provider { get; set; }
    }

    // The batch-history endpoint answers with the identifiers it has stored, and the queue is
    // marked from that list rather than assuming it was saved.
    private sealed class BatchAck
    {
        public List<string>? Acknowledged { get; set; }
    }
}
