/*
 * Keeps the record of the standing store in one JSON file under the settings folder: the volume
 * and its data centre, its size, when it was made, the likenesses kept on it, and the store being
 * left while a move is underway. Every read goes to the file, so another window's write is seen at
 * once; a damaged file reads as no standing store. Writes replace the file whole.
 */
using System.Text.Json;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.RunPod;

public sealed class JsonStandingStoreRecord : IStandingStoreRecord
{
    public const string FileName = "standing-store.json";

    private readonly string _path;
    /// <summary>
    /// The lock orders calls within this instance only; other processes see the file only as whole
    /// replaced copies.
    /// </summary>
    private readonly object _gate = new();

    public JsonStandingStoreRecord(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = Path.Combine(paths.Root, "settings", FileName);
    }

    /// <summary>
    /// There is no cache: each get parses the file again.
    /// </summary>
    public StandingStore? Current
    {
        get
        {
            lock (_gate)
            {
                return Read();
            }
        }
    }

    /// <summary>
    /// False when the file could not be written, leaving the old record in place.
    /// </summary>
    public bool Write(StandingStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        lock (_gate)
        {
            return Save(store);
        }
    }

    /// <summary>
    /// Volume ids compare ordinally. A match on the standing store deletes the whole record, a
    /// match on the store being left clears only Leaving, and anything else, or no record, changes
    /// nothing.
    /// </summary>
    public void Clear(string volumeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeId);
        lock (_gate)
        {
            var current = Read();
            if (current is null)
                return;
            if (string.Equals(current.Store.VolumeId, volumeId, StringComparison.Ordinal))
            {
                // The standing store itself is gone: the record goes with it.
                try
                {
                    // File.Delete does not throw for a missing file; when deletion fails, the
                    // record stays as it was.
                    File.Delete(_path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
            else if (current.Leaving is { } leaving && string.Equals(leaving.VolumeId, volumeId, StringComparison.Ordinal))
            {
                // The store being left is gone: the move is over.
                Save(current with { Leaving = null });
            }
        }
    }

    public void NoteLikeness(string volumeId, string sha256, long length)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeId);
        lock (_gate)
        {
            // Only the current standing store takes a likeness; one noted for the store being left
            // or any other volume is dropped, and a failed save is ignored.
            if (Read() is { } current && string.Equals(current.Store.VolumeId, volumeId, StringComparison.Ordinal))
                Save(current.WithLikeness(sha256, length));
        }
    }

    private StandingStore? Read()
    {
        try
        {
            if (!File.Exists(_path))
                return null;
            var persisted = JsonSerializer.Deserialize(File.ReadAllText(_path), InfrastructureJsonContext.Default.PersistedStandingStore);
            // A missing or empty volume id reads as no standing store.
            if (persisted?.VolumeId is not { Length: > 0 } volume)
                return null;
            // A leaving store exists only with a non-empty id; a missing data centre becomes an
            // empty string.
            var leaving = persisted.LeavingVolumeId is { Length: > 0 } left
                ? new RentedRunStore(left, persisted.LeavingDataCentre ?? string.Empty, mounted: false, adopted: false, standing: true)
                : null;
            // Every store rebuilt from the record is marked standing, neither mounted nor adopted.
            return new StandingStore(
                new RentedRunStore(volume, persisted.DataCentre ?? string.Empty, mounted: false, adopted: false, standing: true),
                persisted.Gigabytes,
                persisted.MadeUtc,
                [.. (persisted.Likenesses ?? []).Select(likeness => new StandingStoreLikeness(likeness.Sha256, likeness.Length))],
                leaving);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            // Any read or parse failure gives null, so a damaged file looks like no standing store
            // and the next Write replaces it.
            return null;
        }
    }

    private bool Save(StandingStore store)
    {
        var persisted = new PersistedStandingStore(
            store.Store.VolumeId,
            store.Store.DataCentre,
            store.Gigabytes,
            store.MadeUtc,
            [.. store.Likenesses.Select(likeness => new PersistedLikeness(likeness.Sha256, likeness.Length))],
            store.Leaving?.VolumeId,
            store.Leaving?.DataCentre);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            // Writing a sibling .tmp file and then moving it over the record means a reader sees
            // the old file or the new one whole, never a partial one.
            File.WriteAllText(temporary, JsonSerializer.Serialize(persisted, InfrastructureJsonContext.Default.PersistedStandingStore));
            File.Move(temporary, _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On failure the old record stays, though the .tmp file may be left behind.
            return false;
        }
    }

    internal sealed record PersistedStandingStore(
        string? VolumeId,
        string? DataCentre,
        int Gigabytes,
        DateTimeOffset MadeUtc,
        List<PersistedLikeness>? Likenesses,
        string? LeavingVolumeId,
        string? LeavingDataCentre);

    internal sealed record PersistedLikeness(string Sha256, long Length);
}
