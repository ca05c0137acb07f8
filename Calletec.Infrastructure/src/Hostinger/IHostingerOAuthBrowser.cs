namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Sends the owner to Hostinger's consent page and waits for the redirect
/// that carries the authorization result back.
/// </summary>
public interface IHostingerOAuthBrowser
{
    /// <summary>
    /// Opens <paramref name="authorizationUrl"/> and waits for the redirect to
    /// <paramref name="redirectUri"/>, checked against <paramref name="expectedState"/>.
    /// </summary>
    Task<HostingerOAuthAuthorizationResult> WaitForAuthorizationAsync(
        Uri authorizationUrl,
        string redirectUri,
        string expectedState,
        CancellationToken cancellationToken = default);
}
