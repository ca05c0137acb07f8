namespace Calletec.Infrastructure.Hostinger;

/// <summary>Holds the Hostinger OAuth token this computer was connected with.</summary>
public interface IHostingerOAuthTokenStore
{
    /// <summary>True while a token is stored.</summary>
    bool IsConnected { get; }

    /// <summary>Whether a token is stored, and the fingerprint that names it.</summary>
    HostingerOAuthTokenPresence Presence();

    /// <summary>The stored token, or <see cref="HostingerOAuthToken.None"/>.</summary>
    HostingerOAuthToken ReadToken();

    void StoreToken(HostingerOAuthToken token);

    void Remove();
}
