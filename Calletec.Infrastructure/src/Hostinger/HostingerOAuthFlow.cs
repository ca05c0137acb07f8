/*
 * Drives one OAuth connect or disconnect. Connect reuses the cached client id or registers one,
 * sends the browser to the authorization page with a fresh PKCE challenge and state, and exchanges
 * the returned code and verifier for tokens. Only after every step succeeds does it clear the
 * Hostinger provider choice and store the token. HTTP or response failures throw
 * InvalidOperationException before anything is stored, while a state mismatch returns a message
 * instead. Disconnect revokes on a best-effort basis, then always removes the local token and the
 * choice.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Hostinger;

// The OAuth authorization-code-with-PKCE flow against Hostinger: the browser opens the authorization
// page, the authorization code returns to the loopback redirect, and the same client exchanges it
// together with the PKCE verifier. Failures stop an attempt before Calletec stores anything.
public sealed class HostingerOAuthFlow : IHostingerOAuthFlow, IDisposable
{
    private const string ClientName = "Calletec desktop";
    /// <summary>
    /// Registration, authorization and exchange all send this exact redirect URI, so changing it in
    /// one place changes it in all three.
    /// </summary>
    private const string CallbackUri = "http://127.0.0.1:8742/callback";
    // CALLETEC_HOSTINGER_AUTH_URL points the sign-in at another host (a stand-in on this machine).
    private static readonly string AuthHost = System.Environment.GetEnvironmentVariable("CALLETEC_HOSTINGER_AUTH_URL") is { Length: > 0 } host ? host.TrimEnd('/') : "https://auth.hostinger.com";
    private static readonly string AuthorizeUri = AuthHost + "/api/external/v1/oauth-server/authorize";
    private static readonly string RegisterUri = AuthHost + "/api/external/v1/oauth-server/register";
    private static readonly string TokenUri = AuthHost + "/api/external/v1/oauth-server/token";
    private static readonly string RevokeUri = AuthHost + "/api/external/v1/oauth-server/token/revoke";

    private readonly IHostingerOAuthTokenStore _tokenStore;
    private readonly HostingerOAuthClientRegistrationStore _registration;
    private readonly IHostingerOAuthBrowser _browser;
    private readonly ICloudGpuProviderChoiceStore _providerChoice;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created _http itself, so Dispose never disposes a client the
    /// caller passed in.
    /// </summary>
    private readonly bool _ownsHttp;

    private static readonly System.Text.CompositeFormat RegistrationFailedFormat =
        CompositeFormat.Parse("Hostinger refused client registration ({0}). Connect was not completed.");
    private static readonly System.Text.CompositeFormat ExchangeFailedFormat =
        CompositeFormat.Parse("Hostinger refused the token exchange ({0}). Connect was not completed.");

    public HostingerOAuthFlow(
        IHostingerOAuthTokenStore tokenStore,
        HostingerOAuthClientRegistrationStore registration,
        IHostingerOAuthBrowser browser,
        ICloudGpuProviderChoiceStore providerChoice,
        HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(tokenStore);
        ArgumentNullException.ThrowIfNull(registration);
        ArgumentNullException.ThrowIfNull(browser);
        ArgumentNullException.ThrowIfNull(providerChoice);
        _tokenStore = tokenStore;
        _registration = registration;
        _browser = browser;
        _providerChoice = providerChoice;
        if (http is null)
        {
            // A 60-second limit applies to every registration, exchange and revoke request made
            // through this owned client.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            _ownsHttp = true;
        }
        else
        {
            _http = http;
        }
    }

    /// <summary>
    /// Runs one full connect attempt: registration when uncached, authorization-code-with-PKCE
    /// through the browser and the loopback redirect, exchange of the code for access and refresh
    /// tokens, and storage through <see cref="IHostingerOAuthTokenStore"/>.
    /// </summary>
    public async Task<string> ConnectAsync(CancellationToken cancellationToken = default)
    {
        var clientId = await EnsureClientRegisteredAsync(cancellationToken).ConfigureAwait(false);
        // The verifier stays in memory for the exchange, and only its challenge goes into the
        // browser URL.
        var (verifier, challenge) = CreatePkcePair();
        var state = CreateState();
        var redirectUri = CallbackUri;
        var authorizeUrl = BuildAuthorizationUrl(clientId, redirectUri, state, challenge);

        var authorization = await _browser
            .WaitForAuthorizationAsync(authorizeUrl, redirectUri, state, cancellationToken)
            .ConfigureAwait(false);
        // The comparison is ordinal and exact, so a redirect carrying any other state value ends
        // the attempt before the code is exchanged.
        if (!string.Equals(authorization.State, state, StringComparison.Ordinal))
        {
            return "Hostinger did not return the expected state. Connect was not completed.";
        }

        var token = await ExchangeCodeAsync(clientId, authorization.Code, redirectUri, verifier, cancellationToken)
            .ConfigureAwait(false);
        // The earlier rented-run choice is cleared before the new token is stored, so after a
        // connect nothing is selected until the user picks Hostinger again.
        _providerChoice.ClearHostingerSelection();
        _tokenStore.StoreToken(token);
        return "Hostinger is connected. You can choose it for rented runs when it appears in the picker.";
    }

    /// <summary>
    /// Disconnects this computer from the saved Hostinger account: revokes the stored access token
    /// when a client registration is known, removes the local token, and clears the Hostinger
    /// rented-run choice.
    /// </summary>
    public async Task<string> DisconnectAsync(CancellationToken cancellationToken = default)
    {
        var current = _tokenStore.ReadToken();
        // The default token has no access token, so when nothing is stored no revoke request is
        // sent.
        if (current.HasValue)
        {
            await TryRevokeAsync(current, cancellationToken).ConfigureAwait(false);
        }
        // Removal and clearing run even when revocation failed or was skipped. If the caller
        // cancels during revocation, the exception propagates and neither runs.
        _tokenStore.Remove();
        _providerChoice.ClearHostingerSelection();
        return "Hostinger is disconnected on this computer. Connect again before choosing it for rented runs.";
    }

    public void Dispose()
    {
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }

    private async Task<string> EnsureClientRegisteredAsync(CancellationToken cancellationToken)
    {
        // A cached id skips the register call completely, so one registration serves every later
        // connect from this installation.
        var remembered = _registration.ClientId;
        if (!string.IsNullOrEmpty(remembered))
        {
            return remembered;
        }

        var request = new HostingerOAuthRegisterRequest(
            ClientName,
            [CallbackUri]);
        using var body = new StringContent(
            JsonSerializer.Serialize(request, HostingerOAuthSerializerContext.Default.HostingerOAuthRegisterRequest),
            Encoding.UTF8,
            "application/json");
        using var response = await _http.PostAsync(RegisterUri, body, cancellationToken)
            .ConfigureAwait(false);
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Only the numeric status appears in the message, for example "(400)", and the
            // response body is never shown.
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, RegistrationFailedFormat, (int)response.StatusCode));
        }

        var registered = JsonSerializer.Deserialize(responseText, HostingerOAuthSerializerContext.Default.HostingerOAuthRegisterResponse);
        if (string.IsNullOrWhiteSpace(registered?.ClientId))
        {
            throw new InvalidOperationException("Hostinger returned an unexpected registration response. Connect was not completed.");
        }

        // The id is cached only after the response parses with a non-blank client_id, so a failed
        // registration leaves nothing remembered.
        _registration.SetClientId(registered.ClientId);
        return registered.ClientId;
    }

    private async Task<HostingerOAuthToken> ExchangeCodeAsync(
        string clientId,
        string code,
        string redirectUri,
        string codeVerifier,
        CancellationToken cancellationToken)
    {
        using var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["client_id"] = clientId,
            ["code_verifier"] = codeVerifier,
        });
        using var response = await _http.PostAsync(TokenUri, body, cancellationToken)
            .ConfigureAwait(false);
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, ExchangeFailedFormat, (int)response.StatusCode));
        }

        var tokens = JsonSerializer.Deserialize(responseText, HostingerOAuthSerializerContext.Default.HostingerOAuthTokenResponse);
        if (string.IsNullOrWhiteSpace(tokens?.AccessToken))
        {
            throw new InvalidOperationException("Hostinger returned an unexpected token response. Connect was not completed.");
        }

        // A positive expires_in of 3600 becomes now plus one hour, measured when the response
        // arrives. A zero, negative or missing value leaves the expiry null.
        DateTimeOffset? expiresAt = tokens.ExpiresIn is { } seconds && seconds > 0
            ? DateTimeOffset.UtcNow.AddSeconds(seconds)
            : null;
        return new HostingerOAuthToken(tokens.AccessToken, tokens.RefreshToken, expiresAt);
    }

    private async Task TryRevokeAsync(HostingerOAuthToken token, CancellationToken cancellationToken)
    {
        var clientId = _registration.ClientId;
        if (string.IsNullOrEmpty(clientId))
        {
            // No client registration means no revocation target; the local token is removed
            // regardless so a future connect starts cleanly.
            return;
        }

        // The response status and body are ignored. A transport failure or a client timeout is
        // swallowed, while cancellation by the caller still propagates.
        try
        {
            using var body = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["token"] = token.RevealAccessToken(),
                ["client_id"] = clientId,
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, RevokeUri)
            {
                Content = body,
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { }
    }

    // The OAuth query: response_type, client_id, redirect_uri, state, code_challenge, and the S256
    // method. The account is chosen on Hostinger's authorization page.
    private static Uri BuildAuthorizationUrl(string clientId, string redirectUri, string state, string codeChallenge)
    {
        string[] parameters =
        [
            "response_type=code",
            "client_id=" + Uri.EscapeDataString(clientId),
            "redirect_uri=" + Uri.EscapeDataString(redirectUri),
            "state=" + Uri.EscapeDataString(state),
            "code_challenge=" + Uri.EscapeDataString(codeChallenge),
            "code_challenge_method=S256",
        ];
        // Each value is escaped separately and joined with '&' after a single '?' on the fixed
        // authorize address.
        return new Uri(AuthorizeUri + "?" + string.Join('&', parameters));
    }

    private static (string Verifier, string Challenge) CreatePkcePair()
    {
        // Forty-eight random bytes encode to exactly 64 Base64 characters with no padding, so the
        // verifier is 64 URL-safe characters.
        var verifier = Base64UrlEncode(RandomNumberGenerator.GetBytes(48));
        // The 32-byte SHA-256 hash encodes to 44 characters with one '='. Trimming it leaves a
        // 43-character challenge, matching the S256 method in the URL.
        var challenge = Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return (verifier, challenge);
    }

    /// <summary>
    /// Twenty-four random bytes give a 32-character state string with no padding.
    /// </summary>
    private static string CreateState() => Base64UrlEncode(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// Produces the URL-safe Base64 alphabet: padding is dropped, '+' becomes '-' and '/' becomes
    /// '_', so the values need no further escaping.
    /// </summary>
    private static string Base64UrlEncode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
