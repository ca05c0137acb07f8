/*
 * Keeps the Hostinger OAuth token in one file under the app-data settings folder, protected by the
 * platform's secret protector. Every read goes to the file; one that cannot be read or decrypted
 * reads as no connection.
 */
using System.Text;
using System.Text.Json;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Hostinger;

public sealed class ProtectedHostingerOAuthTokenStore : IHostingerOAuthTokenStore
{
    public const string FileName = "hostinger-oauth.bin";

    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly object _gate = new();

    public ProtectedHostingerOAuthTokenStore(IAppDataPaths paths, ISecretProtector protector)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(protector);
        _path = Path.Combine(paths.Root, "settings", FileName);
        _protector = protector;
    }

    public bool IsConnected => ReadToken().HasValue;

    public HostingerOAuthTokenPresence Presence()
    {
        var token = ReadToken();
        return new HostingerOAuthTokenPresence(token.HasValue, token.HasValue ? token.Fingerprint : string.Empty, token.Describe());
    }

    public HostingerOAuthToken ReadToken()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                    return HostingerOAuthToken.None;
                var json = Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(_path)));
                var stored = JsonSerializer.Deserialize(json, HostingerOAuthSerializerContext.Default.StoredHostingerToken);
                return stored is { AccessToken.Length: > 0 }
                    ? new HostingerOAuthToken(stored.AccessToken, stored.RefreshToken, stored.ExpiresAt)
                    : HostingerOAuthToken.None;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                or System.Security.Cryptography.CryptographicException or ArgumentException)
            {
                return HostingerOAuthToken.None;
            }
        }
    }

    public void StoreToken(HostingerOAuthToken token)
    {
        if (!token.HasValue)
            throw new ArgumentException("Only a token with an access token is stored.", nameof(token));
        var json = JsonSerializer.Serialize(
            new StoredHostingerToken(token.RevealAccessToken(), token.RevealRefreshToken(), token.ExpiresAt),
            HostingerOAuthSerializerContext.Default.StoredHostingerToken);
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            File.WriteAllBytes(temporary, _protector.Protect(Encoding.UTF8.GetBytes(json)));
            File.Move(temporary, _path, overwrite: true);
        }
    }

    public void Remove()
    {
        lock (_gate)
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
    }
}

internal sealed record StoredHostingerToken(string AccessToken, string? RefreshToken, DateTimeOffset? ExpiresAt);
