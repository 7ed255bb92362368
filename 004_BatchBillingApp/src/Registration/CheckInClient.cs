using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BatchBilling.Licensing;
using BatchBilling.Mapper.Envelope;
using BatchBilling.Mapper.Model;

namespace BatchBilling.App.Registration;

/// <summary>Asks Core whether this installation is still registered, and collects the reply.</summary>
/// <remarks>
/// <para>Two steps, deliberately. First the app trades its client id and secret at the identity server
/// for a short-lived access token. Then it calls Core's check-in endpoint with that token.</para>
/// </remarks>
public sealed class CheckInClient
{
    private readonly HttpClient _http;

    public CheckInClient(HttpClient? http = null)
    {
        // The 30-second timeout governs both the token request and the Core calls, since one
        // client serves them all.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<CheckInResult> CheckInAsync(RegistrationStore store, IBatchHistoryStore? history = null, CancellationToken ct = default)
    {
        var stored = store.Load();
        // With no stored registration there is nothing to present to the identity server, so the
        // user is asked to set up.
        if (stored is null)
        {
            return new CheckInResult(CheckInOutcome.Failed, null, "This computer is not set up.", Changed: false);
        }

        var registration = stored.Registration;

        try
        {
            var (token, revoked, detail) = await TokenAsync(registration, stored.ClientSecret, ct);

            // Only an explicit refusal of the credentials clears the store; any other token
            // failure falls through to Failed below and keeps the secret.
            if (revoked)
            {
                store.Revoke();
                return new CheckInResult(
                    CheckInOutcome.Revoked,
                    null,
                    "This installation's credentials are no longer accepted. " +
                        "If it was moved or set up again elsewhere, enter a new setup code to continue here.",
                    Changed: true);
            }

            if (token is null)
            {
                return new CheckInResult(CheckInOutcome.Failed, null, detail ?? "The license service could not issue a token.", Changed: false);
            }

            // TrimEnd stops a base URL with a trailing slash from producing a double slash in the
            // path.
            using var request = new HttpRequestMessage(HttpMethod.Post, registration.BaseUrl.TrimEnd('/') + "/api/batchbilling/checkin");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await _http.SendAsync(request, ct);

            // The only unambiguous instruction the server can give: it has no record of this client,
            // so no amount of waiting or retrying will get it an answer. The secret is dead - forget it.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                store.Revoke();
                return new CheckInResult(
                    CheckInOutcome.Revoked,
                    null,
                    "This installation is no longer registered. Set it up again to continue.",
                    Changed: true);
            }

            // Any other failure status, including 5xx and 401 from Core, leaves the registration
            // untouched.
            if (!response.IsSuccessStatusCode)
            {
                return new CheckInResult(CheckInOutcome.Failed, null, $"Core answered {(int)response.StatusCode}.", Changed: false);
            }

            var payload = await response.Content.ReadFromJsonAsync<CheckInResponse>(ct);
            if (payload is null)
            {
                return new CheckInResult(CheckInOutcome.Failed, null, "Core sent a reply this version cannot read.", Changed: false);
            }

            // An Active reply with no expiry is treated as revoked too, because without an expiry
            // the registration cannot be renewed.
            if (Revoked(payload.Status) || payload.RegistrationExpiresUtc is not { } expiry)
            {
                store.Revoke();
                return new CheckInResult(
                    CheckInOutcome.Revoked,
                    null,
                    payload.Message ?? "This installation has been switched off. Get in touch if that is unexpected.",
                    Changed: true);
            }

            // Any status other than Active or Revoked is unrecognised and changes nothing in the
            // store.
            if (!Active(payload.Status))
            {
                return new CheckInResult(CheckInOutcome.Failed, null, "Core sent a reply this version cannot read.", Changed: false);
            }

            // Providers are refreshed before the registration update and before batch reporting,
            // so a failure in reporting cannot undo them.
            store.UpdateProviders(payload.ProviderList());

            // The returned flag says whether the stored registration actually changed.
            var changed = store.UpdateRegistration(expiry, payload.RegistrationIssuedUtc);

            // Piggyback batch reporting on the same authenticated call. Strictly best effort: a
            // failure here must not change the check-in outcome, and unacknowledged records simply
            // go again on the next check-in.
            if (history is not null)
            {
                await ReportBatchesAsync(registration, token, history, ct);
            }

            // This path returns Confirmed whatever happened during batch reporting.
            return new CheckInResult(CheckInOutcome.Confirmed, payload.RegistrationExpiresUtc, payload.Message, changed, payload.UnlockKey);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation and timeouts, becomes Failed and never
            // revokes, so an outage keeps the installation usable.
            return new CheckInResult(CheckInOutcome.Failed, null, ex.Message, Changed: false);
        }
    }

    /// <summary>Uploads any processing history the collector has not confirmed yet.</summary>
    /// <remarks>
    /// Safe to repeat: records that were not acknowledged are simply offered again next time.
    /// Deliberately swallows every failure rather than reporting it: check-in has already decided
    /// whether this installation may be used.
    /// </remarks>
    private async Task ReportBatchesAsync(BatchBilling.Licensing.Registration registration, string token, IBatchHistoryStore history, CancellationToken ct)
    {
        try
        {
            var pending = history.Unsynced();

            // With nothing pending no request is sent at all.
            if (pending.Count == 0)
            {
                return;
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, registration.BaseUrl.TrimEnd('/') + "/api/batchbilling/batches");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = JsonContent.Create(new { Records = pending });

            using var response = await _http.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            var payload = await response.Content.ReadFromJsonAsync<BatchAck>(ct);
            // Only the ids the server listed are marked; anything it left out stays pending and is
            // sent again next time.
            if (payload?.Acknowledged is { Count: > 0 } acknowledged)
            {
                history.MarkSynced(acknowledged);
            }
        }
        catch (Exception)
        {
        }
    }

    private sealed class BatchAck
    {
        public List<string>? Acknowledged { get; set; }
    }

    /// <summary>
    /// Exchanges the app's client credentials for an access token. A null token that was not rejected
    /// is a failure to reach or read the identity server - network, a 5xx, an unreadable reply - and is
    /// deliberately NOT a revocation.
    /// </summary>
    private async Task<TokenAttempt> TokenAsync(BatchBilling.Licensing.Registration r, string clientSecret, CancellationToken ct)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = r.ClientId,
            ["client_secret"] = clientSecret,
            ["scope"] = "shared.api",
        });

        using var response = await _http.PostAsync(r.TokenUrl, content, ct);

        if (!response.IsSuccessStatusCode)
        {
            // Only a client error means the credentials were refused. A 5xx, or a server that cannot
            // be reached at all, says nothing about whether this installation is still a customer -
            // and acting on that guess would throw a registered install out of the software.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                try
                {
                    var refusal = await response.Content.ReadFromJsonAsync<TokenError>(ct);
                    if (refusal?.Error is "invalid_client" or "unauthorized_client" or "invalid_grant")
                    {
                        return new TokenAttempt(null, Rejected: true, refusal.Error);
                    }
                }
                catch (Exception)
                {
                    // A body that will not read is not near enough to a refusal to act on.
                }
            }

            return new TokenAttempt(null, Rejected: false, $"The license service could not issue a token (HTTP {(int)response.StatusCode}).");
        }

        var payload = await response.Content.ReadFromJsonAsync<TokenResponse>(ct);
        // A success reply with no token is a read failure, not a revocation.
        return string.IsNullOrWhiteSpace(payload?.AccessToken)
            ? new TokenAttempt(null, Rejected: false, "The license service sent a token reply this version cannot read.")
            : new TokenAttempt(payload.AccessToken, Rejected: false, null);
    }

    private static bool Active(string? status) => string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase);

    private static bool Revoked(string? status) => string.Equals(status, "Revoked", StringComparison.OrdinalIgnoreCase);

    private sealed record TokenAttempt(string? Token, bool Rejected, string? Detail);

    private sealed class TokenError
    {
        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }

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

        public string? UnlockKey { get; set; }

        public ProviderPayload? Provider { get; set; }

        public List<ProviderPayload>? Providers { get; set; }

        public List<BillingProvider> ProviderList()
        {
            // A non-empty Providers list takes precedence over the single Provider field; entries
            // that fail to convert are dropped.
            if (Providers is { Count: > 0 } many)
            {
                return [.. many.Select(p => p.ToBillingProvider()).OfType<BillingProvider>()];
            }

            var single = Provider?.ToBillingProvider();
            // With neither field set the list is empty, and it is passed to the store as it
            // stands.
            return single is null ? [] : [single];
        }
    }
}
