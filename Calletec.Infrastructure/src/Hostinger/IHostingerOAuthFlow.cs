namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// The whole of Hostinger's sign-in: register, send the owner to Hostinger's
/// authorization page and wait for the redirect, exchange the code, store the
/// tokens, and later revoke them.
///
/// <para>
/// None of the failure copy carries a token, a code, a challenge, or the
/// vendor's response body: a status code and a fixed sentence are everything
/// the string is allowed to say about a refusal (A7).
/// </para>
/// </summary>
public interface IHostingerOAuthFlow
{
    /// <summary>
    /// Registers this install, waits for the browser's redirect, exchanges
    /// the code, and stores the resulting credential surfaces. Some failure
    /// paths may already have changed credential state before the returned line
    /// is reported, so no caller may treat this as a transaction.
    /// </summary>
    Task<string> ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes the stored refresh token with Hostinger when one exists, and
    /// deletes that credential surface unconditionally afterwards. The access
    /// token is discarded outright — it is meant to expire and nothing may keep
    /// a copy — and only the client identity and the expiry marker remain,
    /// because the client identity is what makes a later sign-in a sign-in
    /// rather than a re-registration.
    /// </summary>
    Task<string> DisconnectAsync(CancellationToken cancellationToken = default);
}
