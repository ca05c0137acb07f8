/*
 * Keeps a per-installation random identity in licensing/host-bind-id.json under the app data root,
 * creating it once and afterwards only reading it back. GetOrCreate serializes callers of this
 * instance with a lock and reads first. On a miss it writes a new GUID to a unique temp file and
 * moves it into place without overwrite, so a concurrent creator in another process is never
 * replaced, and the loser rereads the winner's value. TryReadExisting never writes.
 */
using System.Text.Json;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;
using System.Threading;
using Lock = System.Threading.Lock;

namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// Creates and reads the per-installation host-bind identity.
/// </summary>
internal sealed class HostBindIdentityStore
{
    private readonly string _path;
    /// <summary>
    /// This lock guards only callers that share this instance; races between processes are settled
    /// by the non-overwriting move.
    /// </summary>
    private readonly Lock _gate = new();

    public HostBindIdentityStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = Path.Combine(paths.Root, "licensing", "host-bind-id.json");
    }

    /// <summary>
    /// Reads an existing identity without creating or replacing one.
    /// </summary>
    public string? TryReadExisting()
        => TryRead(out var id) ? id : null;

    /// <summary>
    /// Returns the existing identity, creating a per-installation random value
    /// only when no prior bind identity exists.
    /// </summary>
    public string GetOrCreate()
    {
        using var scope = _gate.EnterScope();
        // A missing file, a blank id or malformed JSON all read as a miss, so creation is
        // attempted.
        if (TryRead(out var existing) && existing is not null)
            return existing;

        // Format "D" yields the hyphenated 36-character GUID form.
        var created = Guid.NewGuid().ToString("D", System.Globalization.CultureInfo.InvariantCulture);
        if (TryCreateExclusive(created))
            return created;

        // If another writer beat us, keep the first durable bind id and only
        // honor it once it is readable.
        if (TryRead(out existing) && existing is not null)
            return existing;

        // Reached when the create lost the move and the file at the path still does not read as a
        // valid identity, for example because it holds malformed JSON.
        throw new IOException(
            $"Host-bind identity at '{_path}' could not be created or read after a contested create.");
    }

    private bool TryRead(out string? id)
    {
        id = null;
        try
        {
            if (!File.Exists(_path))
                return false;

            using var stream = File.OpenRead(_path);
            var envelope = JsonSerializer.Deserialize(stream, InfrastructureJsonContext.Default.HostBindIdentityEnvelope);
            // A JSON null document, which yields a null envelope, or a blank id both fall through
            // to false.
            if (!string.IsNullOrWhiteSpace(envelope?.Id))
            {
                id = envelope.Id;
                return true;
            }
        }
        catch (IOException)
        {
            // Read failures are reported as "no identity" rather than propagated, which lets
            // GetOrCreate fall through to creation.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }

        return false;
    }

    private bool TryCreateExclusive(string id)
    {
        // Errors from creating the directory are not caught here and propagate to GetOrCreate's
        // caller.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The unique suffix means concurrent writers never share a temp file, and
        // FileMode.CreateNew fails rather than truncating an existing one.
        var temp = _path + ".tmp-" + Guid.NewGuid().ToString("N", System.Globalization.CultureInfo.InvariantCulture);

        try
        {
            var envelope = new HostBindIdentityEnvelope(id);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(
                envelope,
                InfrastructureJsonContext.Default.HostBindIdentityEnvelope);

            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // The bytes are flushed to disk before the rename publishes them under the final
                // name.
                stream.Flush(flushToDisk: true);
            }

            // Without overwrite, File.Move throws if another process already
            // created the target instead of replacing it.
            File.Move(temp, _path, overwrite: false);
            return true;
        }
        catch (IOException)
        {
            // An IOException from writing or from the move, such as the target already existing,
            // reports a lost create; other exceptions propagate after the cleanup below.
            return false;
        }
        finally
        {
            // Remove the temp file if the move did not consume it.
            try
            {
                // After a successful move the temp name no longer exists, so this delete only runs
                // after a failure.
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch (IOException)
            {
                // Best-effort cleanup of our uniquely named temp file only.
            }
        }
    }

    /// <summary>
    /// The on-disk shape is a JSON object whose single property holds the id, serialized through
    /// the source-generated InfrastructureJsonContext.
    /// </summary>
    internal sealed record HostBindIdentityEnvelope(string Id);
}
