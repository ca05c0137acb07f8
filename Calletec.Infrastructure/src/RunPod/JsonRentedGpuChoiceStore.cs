/*
 * Keeps the chosen GPU, a pool and a card name, in one JSON file with an in-memory copy guarded by
 * a lock. Reads go through EnsureCurrent, which rereads the file only when the file stamp cache no
 * longer describes it. TrySetChoice writes or deletes the file and updates the copy and the stamp
 * only on success.
 */
using System.Text.Json;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The chosen GPU for the rented pod stored as JSON at <c>settings/rented-gpu.json</c>.
/// Thread-safe. Corrupt or in-unknown-format files read as null choice.
/// </summary>
public sealed class JsonRentedGpuChoiceStore : IRentedGpuChoiceStore
{
    private const string FileName = "rented-gpu.json";

    private readonly IAppDataPaths _paths;
    private readonly Lock _gate = new();
    private RentedGpuChoice? _current;
    private FileStampCache _readFrom; // marker: unread

    public JsonRentedGpuChoiceStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    public RentedGpuChoice? Choice
    {
        get
        {
            lock (_gate)
            {
                EnsureCurrent();
                return _current;
            }
        }
        // The setter discards whether the write succeeded; TrySetChoice returns it.
        set => TrySetChoice(value);
    }

    public bool TrySetChoice(RentedGpuChoice? value)
    {
        lock (_gate)
        {
            EnsureCurrent();
            // An equal choice, null against null included, skips the file only while the cache
            // Holds a state.
            if (_readFrom.Holds && _current == value)
            {
                return true;
            }

            var path = FilePath();
            // Setting null removes the file, so a missing file and a cleared choice read back
            // alike.
            var text = value is null
                ? null
                : JsonSerializer.Serialize(
                    new PersistedRentedGpuChoice(value.Pool, value.Card),
                    InfrastructureJsonContext.Default.PersistedRentedGpuChoice);

            // A failed delete or replace returns false and leaves the cached choice as it was.
            if (!(text is null
                    ? AtomicTextFile.TryDelete(path)
                    : AtomicTextFile.TryReplace(path, text)))
            {
                return false;
            }

            _current = value;
            _readFrom.Wrote(path, text);
            return true;
        }
    }

    public string FilePath() => Path.Combine(_paths.Root, "settings", FileName);

    private void EnsureCurrent()
    {
        var path = FilePath();
        if (_readFrom.StillDescribes(path))
        {
            return;
        }

        var read = AtomicTextFile.TryRead(path);
        if (_readFrom.Took(read))
        {
            _current = read.Outcome == RecordReadOutcome.Read ? Parse(read.Text!) : null;
        }
    }

    private static RentedGpuChoice? Parse(string text)
    {
        try
        {
            var persisted = JsonSerializer.Deserialize(
                text,
                InfrastructureJsonContext.Default.PersistedRentedGpuChoice);
            // Both names must be present and non-blank, and they are kept untrimmed;
            // {"pool":"a","card":" "} reads as no choice.
            return persisted?.Pool is { } pool
                   && persisted.Card is { } card
                   && !string.IsNullOrWhiteSpace(pool)
                   && !string.IsNullOrWhiteSpace(card)
                ? new RentedGpuChoice(pool, card)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal sealed record PersistedRentedGpuChoice(
        [property: System.Text.Json.Serialization.JsonPropertyName("pool")] string? Pool,
        [property: System.Text.Json.Serialization.JsonPropertyName("card")] string? Card);
}
