/*
 * Persists three facts about cloud training in one JSON file under settings: the lane, the id of
 * the last queued train, and whether the last train ran on Calletec Cloud. Every property and
 * setter takes _gate and calls EnsureLoaded, which reloads all three fields together only when the
 * stamp cache no longer describes the file. Each setter compares against the held value first, so
 * a repeated call costs no write. A real change is saved through AtomicTextFile and the stamp
 * cache is updated. SetLane, RememberTrain and ForgetTrain raise Changed after the lock is
 * released; RememberWhereLastTrainRan raises nothing.
 */
using System.Text.Json;

using Calletec.Core.Cloud;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Remembers which lane trains run through, across runs.
/// </summary>
/// <remarks>
/// <para>
/// Holds the remembered <em>choice</em>: which lane a train goes through, the last
/// train that was queued, and whether the last train ran on Calletec Cloud.
/// </para>
/// <para>
/// <b>Guarded by a lock, and re-read only when the file underneath it changed</b>,
/// so reading the lane costs a lock and a stamp comparison. By default: the
/// default lane and no remembered train.
/// </para>
/// </remarks>
public sealed class JsonCalletecCloudTrainLaneStore : ICalletecCloudTrainLaneStore
{
    private const string FileName = "calletec-cloud-train-lane.json";

    private readonly IAppDataPaths _paths;
    private readonly Lock _gate = new();
    private FileStampCache _readFrom;
    /// <summary>
    /// default(CalletecCloudTrainLane) is what a missing file or an unrecognised lane name loads
    /// as.
    /// </summary>
    private CalletecCloudTrainLane _lane;
    private string? _lastTrainJobId;
    /// <summary>
    /// Saved only as true or as null; a null or absent value reads back as false.
    /// </summary>
    private bool _lastTrainOnCalletecCloud;

    /// <summary>Creates the store over the profile's <paramref name="paths"/>.</summary>
    public JsonCalletecCloudTrainLaneStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public CalletecCloudTrainLane Lane
    {
        get
        {
            lock (_gate) { EnsureLoaded(); return _lane; }
        }
    }

    /// <inheritdoc />
    public string? LastTrainJobId
    {
        get
        {
            lock (_gate) { EnsureLoaded(); return _lastTrainJobId; }
        }
    }

    /// <inheritdoc />
    public void SetLane(CalletecCloudTrainLane lane)
    {
        var changed = false;

        lock (_gate)
        {
            EnsureLoaded();

            if (_lane == lane) return;

            _lane = lane;
            TryWrite();
            changed = true;
        }

        // Raised outside the lock, so handlers that read Lane or LastTrainJobId run without _gate
        // held.
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void RememberTrain(string jobId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);

        var changed = false;

        lock (_gate)
        {
            EnsureLoaded();

            // The comparison is ordinal, unlike the tier store, so two job ids that differ only in
            // case count as different trains.
            if (string.Equals(_lastTrainJobId, jobId, StringComparison.Ordinal)) return;

            _lastTrainJobId = jobId;
            TryWrite();
            changed = true;
        }

        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void ForgetTrain(string jobId)
    {
        var changed = false;

        lock (_gate)
        {
            EnsureLoaded();

            // Only the job this was remembered for, so an older run finishing
            // late cannot clear the train the user started since.
            if (!string.Equals(_lastTrainJobId, jobId, StringComparison.Ordinal)) return;

            _lastTrainJobId = null;
            TryWrite();
            changed = true;
        }

        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public bool LastTrainOnCalletecCloud
    {
        get { lock (_gate) { EnsureLoaded(); return _lastTrainOnCalletecCloud; } }
    }

    /// <inheritdoc />
    public void RememberWhereLastTrainRan(bool onCalletecCloud)
    {
        lock (_gate)
        {
            EnsureLoaded();

            // No Changed event is raised here, even when the value flips and the file is
            // rewritten.
            if (_lastTrainOnCalletecCloud == onCalletecCloud) return;

            _lastTrainOnCalletecCloud = onCalletecCloud;
            TryWrite();
        }
    }

    private void EnsureLoaded()
    {
        var path = FilePath();
        if (_readFrom.StillDescribes(path)) return;

        var read = AtomicTextFile.TryRead(path);
        if (!_readFrom.Took(read)) return;

        // All three fields are reset together before parsing. A file that cannot be read or parsed
        // therefore yields the default lane, no train and not-on-cloud, never a mix of old and new
        // values.
        _lane = default;
        _lastTrainJobId = null;
        _lastTrainOnCalletecCloud = false;

        if (read.Outcome != RecordReadOutcome.Read || read.Text is not { } json)
            return;

        try
        {
            var record = JsonSerializer.Deserialize(json, CalletecCloudJsonContext.Default.TrainLaneRecord);
            // Parse returns a nullable lane; GetValueOrDefault turns a missing or unknown wire
            // name into the default lane instead of failing the whole load.
            _lane = CalletecCloudTrainLanes.Parse(record?.Lane).GetValueOrDefault();
            _lastTrainJobId = string.IsNullOrWhiteSpace(record?.LastTrainJobId) ? null : record.LastTrainJobId;
            _lastTrainOnCalletecCloud = record?.LastTrainOnCalletecCloud ?? false;
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // _lastTrainOnCalletecCloud needs no reset here: it was set false above and is only
            // assigned after deserialization has succeeded.
            _lane = default;
            _lastTrainJobId = null;
        }
    }

    private bool TryWrite()
    {
        try
        {
            var path = FilePath();
            // WireName turns the lane into the same text form that Parse reads back on load.
            var json = JsonSerializer.Serialize(
                new Record
                {
                    Lane = CalletecCloudTrainLanes.WireName(_lane),
                    LastTrainJobId = _lastTrainJobId,
                    // Written as null rather than false while no train has run on
                    // Calletec Cloud.
                    LastTrainOnCalletecCloud = _lastTrainOnCalletecCloud ? true : null,
                },
                CalletecCloudJsonContext.Default.TrainLaneRecord);

            // If the replace fails, the held fields still carry the new values and only the stamp
            // stays as it was.
            if (!AtomicTextFile.TryReplace(path, json)) return false;

            _readFrom.Wrote(path, json);
            return true;
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            return false;
        }
    }

    private static bool IsExpected(Exception ex)
        => ex is IOException or UnauthorizedAccessException or JsonException
            or NotSupportedException or InvalidOperationException;

    /// <summary>The remembered lane and job, on disk.</summary>
    internal sealed class Record
    {
        /// <summary>The lane trains run through, as the wire speaks it.</summary>
        public string? Lane { get; init; }

        /// <summary>The last train the user queued.</summary>
        public string? LastTrainJobId { get; init; }

        /// <summary>Whether that train ran on Calletec Cloud.</summary>
        public bool? LastTrainOnCalletecCloud { get; init; }
    }

    private string FilePath() => Path.Combine(_paths.Root, "settings", FileName);
}
