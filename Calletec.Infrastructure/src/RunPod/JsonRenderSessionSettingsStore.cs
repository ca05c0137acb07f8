/*
 * Keeps the render session settings, a store life and a card warm window, in one JSON file and
 * caches the last parsed value in memory. Every read and write takes the lock, then EnsureCurrent
 * asks the file stamp cache whether the file has changed and rereads it only when the cache no
 * longer describes it. A write serializes the settings to a record of two strings and replaces the
 * file atomically. The in-memory value and the cache change only after that replace succeeds.
 */
using System.Text.Json;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// App-level render session settings stored as JSON under <c>settings/render-session.json</c>.
/// Thread-safe. Corrupt or invalid files are treated as absent and read back as
/// <see cref="RenderSessionSettings.Default"/>.
/// </summary>
public sealed class JsonRenderSessionSettingsStore : IRenderSessionSettingsStore
{
    public const string FileName = "render-session.json";

    private readonly IAppDataPaths _paths;
    private readonly Lock _gate = new();
    private RenderSessionSettings? _current;
    private FileStampCache _readFrom; // marker: unread

    public JsonRenderSessionSettingsStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    public RenderSessionSettings Settings
    {
        get
        {
            lock (_gate)
            {
                EnsureCurrent();
                // A missing or unparseable file leaves _current null, so readers get the defaults
                // and no file is written.
                return _current ?? RenderSessionSettings.Default;
            }
        }
        // The setter drops the success flag; callers that need to know whether the file was
        // written use TrySetSettings.
        set => TrySetSettings(value);
    }

    public bool TrySetSettings(RenderSessionSettings value)
    {
        ArgumentNullException.ThrowIfNull(value);
        lock (_gate)
        {
            EnsureCurrent();
            // An equal value is not rewritten, but only while the cache Holds a state; otherwise
            // the file is written even when the value matches.
            if (_readFrom.Holds && value.Equals(_current))
            {
                return true;
            }

            var path = FilePath();
            var text = JsonSerializer.Serialize(
                new PersistedRenderSessionSettings(
                    value.StoreLife.Persisted,
                    value.WarmWindow.ToString()),
                InfrastructureJsonContext.Default.PersistedRenderSessionSettings);
            if (!AtomicTextFile.TryReplace(path, text))
            {
                // On a failed replace the cached value and stamp stay as they were, so the next
                // read still reflects what is on disk.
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

    private static RenderSessionSettings? Parse(string text)
    {
        try
        {
            var persisted = JsonSerializer.Deserialize(
                text,
                InfrastructureJsonContext.Default.PersistedRenderSessionSettings);
            if (persisted is null)
            {
                return null;
            }

            // Each field falls back to its default on its own, so a bad store life still keeps a
            // good warm window.
            var life = RenderStoreLife.TryParse(persisted.StoreLife, out var parsedLife)
                ? parsedLife
                : RenderSessionSettings.Default.StoreLife;
            // Enum.TryParse also accepts numeric text such as "99", and IsDefined turns such an
            // undefined number into the default window. Names match without regard to case.
            var window = Enum.TryParse(persisted.WarmWindow, ignoreCase: true, out RenderCardWarmWindow parsedWindow)
                         && Enum.IsDefined(parsedWindow)
                ? parsedWindow
                : RenderSessionSettings.Default.WarmWindow;
            return new RenderSessionSettings(life, window);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal sealed record PersistedRenderSessionSettings(
        [property: System.Text.Json.Serialization.JsonPropertyName("storeLife")] string StoreLife,
        [property: System.Text.Json.Serialization.JsonPropertyName("warmWindow")] string WarmWindow);
}
