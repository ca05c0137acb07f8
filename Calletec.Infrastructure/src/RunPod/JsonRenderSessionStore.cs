/*
 * Records the single active render session in one JSON file and keeps an in-memory copy: its
 * rented store, start time, last frame time and last job. Begin writes a fresh session,
 * FrameLanded advances it, and Clear deletes the file when the volume matches. Each of these takes
 * the lock and calls EnsureCurrent before saving, so it works on the latest file contents. TrySave
 * writes or deletes the file and, on success, updates the cached session and the file stamp.
 * Current adds expiry on top: a recorded session that IsOver at the clock's time under the
 * settings store's settings reads as null, though its file is kept.
 */
using System.Text.Json;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The render session stored as JSON at <c>store-sessions/render.json</c>. Thread-safe.
/// The logical value IS the recorded value (<see cref="Recorded"/>, <see cref="Begin"/>,
/// <see cref="FrameLanded"/>, <see cref="Clear"/>); <see cref="Current"/> folds in
/// <see cref="RenderSession.IsOver"/> against the clock and the configured settings.
/// Corrupt or in-unknown-format files read as null.
/// </summary>
public sealed class JsonRenderSessionStore : IRenderSessionStore
{
    public const string Folder = "store-sessions";
    public const string FileName = "render.json";

    private readonly IAppDataPaths _paths;
    private readonly IRenderSessionSettingsStore _settings;
    private readonly TimeProvider _clock;
    private readonly Lock _gate = new();
    private RenderSession? _current;
    private FileStampCache _readFrom; // marker: unread

    public JsonRenderSessionStore(
        IAppDataPaths paths, IRenderSessionSettingsStore settings, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(clock);
        _paths = paths;
        _settings = settings;
        _clock = clock;
    }

    public RenderSession? Current
    {
        get
        {
            // Recorded releases this store's lock before the settings store is read, so the two
            // stores' locks are never held together.
            var recorded = Recorded;
            return recorded is not null && recorded.IsOver(_clock.GetUtcNow(), _settings.Settings)
                ? null
                : recorded;
        }
    }

    public RenderSession? Recorded
    {
        get
        {
            lock (_gate)
            {
                EnsureCurrent();
                return _current;
            }
        }
    }

    public bool Begin(RentedRunStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var now = _clock.GetUtcNow();
        // Any existing session is replaced, whatever its volume. Start and last frame share one
        // timestamp, and no job is known yet.
        var session = new RenderSession(store, now, now, LastJob: null);
        lock (_gate)
        {
            EnsureCurrent();
            return TrySave(session);
        }
    }

    public void FrameLanded(JobId? job)
    {
        lock (_gate)
        {
            EnsureCurrent();
            var session = _current;
            if (session is null)
            {
                // Without a recorded session a landed frame is ignored and no file is created.
                return;
            }

            // A null job keeps the previous LastJob, so only the frame time moves; a failed save
            // is not reported.
            TrySave(session with
            {
                LastFrameUtc = _clock.GetUtcNow(),
                LastJob = job ?? session.LastJob,
            });
        }
    }

    public void Clear(string volumeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeId);
        lock (_gate)
        {
            EnsureCurrent();
            var session = _current;
            // The argument is trimmed but compared ordinally: with volume vol-1 stored, " vol-1 "
            // clears the file and "VOL-1" does not.
            if (session is null || !string.Equals(
                    session.Store.VolumeId, volumeId.Trim(), StringComparison.Ordinal))
            {
                return;
            }

            TrySave(null);
        }
    }

    public string FilePath() => Path.Combine(_paths.Root, Folder, FileName);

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

    private static RenderSession? Parse(string text)
    {
        try
        {
            var payload = JsonSerializer.Deserialize(text, InfrastructureJsonContext.Default.PersistedRenderSession);
            // Volume, data centre and start time are required; if any of them is missing, the file
            // reads as no session.
            if (payload is null
                || string.IsNullOrWhiteSpace(payload.VolumeId)
                || string.IsNullOrWhiteSpace(payload.DataCentre)
                || payload.BeganUtc is null)
            {
                return null;
            }

            // An empty or non-GUID job id reads as no job rather than rejecting the whole session.
            var job = payload.LastJobId is { Length: > 0 } raw && Guid.TryParse(raw, out var guid)
                ? new JobId(guid)
                : (JobId?)null;
            // A session read back from disk is always rebuilt with the same flags: not a cold
            // wake, remembered, not ephemeral.
            var store = new RentedRunStore(
                payload.VolumeId.Trim(), payload.DataCentre.Trim(),
                mounted: false, adopted: true, standing: false, session: true);
            // Files without a LastFrameUtc fall back to the session's start.
            return new RenderSession(store, payload.BeganUtc.Value, payload.LastFrameUtc ?? payload.BeganUtc.Value, job);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return null;
        }
    }

    private bool TrySave(RenderSession? value)
    {
        var path = FilePath();
        var text = value is null
            ? null
            : JsonSerializer.Serialize(
                new PersistedRenderSession(
                    value.Store.VolumeId,
                    value.Store.DataCentre,
                    value.BeganUtc,
                    value.LastFrameUtc,
                    value.LastJob?.ToString()),
                InfrastructureJsonContext.Default.PersistedRenderSession);

        // A null value deletes the file instead of writing it. Either way, a failure returns false
        // and leaves _current and the stamp cache untouched.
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

    internal sealed record PersistedRenderSession(
        [property: System.Text.Json.Serialization.JsonPropertyName("volumeId")] string? VolumeId,
        [property: System.Text.Json.Serialization.JsonPropertyName("dataCentre")] string? DataCentre,
        [property: System.Text.Json.Serialization.JsonPropertyName("beganUtc")] DateTimeOffset? BeganUtc,
        [property: System.Text.Json.Serialization.JsonPropertyName("lastFrameUtc")] DateTimeOffset? LastFrameUtc,
        [property: System.Text.Json.Serialization.JsonPropertyName("lastJobId")] string? LastJobId);
}
