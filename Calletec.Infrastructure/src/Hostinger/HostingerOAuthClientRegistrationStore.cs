/*
 * Keeps one OAuth client id in memory and in a JSON file under the app data root's settings
 * folder. Every public member takes the same lock and calls EnsureLoaded first, which re-reads the
 * file only when _readFrom no longer describes it. After each write or delete, the new contents
 * are handed back to _readFrom. I/O and access errors are ignored, so the in-memory value can
 * change even when the file does not.
 */
using System.Text.Json;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Caches the public OAuth client id Calletec was registered under, so an installation can connect
/// its own account without requesting a new client each time. The identifier carries no secret.
/// </summary>
public sealed class HostingerOAuthClientRegistrationStore
{
    private const string FileName = "hostinger-oauth-client.json";
    private readonly IAppDataPaths _paths;
    private readonly Lock _gate = new();

    /// <summary>
    /// Null means no file, an unreadable file, malformed JSON, or a blank id.
    /// </summary>
    private string? _clientId;
    private FileStampCache _readFrom;

    public HostingerOAuthClientRegistrationStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    /// <summary>The remembered client identifier, or <see langword="null"/> when nothing is cached.</summary>
    public string? ClientId
    {
        get
        {
            // The lock keeps the freshness check, the reload and the read of _clientId from
            // interleaving with SetClientId or Clear on another thread.
            using (_gate.EnterScope())
            {
                EnsureLoaded();
                return _clientId;
            }
        }
    }

    public void SetClientId(string clientId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        using (_gate.EnterScope())
        {
            EnsureLoaded();
            // The stored value is trimmed, so "  abc " is kept and written as "abc".
            _clientId = clientId.Trim();
            TryWrite();
        }
    }

    public void Clear()
    {
        using (_gate.EnterScope())
        {
            EnsureLoaded();
            _clientId = null;
            var path = FilePath();
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // Recording the file as absent lets the next EnsureLoaded skip a read instead of
                // reloading a file that no longer exists.
                _readFrom.Wrote(path, text: null);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public string FilePath() => Path.Combine(_paths.Root, "settings", FileName);

    private void EnsureLoaded()
    {
        var path = FilePath();
        if (_readFrom.StillDescribes(path))
        {
            return;
        }
        var read = AtomicTextFile.TryRead(path);
        // _clientId changes only when _readFrom accepts this read, so a read it rejects leaves the
        // previous value in place.
        if (_readFrom.Took(read))
        {
            _clientId = read.Outcome == RecordReadOutcome.Read && read.Text is { } text ? Parse(text) : null;
        }
    }

    private static string? Parse(string text)
    {
        try
        {
            var persisted = JsonSerializer.Deserialize(text, InfrastructureJsonContext.Default.HostingerOAuthClientRegistrationPersisted);
            // Whitespace-only or missing ids count as nothing cached, so callers only ever see
            // null or a non-blank trimmed id.
            return string.IsNullOrWhiteSpace(persisted?.ClientId) ? null : persisted.ClientId.Trim();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void TryWrite()
    {
        var path = FilePath();
        try
        {
            var differs = JsonSerializer.Serialize(
                new HostingerOAuthClientRegistrationPersisted(_clientId),
                InfrastructureJsonContext.Default.HostingerOAuthClientRegistrationPersisted);
            AtomicTextFile.Replace(path, differs);
            _readFrom.Wrote(path, differs);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal sealed record HostingerOAuthClientRegistrationPersisted(string? ClientId);
}
