namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Sets up and clears Hostinger's per-user, machine-protected secrets: the
/// API key and this computer's SSH private key.
///
/// The OAuth-obtained MCP bearer token is deliberately not here at all.
/// This never writes plaintext; callers only ever
/// see the opaque result a connect/clear returns, never the secret value itself.
/// </summary>
public interface IHostingerCredentialStore
{
    /// <summary>
    /// True once this account has completed setup: a
    /// further import or restore then comes from Settings, and a blank box is
    /// "leave it alone", not "back to guided first use".
    /// </summary>
    bool IsSetupComplete { get; }

    /// <summary>The stored API key, or empty when none is stored.</summary>
    HostingerApiKey GetApiToken();

    /// <summary>The stored SSH private key (PEM text), or empty when none is stored.</summary>
    string GetSshPrivateKeyPem();

    /// <summary>Replaces the stored API key. <see cref="HostingerApiKey.None"/> clears it.</summary>
    void SetApiToken(HostingerApiKey token);

    /// <summary>Replaces the stored SSH private key. An empty value clears it.</summary>
    void SetSshPrivateKeyPem(string pem);

    /// <summary>Removes both stored secrets entirely.</summary>
    void Clear();
}
