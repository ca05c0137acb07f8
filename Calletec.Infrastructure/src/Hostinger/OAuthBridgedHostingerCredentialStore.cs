/*
 * The Hostinger credentials a rented run uses: the API token is the signed-in OAuth access token
 * (or one pasted in, kept protected beside the other settings), and the SSH key that reaches the
 * server is kept protected in the settings folder. Setup is complete when both are there.
 */
using System.Text;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Hostinger;

public sealed class OAuthBridgedHostingerCredentialStore : IHostingerCredentialStore
{
    private readonly IHostingerOAuthTokenStore _oauth;
    private readonly ISecretProtector _protector;
    private readonly string _tokenPath;
    private readonly string _sshPath;

    public OAuthBridgedHostingerCredentialStore(IHostingerOAuthTokenStore oauth, IAppDataPaths paths, ISecretProtector protector)
    {
        ArgumentNullException.ThrowIfNull(oauth);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(protector);
        _oauth = oauth;
        _protector = protector;
        _tokenPath = Path.Combine(paths.Root, "settings", "hostinger-api-token.bin");
        _sshPath = Path.Combine(paths.Root, "settings", "hostinger-ssh-key.bin");
    }

    public bool IsSetupComplete => GetApiToken().HasValue && GetSshPrivateKeyPem().Length > 0;

    public HostingerApiKey GetApiToken()
    {
        if (_oauth.IsConnected && _oauth.ReadToken() is { HasValue: true } token)
            return new HostingerApiKey(token.RevealAccessToken());
        return Read(_tokenPath) is { Length: > 0 } stored ? new HostingerApiKey(stored) : HostingerApiKey.None;
    }

    public string GetSshPrivateKeyPem() => Read(_sshPath) ?? string.Empty;

    public void SetApiToken(HostingerApiKey token) => Write(_tokenPath, token.Reveal());

    public void SetSshPrivateKeyPem(string pem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pem);
        Write(_sshPath, pem);
    }

    public void Clear()
    {
        File.Delete(_tokenPath);
        File.Delete(_sshPath);
    }

    private string? Read(string path)
    {
        try
        {
            return File.Exists(path) ? Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(path))) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    private void Write(string path, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, _protector.Protect(Encoding.UTF8.GetBytes(value)));
    }
}
