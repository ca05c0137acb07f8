/*
 * Turns a poll of a finished remote job into a snapshot that stays "running" until every file the
 * card named has been downloaded to this computer, checked against its hash and removed from the
 * store. HoldAsync is the entry point. On the first succeeded poll that carries a status, it reads
 * the store and the freight from the job's record, registers a Collection in the shared dictionary
 * and starts CollectAsync in the background. Later polls are answered from that Collection until
 * the task ends; then the entry is removed and a final succeeded or failed snapshot is returned.
 * CollectAsync lands the files one after another, each through the retry loop in CollectOneAsync,
 * while the Sink and the Collection's Landed and Arrived fields carry progress back to the polls.
 * StopAsync cancels a collection and waits for it, so its handles are released before the store is
 * deleted.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Calletec.Core.Plans;
using Calletec.Core.Project;
using Calletec.Core.Transfer;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Model;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// Brings a rented run's output home in the background. A card that has finished yet still
/// names some output has NOT finished with this machine - until that output is on this
/// machine, the run is not done and nothing says "ready".
///
/// A run's output is usually a single likeness, named under <c>artifact</c>. A render names
/// one JPEG per camera under <c>"frames"</c> instead: the whole array is landed, each frame
/// checked as a likeness would be, in the folder the request named, under that frame's own
/// file name - which is the difference <see cref="FreightOf"/> draws.
/// </summary>
internal sealed class RentedLikenessCollector
{
    /// <summary>
    /// The output member that names a single likeness. ArtifactOf reads it for every job kind
    /// except render.
    /// </summary>
    public const string ArtifactMember = "artifact";

    /// <summary>
    /// The output member that holds a render's frames. FramesOf accepts it only when it is a JSON
    /// array.
    /// </summary>
    public const string FramesMember = "frames";

    /// <summary>
    /// The only "location" value StoredArtifactOf accepts. Any other value, or no location at all,
    /// refuses the artifact.
    /// </summary>
    public const string StoreLocation = "store";

    /// <summary>
    /// The prefix a likeness pointer must lie under. PrefixOf's result is compared to it ordinally,
    /// while a frame is compared to calletec/render/frames instead.
    /// </summary>
    public const string StoreFolder = "calletec/likeness";

    /// <summary>
    /// The phase a likeness collection reports while running. Compose uses FramesPhaseName instead
    /// when the freight is frames.
    /// </summary>
    public const string PhaseName = "likeness";

    public const string FramesPhaseName = "frames";

    /// <summary>
    /// The first half of a failed likeness's error. Compose and NothingNamed append a space and
    /// then one cause sentence.
    /// </summary>
    public const string FailedSentence = "Your likeness was trained on the rented card but could not be brought back to this computer.";

    public const string FramesFailedSentence = "Your frames were rendered on the rented card but could not be brought back to this computer.";

    /// <summary>
    /// The cause appended when a training pipeline or a render finishes with no store, or with no
    /// freight that passes the checks.
    /// </summary>
    public const string NothingNamedCause = "The card finished without naming anything this computer can collect.";

    public const string LikenessArrivedMessage = "Your likeness is here.";

    /// <summary>
    /// What the panel says once a render's frames are both landed and checked, in the
    /// single voice.
    /// </summary>
    public const string FramesArrivedMessage = "Your frames are here.";

    /// <summary>
    /// The folder a run is named to write into when its project names no output folder of
    /// its own.
    /// </summary>
    public const string FallbackOutputFolder = "output";

    /// <summary>
    /// The first wait before another try is made, doubling toward
    /// <see cref="LongestRetryWait"/> - so the retries are a measured spacing, not a hot loop.
    /// </summary>
    public static readonly TimeSpan FirstRetryWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The ceiling for the doubling wait. Starting from 2 seconds, the waits run 2, 4, 8, 16 and 32
    /// seconds, then 60, and stay at 60 after that.
    /// </summary>
    public static readonly TimeSpan LongestRetryWait = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How many tries in a row may end without staging more than the previous ones reached
    /// before the collection gives up.
    /// </summary>
    public const int AttemptsWithoutProgress = 5;

    /// <summary>
    /// The cause a stopped collection carries when RunPod stopped answering.
    /// </summary>
    public const string StoppedAnsweringCause = "RunPod stopped answering.";

    /// <summary>
    /// Supplies one transport per collection. CollectAsync disposes that transport when it
    /// finishes, however it ends.
    /// </summary>
    private readonly IRentedRunStores _stores;

    /// <summary>
    /// Stamps the start of each collection, times the transfers and drives the retry delays, so all
    /// of them follow the same injected clock.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <summary>
    /// Optional. When it is present, a likeness bound for a standing store is noted here before its
    /// download begins; when it is null, nothing is noted.
    /// </summary>
    private readonly IStandingStoreRecord? _standing;

    /// <summary>
    /// The run being collected for each job, with what has already arrived. Polls are
    /// answered out of it while it is still going.
    /// </summary>
    private readonly ConcurrentDictionary<JobId, Collection> _collections = new();

    /// <summary>
    /// Serialises the one question every job's poll may ask: whether a collection is
    /// already going for the job, so two polls at once cannot both start one.
    /// </summary>
    private readonly Lock _starting = new();

    public RentedLikenessCollector(IRentedRunStores stores, TimeProvider clock, IStandingStoreRecord? standing = null)
    {
        ArgumentNullException.ThrowIfNull(stores);
        ArgumentNullException.ThrowIfNull(clock);

        _stores = stores;
        _clock = clock;
        _standing = standing;
    }

    /// <summary>
    /// Whether the run is still being brought home.
    /// </summary>
    public bool IsCollecting(JobId id)
    {
        // True from the poll that starts a collection until Compose sees its task end or StopAsync
        // removes it.
        return _collections.ContainsKey(id);
    }

    /// <summary>
    /// The snapshot a poll of a remote job returns, once the card has finished - unchanged
    /// while the output is still on the card, "still working" while it comes home, and
    /// failed when it cannot.
    /// </summary>
    /// <param name="job">The remote job.</param>
    /// <param name="status">
    /// A fresh status of it, if the poll has one.
    /// </param>
    /// <param name="reading">The snapshot already composed for that status.</param>
    /// <returns>The snapshot the poll should return.</returns>
    public async Task<JobSnapshot> HoldAsync(RemoteJob job, RunPodJobStatus? status, JobSnapshot reading)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(reading);

        Collection? collection;
        // Only the lookup, the registration and the assignment of Task run under the lock. A
        // second poll for the same job therefore either finds no entry or finds one whose Task is
        // already set.
        using (_starting.EnterScope())
        {
            if (!_collections.TryGetValue(job.Id, out collection))
            {
                // A collection starts only when the poll reads Succeeded and also has a fresh
                // status to read the output from. Any other reading with no collection behind it
                // passes through unchanged.
                if (reading.State != JobState.Succeeded || status is null)
                {
                    return reading;
                }

                // Both a store named in the job's parameters and freight that passes every check
                // are needed. The store is taken as set whenever TryRead returns true.
                if (RentedRunStore.TryRead(job.Parameters, out var store) && FreightOf(job, status) is { } freight)
                {
                    // The succeeded snapshot is kept as Terminal, so the running snapshots and the
                    // final answer are all built from it.
                    collection = new Collection(reading, freight, _clock.GetUtcNow());
                    _collections[job.Id] = collection;
                    // CollectAsync yields before doing any work, so this assignment finishes at
                    // once and no download runs while the lock is held.
                    collection.Task = CollectAsync(job, store!, collection);
                }
                else
                {
                    // A training pipeline or render that names nothing collectable is turned into
                    // a failure. Other kinds are not expected to bring anything home, so they keep
                    // their succeeded reading.
                    return BringsOutputHome(job.Kind) ? NothingNamed(job, reading) : reading;
                }
            }
        }

        // A later poll that reads failed or cancelled ends the collection. The snapshot keeps that
        // state and lists only what had already landed; when nothing was being collected, stopped
        // is null and the list is empty.
        if (reading.State is JobState.Failed or JobState.Cancelled)
        {
            var stopped = await StopAsync(job.Id).ConfigureAwait(false);

            return reading with
            {
                Progress = Landed(reading.Progress ?? new JobProgress { Phase = job.Kind }, stopped?.Landed ?? []),
            };
        }

        // Otherwise the answer comes from the collection: running while its task is going, and the
        // final result once the task has ended.
        return Compose(job, collection);
    }

    /// <summary>
    /// Replaces the checkpoints a progress carries with the local paths that have landed,
    /// re-keying its face counts onto them and dropping the recommendation and the identity
    /// outcomes.
    /// </summary>
    /// <param name="carried">The progress the snapshot already carries.</param>
    /// <param name="landed">The local paths that have landed so far.</param>
    /// <returns><paramref name="carried"/> with <c>checkpoints</c> replaced.</returns>
    public static JobProgress Landed(JobProgress carried, IReadOnlyList<string> landed)
    {
        ArgumentNullException.ThrowIfNull(carried);
        ArgumentNullException.ThrowIfNull(landed);

        // Once the checkpoints are local paths, any recommendation or identity outcome tied to the
        // remote paths no longer matches them, so both are dropped. Face counts survive only where
        // ReKeyed can match a landed file name.
        return carried with
        {
            Checkpoints = landed,
            RecommendedCheckpoint = null,
            FaceCounts = ReKeyed(carried.FaceCounts, landed),
            IdentityOutcomes = null,
        };
    }

    /// <summary>
    /// Stops whatever is still being brought home of <paramref name="id"/>'s run, and waits
    /// until the collection has let go of anything it had open, so the store can be deleted
    /// without leaving a handle behind.
    /// </summary>
    /// <param name="id">The job.</param>
    /// <returns>
    /// What was already brought home, or <see langword="null"/> when nothing was being collected.
    /// </returns>
    public async Task<StoppedCollection?> StopAsync(JobId id)
    {
        // The entry is removed first, so a concurrent poll stops finding it and a second StopAsync
        // returns null. Only one caller ever cancels and disposes a given collection.
        if (!_collections.TryRemove(id, out var collection))
        {
            return null;
        }

        // The cancellation reaches both the running download and any retry pause. CollectAsync
        // deletes the part file as it unwinds.
        await collection.Cancellation.CancelAsync().ConfigureAwait(false);

        if (collection.Task is not null)
        {
            try
            {
                // Awaiting lets the transfer and the transport close before this returns. The
                // listed exceptions are the ways a stopped or failing run can end, and they are
                // swallowed because the caller only needs what has landed.
                await collection.Task.ConfigureAwait(false);
            }
            catch (Exception ex) when (
                ex is OperationCanceledException
                || ex is IOException
                || ex is UnauthorizedAccessException
                || ex is HttpRequestException
                || ex is InvalidOperationException
                || ex is TimeoutException)
            {
            }
        }

        // Disposed only after the task has ended, so nothing is still watching the token.
        collection.Cancellation.Dispose();

        // Landed is published only after a file has been verified, so a file that was cut short
        // never appears in this list.
        return new StoppedCollection(
            collection.Landed,
            Landed(collection.Terminal.Progress ?? new JobProgress { Phase = collection.Terminal.Kind }, collection.Landed));
    }

    /// <summary>
    /// Whether a run of this kind is expected to name output to bring home - a training
    /// pipeline or a render.
    /// </summary>
    private static bool BringsOutputHome(string kind)
    {
        // Exact ordinal kind names, so "Render" or "train" do not count here.
        return string.Equals(kind, "train-pipeline", StringComparison.Ordinal)
            || string.Equals(kind, "render", StringComparison.Ordinal);
    }

    private static JobSnapshot NothingNamed(RemoteJob job, JobSnapshot reading)
    {
        // For a render, the sentence reads "Your frames were rendered on the rented card but could
        // not be brought back to this computer. The card finished without naming anything this
        // computer can collect."
        var sentence = (string.Equals(job.Kind, "render", StringComparison.Ordinal)
            ? FramesFailedSentence
            : FailedSentence) + " " + NothingNamedCause;

        // The empty landed list clears the checkpoints and the recommendation. RentedStage is also
        // cleared and Done is false, so the panel never shows the run as finished.
        var progress = Landed(reading.Progress ?? new JobProgress { Phase = job.Kind }, []) with
        {
            RentedStage = null,
            Done = false,
            Error = sentence,
        };

        return reading with
        {
            State = JobState.Failed,
            Error = sentence,
            Progress = progress,
        };
    }

    /// <summary>
    /// What a finished run's record names, or <see langword="null"/> when it names nothing
    /// this computer ought to collect - or names more than it is entitled to.
    /// </summary>
    private static Freight? FreightOf(RemoteJob job, RunPodJobStatus status)
    {
        // The job kind alone decides the shape. A render whose frames array is empty counts as
        // naming nothing.
        if (string.Equals(job.Kind, "render", StringComparison.Ordinal))
        {
            var frames = FramesOf(status);

            return frames is null || frames.Count == 0 ? null : new Freight(FreightShape.Frames, frames);
        }

        // Every other kind is read as a likeness and carried as a one-item list, so the collecting
        // loop treats both shapes the same way.
        var artifact = ArtifactOf(status);

        return artifact is null ? null : new Freight(FreightShape.Likeness, [artifact]);
    }

    /// <summary>
    /// The artifact a finished run's record names as its output, or <see langword="null"/>
    /// when it names nothing this computer ought to collect.
    /// </summary>
    public static StoredArtifact? ArtifactOf(RunPodJobStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Output must be a JSON object that has an artifact member. Anything else yields null,
        // which becomes a failure for the two kinds that bring output home.
        if (status.Output is not { ValueKind: JsonValueKind.Object } output
            || !output.TryGetProperty(ArtifactMember, out var artifact))
        {
            return null;
        }

        return StoredArtifactOf(artifact, StoreFolder);
    }

    /// <summary>
    /// The frames a render's finished record names, or <see langword="null"/> when it names
    /// none this computer ought to collect - no <c>"frames"</c> member at all, or any entry
    /// that is not one the frame store shape allows under <c>calletec/render/frames</c>.
    ///
    /// Checked one at a time, and a single bad entry refuses the LIST rather than being
    /// skipped: a record that cannot name its own frames has been damaged between the card
    /// and here, and bringing the ones that will still read down would hand this computer
    /// less than the card claimed. Two entries naming one file name are refused for the same
    /// reason, since landing them side by side would leave the name meaning whichever arrived
    /// last.
    /// </summary>
    public static IReadOnlyList<StoredArtifact>? FramesOf(RunPodJobStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // A frames member that is present but is not an array is refused in the same way as a
        // missing one.
        if (status.Output is not { ValueKind: JsonValueKind.Object } output
            || !output.TryGetProperty(FramesMember, out var frames)
            || frames.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var artifacts = new List<StoredArtifact>();
        // Names are compared ordinally, so "A.jpg" and "a.jpg" count as two different names here.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var frame in frames.EnumerateArray())
        {
            var artifact = StoredArtifactOf(frame, "calletec/render/frames");
            // Add returns false for a name already seen, so a duplicate refuses the whole list
            // just as an invalid entry does.
            if (artifact is null || !names.Add(artifact.FileName))
            {
                return null;
            }

            artifacts.Add(artifact);
        }

        return artifacts;
    }

    /// <summary>
    /// One artifact a finished run's record names, checked against the shape the handlers
    /// write under <paramref name="folder"/>: a record that does not name its store, or names a
    /// key or a file name that would be refused, is not an artifact of this program at all
    /// and is never written anywhere.
    ///
    /// <paramref name="folder"/> is the only thing that differs between the two places a
    /// guarded artifact is written: <see cref="StoreFolder"/> for a likeness, and
    /// <c>calletec/render/frames</c> for a single frame.
    /// </summary>
    private static StoredArtifact? StoredArtifactOf(JsonElement artifact, string folder)
    {
        // All five members must be present with the right kinds: location equal to "store";
        // pointer, name and sha256 as non-blank strings; and length as a non-negative number that
        // fits in a long. A fractional or negative length refuses the entry.
        if (artifact.ValueKind != JsonValueKind.Object
            || !artifact.TryGetProperty("location", out var location) || location.ValueKind != JsonValueKind.String
            || !string.Equals(location.GetString(), StoreLocation, StringComparison.Ordinal)
            || !artifact.TryGetProperty("pointer", out var pointer) || pointer.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(pointer.GetString())
            || !artifact.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(name.GetString())
            || !artifact.TryGetProperty("sha256", out var sha) || sha.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(sha.GetString())
            || !artifact.TryGetProperty("length", out var lengthElement) || lengthElement.ValueKind != JsonValueKind.Number
            || !lengthElement.TryGetInt64(out var length) || length < 0)
        {
            return null;
        }

        // The name is trimmed before it is checked, so " cam.jpg " is landed as "cam.jpg".
        var fileName = name.GetString()!.Trim();
        if (!IsPlainFileName(fileName))
        {
            return null;
        }

        try
        {
            // The digest is trimmed and lowercased and the pointer trimmed before the reference is
            // built. An ArgumentException thrown while building it refuses the entry instead of
            // propagating.
            var asset = new AssetReference(sha.GetString()!.Trim().ToLowerInvariant(), length, pointer.GetString()!.Trim());

            // The pointer must be exactly the expected folder followed by the digest. For example,
            // with digest "ab12" a likeness needs the pointer "calletec/likeness/ab12"; the same
            // digest under any other prefix is refused.
            return string.Equals(PrefixOf(asset), folder, StringComparison.Ordinal)
                ? new StoredArtifact(asset, fileName)
                : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The prefix one of this program's own stored assets lies under - the part of its
    /// pointer before its digest - or <see langword="null"/> when the asset's pointer is not
    /// one of the digest-named keys this program writes.
    /// </summary>
    public static string? PrefixOf(AssetReference asset)
    {
        ArgumentNullException.ThrowIfNull(asset);

        // Backslashes become slashes and outer slashes are removed, so "\calletec\likeness\ab12/"
        // is read as "calletec/likeness/ab12".
        var pointer = asset.Locator.Trim().Replace('\\', '/').Trim('/');
        var suffix = "/" + asset.Sha256;
        // The pointer must end in "/" plus the digest and have something before that. For example,
        // pointer "calletec/likeness/ab12" with digest "ab12" returns "calletec/likeness", while
        // "/ab12" alone, or a pointer ending in some other digest, returns null.
        if (pointer.Length <= suffix.Length || !pointer.EndsWith(suffix, StringComparison.Ordinal))
        {
            return null;
        }

        return pointer[..^suffix.Length];
    }

    /// <summary>
    /// Where a finished run's likeness belongs on this computer: in the output folder the
    /// project the request named declares, or in an output folder beside that project when
    /// it declares none.
    /// </summary>
    /// <param name="parameters">The remote job's request parameters.</param>
    /// <param name="fileName">The file name the remote handler wrote the artifact under.</param>
    /// <returns>The destination path, or <see langword="null"/> when there is none.</returns>
    public static string? DestinationFor(IReadOnlyDictionary<string, string>? parameters, string fileName)
    {
        // A blank file name throws rather than returning null. The remaining refusals below all
        // return null.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        // The "project" parameter is taken as the path of the project document the request came
        // from.
        if (parameters is null || !parameters.TryGetValue("project", out var project)
            || string.IsNullOrWhiteSpace(project))
        {
            return null;
        }

        if (!IsPlainFileName(fileName))
        {
            return null;
        }

        string? outputDir = null;
        try
        {
            // Only an existing project file is read. A missing, unreadable or unparsable one falls
            // back exactly as a project with no output folder does.
            if (File.Exists(project))
            {
                var local = LikenessProject.FromJson(File.ReadAllText(project));
                outputDir = string.IsNullOrWhiteSpace(local.OutputDir) ? null : local.OutputDir;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException)
        {
            outputDir = null;
        }

        if (outputDir is null)
        {
            // The fallback is "output" beside the project file. For example, project "C:\w\p.json"
            // gives "C:\w\output\cam.safetensors". A relative project path is resolved against the
            // current directory.
            var folder = Path.GetDirectoryName(Path.GetFullPath(project));
            if (string.IsNullOrWhiteSpace(folder))
            {
                return null;
            }

            outputDir = Path.Combine(folder, FallbackOutputFolder);
        }

        // The project's OutputDir is combined as written: a rooted folder is used as it stands,
        // and a relative one stays relative.
        return Path.Combine(outputDir, fileName);
    }

    /// <summary>
    /// Where one of a finished render's frames belongs on this computer - in the folder the
    /// request named under <c>outDir</c>, under the frame's own file name, or under that name
    /// with a <c>"-{n}"</c> suffix when another file with other bytes already holds it.
    /// </summary>
    /// <param name="parameters">The remote job's request parameters.</param>
    /// <param name="frame">The frame's own name and bytes.</param>
    /// <returns>
    /// The destination, or <see langword="null"/> when the request names no output folder to
    /// put it in.
    /// </returns>
    public static string? FrameDestinationFor(IReadOnlyDictionary<string, string>? parameters, StoredArtifact frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // The request must name outDir. The file name is checked again here because this method is
        // public and can be called without FramesOf's checks.
        if (parameters is null || !parameters.TryGetValue("outDir", out var folder)
            || string.IsNullOrWhiteSpace(folder) || !IsPlainFileName(frame.FileName))
        {
            return null;
        }

        var destination = Path.Combine(folder, frame.FileName);
        // An existing file with the same length and SHA-256 is reused as the destination.
        // Collecting the same frame twice therefore rewrites its own copy instead of adding a
        // "-2".
        if (!File.Exists(destination) || IsTheSameBytes(destination, frame.Asset))
        {
            return destination;
        }

        var stem = Path.GetFileNameWithoutExtension(frame.FileName);
        var extension = Path.GetExtension(frame.FileName);
        // Probes "-2", "-3" and so on until it finds a free name or one that already holds these
        // bytes. For example, "cam.jpg" taken by other bytes gives "cam-2.jpg". The loop has no
        // upper bound and ends only when such a name turns up.
        for (var suffix = 2; ; suffix++)
        {
            var candidate = Path.Combine(folder, $"{stem}-{suffix.ToString(System.Globalization.CultureInfo.InvariantCulture)}{extension}");
            if (!File.Exists(candidate) || IsTheSameBytes(candidate, frame.Asset))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="name"/> is one plain file name - not empty, not one of the two
    /// relative names, containing no separator and nothing the file system refuses in a name.
    /// </summary>
    internal static bool IsPlainFileName(string name)
    {
        // Colons and both separators are refused on every platform, so a name can carry no folder,
        // drive or stream part. IsPathRooted then rejects anything else that would anchor the
        // name.
        return !string.IsNullOrWhiteSpace(name)
            && name != "."
            && name != ".."
            && name.IndexOfAny(['/', '\\', ':']) < 0
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && !Path.IsPathRooted(name);
    }

    /// <summary>
    /// Lengths are compared before anything is hashed, so a file of a different size costs no read.
    /// A file that cannot be read counts as different bytes.
    /// </summary>
    private static bool IsTheSameBytes(string path, AssetReference asset)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Length != asset.Length)
            {
                return false;
            }

            using var stream = File.OpenRead(path);
            // Lowercase hex is compared ordinally with the digest, which StoredArtifactOf has
            // already lowercased.
            return string.Equals(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream)), asset.Sha256, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private JobSnapshot Compose(RemoteJob job, Collection collection)
    {
        var task = collection.Task;
        var frames = collection.Freight.Shape == FreightShape.Frames;
        var phase = frames ? FramesPhaseName : PhaseName;
        // While Task is unset or still running, the run is reported as collecting.
        if (task is null || !task.IsCompleted)
        {
            var latest = collection.Latest;
            // The total from the Sink's latest report is preferred. When that report gives zero,
            // the summed length of all the freight is used instead; for example, frames of 3 MB
            // and 5 MB give 8388608 bytes.
            var total = latest.BytesTotal > 0 ? latest.BytesTotal : collection.Freight.TotalBytes;

            var progress = Landed(collection.Terminal.Progress ?? new JobProgress
            {
                Phase = job.Kind,
            }, collection.Landed) with
            {
                Phase = phase,
                RentedStage = RentedRunStage.Collecting,
                BytesTransferred = latest.BytesTransferred,
                BytesTotal = total,
                BytesPerSecond = latest.BytesPerSecond,
                Message = frames
                    ? CollectingFramesMessage(collection.Arrived, collection.Freight.Artifacts.Count)
                    : CollectingMessage(latest.BytesTransferred, total),
                Done = false,
                Cancelled = false,
                Error = null,
            };

            // The succeeded terminal is shown as Running with no completion time, so nothing reads
            // the run as ready while files are still arriving.
            return collection.Terminal with
            {
                State = JobState.Running,
                Error = null,
                CompletedUtc = null,
                Progress = progress,
            };
        }

        // The first poll that sees the task finished removes the entry. From then on IsCollecting
        // is false and this composed answer is final.
        _collections.TryRemove(job.Id, out _);

        if (task.IsCompletedSuccessfully)
        {
            // Reading Result here does not block, because the task is known to have completed
            // successfully.
            var landed = task.Result;
            var progress = collection.Terminal.Progress ?? new JobProgress { Phase = job.Kind };

            // The store kind picks the stage. A standing store gives StoreStays; a session store
            // gives StoreStanding for frames and StoreStays for a likeness; anything else gives
            // RemovingStore. When TryRead fails, store is null and the last branch applies.
            RentedRunStore.TryRead(job.Parameters, out var store);
            var done = store is not null && store.Standing
                ? RentedRunStage.StoreStays
                : store is not null && store.Session
                    ? (frames ? RentedRunStage.StoreStanding : RentedRunStage.StoreStays)
                    : RentedRunStage.RemovingStore;

            JobProgress settled;
            if (!frames)
            {
                // A likeness freight always holds one artifact, so landed has exactly one path and
                // landed[0] is that path. The face counts and identity outcomes are kept as the
                // terminal progress had them.
                settled = progress with
                {
                    Checkpoints = landed,
                    RecommendedCheckpoint = landed[0],
                    RentedStage = done,
                    Message = LikenessArrivedMessage,
                    Done = true,
                };
            }
            else
            {
                // A render recommends no frame of its own.
                settled = progress with
                {
                    Checkpoints = landed,
                    RecommendedCheckpoint = null,
                    FaceCounts = ReKeyed(progress.FaceCounts, landed),
                    IdentityOutcomes = null,
                    RentedStage = done,
                    Message = FramesArrivedMessage,
                    Done = true,
                };
            }

            return collection.Terminal with { Progress = settled };
        }

        // A faulted task's first inner exception chooses the cause. A task that was cancelled has
        // no exception and gets the "not recorded" cause.
        var cause = CauseOf(task.Exception?.InnerException);

        // For example, a render whose download timed out reads "Your frames were rendered on the
        // rented card but could not be brought back to this computer. RunPod stopped answering."
        var failure = (frames ? FramesFailedSentence : FailedSentence) + " " + cause;
        var carried = Landed(collection.Terminal.Progress ?? new JobProgress { Phase = job.Kind }, collection.Landed) with
        {
            RentedStage = null,
            Done = false,
            Error = failure,
        };

        // The terminal snapshot is kept, but its state becomes Failed, and only the files that
        // actually landed are listed.
        return collection.Terminal with
        {
            State = JobState.Failed,
            Error = failure,
            Progress = carried,
        };
    }

    /// <summary>
    /// Re-keys a count map held at the REMOTE path of every checkpoint a run wrote onto
    /// the LOCAL path the same checkpoint now lands at - matched by the same file name, or
    /// by the local file name with its final collision suffix stripped. Keys matching no
    /// landed path are dropped rather than guessed at.
    /// </summary>
    /// <param name="counts">The counts the job carries, if any.</param>
    /// <param name="localPaths">The checkpoints that landed, in the same order the card named them.</param>
    /// <returns>
    /// The counts rewritten over the local paths, or <see langword="null"/> when none
    /// survived the rewrite.
    /// </returns>
    private static Dictionary<string, int>? ReKeyed(IReadOnlyDictionary<string, int>? counts, IReadOnlyList<string> localPaths)
    {
        if (counts is null || counts.Count == 0)
        {
            return null;
        }

        // Keys are reduced to their file names. When two remote paths share a name, the one
        // enumerated later wins.
        var byRemoteName = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (remotePath, count) in counts)
        {
            byRemoteName[FileNameOf(remotePath)] = count;
        }

        var rewritten = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var localPath in localPaths)
        {
            // The exact file name is tried first, then the name with its suffix stripped. For
            // example, remote "/out/cam.jpg" with count 3 and landed "D:\r\cam-2.jpg" strips to
            // "cam.jpg", giving D:\r\cam-2.jpg the count 3.
            if (byRemoteName.TryGetValue(Path.GetFileName(localPath), out var exact)
                || byRemoteName.TryGetValue(OriginalNameOf(localPath), out exact))
            {
                rewritten[localPath] = exact;
            }
        }

        return rewritten.Count == 0 ? null : rewritten;
    }

    private static string FileNameOf(string cardPath)
    {
        // Both separators are accepted, so card paths written either way reduce to their last
        // segment. A path ending in a separator reduces to an empty name.
        var slash = cardPath.LastIndexOfAny(['/', '\\']);
        return slash < 0 ? cardPath : cardPath[(slash + 1)..];
    }

    /// <summary>
    /// The name a checkpoint collected here WOULD carry with its final collision
    /// suffix peeled off - the only difference <see cref="FrameDestinationFor"/>'s own
    /// <c>"-{n}"</c> rule can make to a name the card wrote.
    /// </summary>
    /// <param name="localPath">The local path the checkpoint landed at.</param>
    /// <returns>The file name without its collision suffix.</returns>
    private static string OriginalNameOf(string localPath)
    {
        var fileName = Path.GetFileName(localPath);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        // A dash at position 0, or no dash at all, leaves the name whole, so "-3.jpg" is not
        // stripped to ".jpg".
        var dash = stem.LastIndexOf('-');

        // NumberStyles.None accepts only digits, with no sign or spaces. So "cam-12.jpg" becomes
        // "cam.jpg", while "cam-a.jpg" and "cam-+2.jpg" stay as they are.
        return dash <= 0 || !int.TryParse(stem.AsSpan(dash + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _)
            ? fileName
            : stem[..dash] + Path.GetExtension(fileName);
    }

    /// <summary>
    /// Brings every file the run named home to its destination, one after another, and
    /// removes each from the store once it has landed and been checked. A file whose
    /// download is cancelled leaves no partial file behind.
    /// </summary>
    private async Task<IReadOnlyList<string>> CollectAsync(RemoteJob job, RentedRunStore store, Collection collection)
    {
        // Yielding returns control to HoldAsync at once, so the task can be stored and the lock
        // released before any work is done.
        await Task.Yield();

        var frames = collection.Freight.Shape == FreightShape.Frames;
        var cancellation = collection.Cancellation.Token;

        // Only a likeness bound for a standing store is noted; frames, and stores that are not
        // standing, are never noted.
        if (!frames && store.Standing)
        {
            // Before the first byte arrives, so the standing store's record already names
            // the likeness it is waiting on.
            foreach (var artifact in collection.Freight.Artifacts)
            {
                _standing?.NoteLikeness(store.VolumeId, artifact.Asset.Sha256, artifact.Asset.Length);
            }
        }

        // One transport serves the whole collection and is disposed in the finally block when it
        // is IDisposable.
        var transport = _stores.TransportFor(store);

        var landed = new List<string>(collection.Freight.Artifacts.Count);
        try
        {
            foreach (var artifact in collection.Freight.Artifacts)
            {
                var destination = frames
                    ? FrameDestinationFor(job.Parameters, artifact)
                    : DestinationFor(job.Parameters, artifact.FileName);
                // A missing destination throws InvalidOperationException, and CauseOf passes its
                // message straight into the error the user sees.
                if (destination is null)
                {
                    throw new InvalidOperationException(frames
                        ? "The run names no folder on this computer to place the frames in."
                        : "The run names no document on this computer to place the likeness beside.");
                }

                // StoredArtifactOf has already matched this prefix, so the throw covers only an
                // asset whose pointer does not reduce to a prefix.
                var prefix = PrefixOf(artifact.Asset)
                    ?? throw new InvalidOperationException("The card's pointer is not a digest-named key.");

                // The staging area sends the transfer to exactly the chosen destination; the part
                // file sits at PartPathFor of that same path.
                var staging = new FixedDestinationStagingArea(destination);
                var transfer = new VerifiedAssetTransfer(transport, staging, TransferDirection.Down, prefix, timeProvider: _clock);
                try
                {
                    await CollectOneAsync(transfer, artifact.Asset, destination, collection, cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A stopped download has its part file removed before the exception is
                    // rethrown. Other failures propagate with the part file still in place.
                    TryDelete(VerifiedAssetTransfer.PartPathFor(destination));
                    throw;
                }

                // Landed is replaced by a new array only after verification. A poll reading it
                // sees either the old list or the new one, never one part-way through being built.
                landed.Add(destination);
                collection.Arrived = landed.Count;
                collection.Landed = [.. landed];

                try
                {
                    // Deletion is given CancellationToken.None, so it is still attempted when a
                    // stop arrives right after the file has landed.
                    await transport.DeleteAsync(transfer.RemoteKeyFor(artifact.Asset), CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException)
                {
                    // The file has landed and been checked; a copy left behind in the store
                    // is not a problem with it.
                }
            }

            // The paths come in freight order, which is the order ReKeyed expects.
            return landed;
        }
        finally
        {
            (transport as IDisposable)?.Dispose();
        }
    }

    private async Task CollectOneAsync(
        VerifiedAssetTransfer transfer,
        AssetReference asset,
        string destination,
        Collection collection,
        CancellationToken cancellation)
    {
        // The size of any part file left from an earlier attempt counts as already staged, and is
        // the baseline the first cut is measured against.
        var partPath = VerifiedAssetTransfer.PartPathFor(destination);
        var staged = LengthOf(partPath);
        var stalled = 0;
        var startedAfresh = false;
        var wait = FirstRetryWait;
        while (true)
        {
            // The bytes staged when this attempt began. A nonzero value means the transfer may
            // have resumed a partial file.
            var startedFrom = staged;
            try
            {
                // The Sink stores each progress report in collection.Latest, where the polls read
                // it.
                await transfer.CollectAsync(asset, new Sink(collection), cancellation).ConfigureAwait(false);
                return;
            }
            catch (AssetVerificationException) when (startedFrom > 0 && !startedAfresh && !cancellation.IsCancellationRequested)
            {
                // A download that resumed a partial file and then failed verification may
                // be the partial file's fault, so one fresh start from nothing is allowed.
                startedAfresh = true;
                // Resetting staged measures the fresh start from zero, and continue goes straight
                // to the next try without a pause.
                TryDelete(partPath);
                staged = 0;
                continue;
            }
            catch (Exception ex) when (IsACut(ex) && !cancellation.IsCancellationRequested)
            {
                // A cut download is tried again after a pause. Only whether more bytes were
                // staged than before decides whether the cut counts against
                // AttemptsWithoutProgress.
                var reached = ex is AssetTransferIncompleteException incomplete ? incomplete.BytesStaged : LengthOf(partPath);
                // For example, with 10 MB staged, a cut at 25 MB resets stalled and the wait back
                // to 2 seconds. A further cut still at 25 MB makes stalled 1, and the fifth such
                // cut in a row throws.
                if (reached > staged)
                {
                    stalled = 0;
                    wait = FirstRetryWait;
                }
                else if (++stalled >= AttemptsWithoutProgress)
                {
                    // The filter has already ruled out this collection's own token, so a
                    // cancellation here came from the transfer running out of time. It is rethrown
                    // as TimeoutException so that CauseOf reports that RunPod stopped answering.
                    if (ex is OperationCanceledException)
                    {
                        throw new TimeoutException(StoppedAnsweringCause, ex);
                    }

                    // Other cuts are rethrown unchanged, and CauseOf then chooses a cause by their
                    // type.
                    throw;
                }

                staged = reached;
            }

            // The delay watches the token, so a stop during a pause ends the loop with
            // OperationCanceledException.
            await Task.Delay(wait, _clock, cancellation).ConfigureAwait(false);
            // The wait doubles each time and is capped at LongestRetryWait.
            wait = wait * 2 < LongestRetryWait ? wait * 2 : LongestRetryWait;
        }
    }

    /// <summary>
    /// Whether <paramref name="failure"/> is a way a download can end short that asking again
    /// can still answer - a download that stopped short, a failed request, or one that timed
    /// out. A file that is gone is NOT this: retrying it would not change that.
    /// </summary>
    private static bool IsACut(Exception failure)
    {
        // IsGone looks through the inner exceptions too, so a download failure that wraps a
        // FileNotFoundException is never retried.
        return (failure is AssetTransferIncompleteException
            || failure is HttpRequestException
            || failure is OperationCanceledException)
            && !IsGone(failure);
    }

    /// <summary>
    /// Whether <paramref name="failure"/>, or anything it wraps, says there is nothing at the
    /// key. This one is a permanent "gone", and retrying it would not change that.
    /// </summary>
    private static bool IsGone(Exception failure)
    {
        // Follows InnerException one level at a time, so only the first inner exception of an
        // aggregate is examined.
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            if (current is FileNotFoundException or DirectoryNotFoundException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The length of the file at <paramref name="path"/>, or zero when it does not exist -
    /// the amount already staged.
    /// </summary>
    private static long LengthOf(string path)
    {
        try
        {
            // A missing file reads as zero staged, and so does one that cannot be examined.
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Removes a partial download that did not make it, so the folder never holds a file
    /// this program does not vouch for.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            // A failure to delete is swallowed. A part file left behind is read by LengthOf as
            // already staged the next time this destination is collected.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static string CollectingMessage(long transferred, long total)
    {
        // For example, 5242880 of 10485760 bytes reads "5 of 10 MB"; a total of zero or less drops
        // the figures.
        return total <= 0
            ? "Bringing your likeness back from the card."
            : $"Bringing your likeness back from the card, {Megabytes(transferred)} of {Megabytes(total)} MB.";
    }

    /// <summary>
    /// The line the panel shows while a render's frames are still being brought home. Named
    /// by count rather than size.
    /// </summary>
    public static string CollectingFramesMessage(int arrived, int total)
    {
        // Arrived is clamped to between 0 and total, so the message never shows more frames than
        // there are.
        return total <= 0
            ? "Bringing your frames back from the card."
            : $"Bringing your frames back from the card, {Math.Clamp(arrived, 0, total).ToString(System.Globalization.CultureInfo.InvariantCulture)} of {total.ToString(System.Globalization.CultureInfo.InvariantCulture)}.";
    }

    private static string Megabytes(long bytes)
    {
        // Divides by 1048576 bytes per MB and rounds to whole megabytes; for example, 1572864
        // bytes shows as "2".
        return (bytes / 1048576.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string CauseOf(Exception? cause)
    {
        if (cause is null)
        {
            return "The cause was not recorded.";
        }

        // Checked before the type switch, so a missing key reads as gone whatever exception type
        // wraps it.
        if (IsGone(cause))
        {
            return "RunPod no longer holds it.";
        }

        // The first matching type wins. TimeoutException comes from CollectOneAsync's stall limit,
        // and an InvalidOperationException's own message is shown, which is how destination and
        // pointer problems reach the user.
        return cause switch
        {
            TimeoutException => StoppedAnsweringCause,
            AssetVerificationException => "What arrived was not what the card stated it wrote.",
            AssetTransferIncompleteException => "The download kept stopping short and was given up.",
            UnauthorizedAccessException => "RunPod refused the S3 key this computer sent.",
            HttpRequestException => "RunPod could not be reached.",
            InvalidOperationException operation => operation.Message,
            _ => "RunPod did not answer as expected.",
        };
    }

    /// <summary>
    /// A staging area that lands an asset at the one destination decided for it, and
    /// nowhere else.
    /// </summary>
    private sealed class FixedDestinationStagingArea : IAssetStagingArea
    {
        /// <summary>
        /// Every asset asked about maps to this one path, so each transfer is given only the single
        /// asset it was built for.
        /// </summary>
        private readonly string _destination;

        public FixedDestinationStagingArea(string destination)
        {
            _destination = destination;
        }

        /// <summary>
        /// The asset is ignored; the path was already decided by DestinationFor or
        /// FrameDestinationFor.
        /// </summary>
        public string LocalPathFor(AssetReference asset)
        {
            return _destination;
        }
    }

    /// <summary>
    /// Whether a finished run names a single likeness under <c>"artifact"</c> or, for a
    /// render, one JPEG per camera under <c>"frames"</c>.
    /// </summary>
    private enum FreightShape
    {
        Likeness,

        Frames,
    }

    /// <summary>
    /// What a collection is bringing home, in the one shape the collecting loop carries
    /// however many files stand for the run: a single artifact, or a render's whole frame
    /// order.
    /// </summary>
    private sealed record Freight(FreightShape Shape, IReadOnlyList<StoredArtifact> Artifacts)
    {
        /// <summary>
        /// Every file's bytes added together.
        /// </summary>
        public long TotalBytes => Artifacts.Sum(static artifact => artifact.Asset.Length);
    }

    /// <summary>
    /// One run being brought home: the terminal poll's snapshot, kept so a failure can keep
    /// the terminal state; the files already on this computer; the most recent reading; and
    /// the task, which is set once and never replaced.
    /// </summary>
    private sealed class Collection(JobSnapshot terminal, Freight freight, DateTimeOffset started)
    {
        /// <summary>
        /// The succeeded snapshot whose identity every running and final answer keeps.
        /// </summary>
        public JobSnapshot Terminal { get; } = terminal;

        public Freight Freight { get; } = freight;

        public DateTimeOffset Started { get; } = started;

        /// <summary>
        /// Set once under the lock in HoldAsync, right after the collection is registered.
        /// </summary>
        public Task<IReadOnlyList<string>>? Task { get; set; }

        /// <summary>
        /// Cancelled and disposed only by StopAsync.
        /// </summary>
        public CancellationTokenSource Cancellation { get; } = new();

        /// <summary>
        /// Starts with the whole freight's total, so a poll before the first report shows nothing
        /// transferred out of the full size.
        /// </summary>
        public JobProgress Latest { get; set; } = new() { BytesTotal = freight.TotalBytes };

        /// <summary>
        /// How many files were fully brought home - the count a render's own "N of M"
        /// message says.
        /// </summary>
        public int Arrived { get; set; }

        /// <summary>
        /// Replaced as a whole after each verified file. StopAsync and the failure snapshot both
        /// report it.
        /// </summary>
        public IReadOnlyList<string> Landed { get; set; } = [];
    }

    /// <summary>
    /// Keeps only the most recent report; earlier reports are not combined.
    /// </summary>
    private sealed class Sink(Collection collection) : IProgress<JobProgress>
    {
        public void Report(JobProgress value)
        {
            ArgumentNullException.ThrowIfNull(value);
            // A plain reference assignment from the transfer's side. Polls read whichever report
            // was assigned last.
            collection.Latest = value;
        }
    }
}
