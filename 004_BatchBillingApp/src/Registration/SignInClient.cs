using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchBilling.App.Registration;

/// <summary>Signs an operator in at Core with their e-mail and password, and makes the session to keep.</summary>
/// <remarks>
/// The same token request as <see cref="CheckInClient"/>'s, to the registration's TokenUrl with this
/// installation's client id and secret, but as the operator (the password grant). The person is the
/// access token's subject and its name claim.
/// </remarks>
public sealed class SignInClient
{
    private readonly HttpClient _http;

    public SignInClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>The session to save, or null and why not. Never throws.</summary>
    public async Task<(OperatorSession? Session, string? Problem)> SignInAsync(StoredRegistration stored, string email, string password, CancellationToken ct = default)
    {
        var registration = stored.Registration;
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["username"] = email,
            ["password"] = password,
            ["client_id"] = registration.ClientId,
            ["client_secret"] = stored.ClientSecret,
            ["scope"] = "shared.api offline_access",
        });

        try
        {
            using var response = await _http.PostAsync(registration.TokenUrl, content, ct);

            // A 400 or 401 is the identity server refusing the e-mail and password; anything else is
            // a failure to reach it.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                return (null, "That e-mail and password were not accepted.");
            }

            if (!response.IsSuccessStatusCode)
            {
                return (null, $"The sign-in service could not sign you in (HTTP {(int)response.StatusCode}).");
            }

            var payload = await response.Content.ReadFromJsonAsync<TokenResponse>(ct);
            if (Person(payload?.AccessToken) is not { } person)
            {
                return (null, "The sign-in service sent a reply this version cannot read.");
            }

            var now = DateTimeOffset.UtcNow;
            return (new OperatorSession
            {
                PersonId = person.Id,
                Name = person.Name ?? email,
                Email = email,
                SignedInUtc = now,
                LastVerifiedUtc = now,
                RefreshToken = payload!.RefreshToken,
            }, null);
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and unreadable replies are reported, never saved as a session.
            return (null, "The sign-in service could not be reached: " + ex.Message);
        }
    }

    /// <summary>The person an access token (a JWT) was issued to: its "sub" as a number and its "name".</summary>
    private static (int Id, string? Name)? Person(string? accessToken)
    {
        var parts = accessToken?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        // The middle part is base64url without padding.
        var body = parts[1].Replace('-', '+').Replace('_', '/');
        body = body.PadRight(body.Length + (4 - body.Length % 4) % 4, '=');
        var claims = JsonSerializer.Deserialize<Claims>(Encoding.UTF8.GetString(Convert.FromBase64String(body)));
        return int.TryParse(claims?.Subject, out var id) ? (id, claims!.Name) : null;
    }

    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }
    }

    private sealed class Claims
    {
        [JsonPropertyName("sub")]
        public string? Subject { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }
}
