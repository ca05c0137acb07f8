namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Hostinger's OAuth 2.0 + PKCE endpoints and fixed registration values.
/// Verified against developers.hostinger.com/llms.txt (2026-07-02) and the
/// Hostinger MCP reference client, which uses the same dynamic-registration
/// flow. All paths live under the one external API, so everything is static.
/// </summary>
public static class HostingerOAuthEndpoints
{
    /// <summary>The OAuth issuer.</summary>
    // CALLETEC_HOSTINGER_AUTH_URL points the sign-in at another host (a stand-in on this machine).
    public static readonly string Issuer = System.Environment.GetEnvironmentVariable("CALLETEC_HOSTINGER_AUTH_URL") is { Length: > 0 } host ? host.TrimEnd('/') : "https://auth.hostinger.com";

    /// <summary>RFC 7591 dynamic client registration (no Authorization header).</summary>
    public static readonly string Register = Issuer + "/api/external/v1/oauth-server/register";

    /// <summary>Authorization code endpoint, driven through the system browser.</summary>
    public static readonly string Authorize = Issuer + "/api/external/v1/oauth-server/authorize";

    /// <summary>Token exchange and refresh (both media types accepted).</summary>
    public static readonly string Token = Issuer + "/api/external/v1/oauth-server/token";

    /// <summary>RFC 7009 token revocation.</summary>
    public static readonly string Revoke = Issuer + "/api/external/v1/oauth-server/token/revoke";

    /// <summary>
    /// The loopback callback NZ registers. Hostinger requires the http scheme
    /// for localhost (RFC 8252 §7.3 loopback exception).
    /// </summary>
    public const string DefaultRedirectUri = "http://127.0.0.1:8742/callback";
}
