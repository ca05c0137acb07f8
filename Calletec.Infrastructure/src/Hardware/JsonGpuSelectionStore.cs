/*
 * Persists the GPU selection as a small JSON file under app-data settings and caches the parsed
 * value, re-reading only when the file stamp shows a change. Reads and writes run under one lock.
 * A write that changes the choice clears the process-wide pin before touching disk, and a null
 * choice deletes the file instead of writing one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Calletec.Core.Hardware;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Hardware;

/// <summary>Bound graphics-card selection stored under app-data settings.</summary>
public sealed class JsonGpuSelectionStore : IGpuSelectionStore
{
    private const string FileName = "graphics-card.json";

    private readonly IAppDataPaths _paths;
    private readonly Lock _gate = new();

    private GpuSelection? _current;

    /// <summary>What <see cref="_current"/> stood for on disk; re-read only when the file changed.</summary>
    private FileStampCache _readFrom;

    /// <summary>Initializes the store for the supplied app-data paths.</summary>
    public JsonGpuSelectionStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        _paths = paths;
    }

    /// <summary>The explicitly selected GPU binding; <see langword="null"/> restores automatic selection.</summary>
    public GpuSelection? Selection
    {
        get
        {
            lock (_gate)
            {
                EnsureCurrent();
                return _current;
            }
        }
        set => TrySetSelection(value);
    }

    public bool TrySetSelection(GpuSelection? value)
    {
        lock (_gate)
        {
            EnsureCurrent();
            // The write is skipped only when the cache reflects the file on disk and the value is
            // unchanged.
            if (_readFrom.Holds && _current == value)
            {
                return true;
            }

            // Clearing the pin before writing means even a failed write makes the next Resolve
            // measure again.
            GpuDevicePin.Forget();
            string path = FilePath();
            string? text = value is null
                ? null
                : JsonSerializer.Serialize(
                    new PersistedChoice
                    {
                        Index = value.Index,
                        Name = value.Name,
                        TotalMb = value.TotalMb,
                    },
                    InfrastructureJsonContext.Default.PersistedChoice);
            // On failure the cached value and stamp are left alone, so later reads keep following
            // the file on disk.
            if (!(text is null ? AtomicTextFile.TryDelete(path) : AtomicTextFile.TryReplace(path, text)))
            {
                return false;
            }

            _current = value;
            _readFrom.Wrote(path, text);
            return true;
        }
    }

    /// <summary>Absolute settings path, exposed for tests and operator diagnostics.</summary>
    public string FilePath() => Path.Combine(_paths.Root, "settings", FileName);

    private void EnsureCurrent()
    {
        string path = FilePath();
        if (_readFrom.StillDescribes(path))
        {
            return;
        }

        RecordRead read = AtomicTextFile.TryRead(path);
        if (_readFrom.Took(read))
        {
            // Any outcome other than a successful read, such as a missing file, yields null,
            // meaning automatic selection; when Took declines the read, the previous value stays.
            _current = read.Outcome == RecordReadOutcome.Read ? Parse(read.Text) : null;
        }
    }

    private static GpuSelection? Parse(string? text)
    {
        try
        {
            PersistedChoice? model = JsonSerializer.Deserialize(
                text,
                InfrastructureJsonContext.Default.PersistedChoice);
            // A blank name discards the record, and missing index or totalMb fields default to 0;
            // a JSON null literal also yields null.
            return model is null || string.IsNullOrWhiteSpace(model.Name)
                ? null
                : new GpuSelection(model.Index, model.Name, model.TotalMb);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal sealed record PersistedChoice
    {
        [JsonPropertyName("index")]
        public int Index { get; init; }

        [JsonPropertyName("name")]
        public string Name { get; init; } = string.Empty;

        [JsonPropertyName("totalMb")]
        public int TotalMb { get; init; }
    }
}
