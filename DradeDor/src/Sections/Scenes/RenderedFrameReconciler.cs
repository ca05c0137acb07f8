/*
 * Recovers finished renders into the gallery at most once per process, starting from a line-count
 * watermark stored in scenes/reconciled.json under the app data root. ReconcileAsync reads the
 * watermark, gets a batch of rendered-frame records from that point, and skips any path already
 * remembered, any missing file and any frame the classifier flags. It then builds a SceneImage,
 * linking it to a trained run by checkpoint path and to a current likeness name where it can. Each
 * built image is posted to the gallery on the UI dispatcher and handed to the finished-scene
 * store. The watermark is rewritten only when nothing in the pass was left unreachable or
 * unremembered.
 */
using DradeDor.Serialization;
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Scenes;

namespace DradeDor.Sections.Scenes;

/// <summary>
/// Brings finished scenes into the gallery whether or not their render was seen on screen.
/// The rendered-frame log is read from a saved watermark. Each landed frame that is not yet
/// remembered is added to the gallery and to the finished-scene store. A finish that nobody
/// observed therefore shows up on the next start.
/// </summary>
public sealed class RenderedFrameReconciler
{
    // The watermark's file name — under scenes/, and named to say what it REMEMBERS: how far
    // the log was read, never a verdict on the scenes it passed.
    public const string WatermarkFileName = "reconciled.json";

    /// <summary>
    /// Shared zero result for passes that do nothing: no store was given, or a pass has already
    /// run.
    /// </summary>
    private static readonly ReconcileOutcome Nothing = new(Admitted: 0, Withheld: 0);

    private readonly JsonLinesRenderedFrameStore _renderedFrames;
    private readonly IOutputNsfwClassifier _nsfw;
    private readonly ISceneGallery _gallery;
    private readonly DradeDor.Navigation.IUiDispatcher _dispatcher;
    private readonly IFinishedSceneStore _finishedScenes;
    /// <summary>
    /// Both are optional: without trained runs no record links to a run, and without identities
    /// captions fall back to the trained name.
    /// </summary>
    private readonly DradeDor.Likeness.ITrainedRuns? _trainedRuns;
    private readonly DradeDor.Likeness.ILikenessIdentityStore? _identities;
    private readonly string _watermarkPath;

    /// <summary>
    /// Stays 0 until the first pass claims it by exchanging in 1; it is never reset.
    /// </summary>
    private int _ran;

    public RenderedFrameReconciler(
        JsonLinesRenderedFrameStore renderedFrames,
        IOutputNsfwClassifier nsfw,
        ISceneGallery gallery,
        DradeDor.Navigation.IUiDispatcher dispatcher,
        IAppDataPaths paths,
        IFinishedSceneStore? finishedScenes = null,
        DradeDor.Likeness.ITrainedRuns? trainedRuns = null,
        DradeDor.Likeness.ILikenessIdentityStore? identities = null)
    {
        ArgumentNullException.ThrowIfNull(renderedFrames);
        ArgumentNullException.ThrowIfNull(nsfw);
        ArgumentNullException.ThrowIfNull(gallery);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(paths);
        _renderedFrames = renderedFrames;
        _nsfw = nsfw;
        _gallery = gallery;
        _dispatcher = dispatcher;
        _finishedScenes = finishedScenes;
        _trainedRuns = trainedRuns;
        _identities = identities;
        // Fixed at construction, so the watermark always sits at Root/scenes/reconciled.json.
        _watermarkPath = Path.Combine(paths.Root, "scenes", WatermarkFileName);
    }

    /// <summary>
    /// One pass, at most once per process (the gate). A frame that cannot be reached or
    /// remembered now holds the watermark back, so it is tried again on a later start.
    /// NSFW-gated: a flagged frame is withheld and never remembered.
    /// </summary>
    public async Task<ReconcileOutcome> ReconcileAsync(IReadOnlySet<string> alreadyRemembered, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(alreadyRemembered);
        // No store to remember into, no pass.
        if (_finishedScenes is null || Interlocked.Exchange(ref _ran, 1) == 1)
        {
            // Because of the short-circuit, a missing store returns here without setting the gate.
            return Nothing;
        }

        var watermark = ReadWatermark();
        // The batch supplies the records to consider and LinesSeen, which is later compared with
        // this watermark to decide whether to write a new one.
        var batch = _renderedFrames.ReadFrom(watermark);

        // Case-insensitive, so two records differing only in letter case count as one frame.
        var seen = new HashSet<string>(alreadyRemembered, StringComparer.OrdinalIgnoreCase);
        var admitted = 0;
        var withheld = 0;
        // Two ways the watermark must not advance: a frame whose folder is gone, and a
        // recovered scene the store could not remember.
        bool unreachable = false;
        var forgotten = false;
        foreach (var record in batch.Records)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                // Cancellation returns the counts so far without writing the watermark, so the
                // next start re-reads the same range.
                return new ReconcileOutcome(admitted, withheld);
            }
            // A duplicate or already-remembered path is skipped without holding the watermark
            // back.
            if (!seen.Add(record.Path))
            {
                continue;
            }
            if (!File.Exists(record.Path))
            {
                // DIRECTORY PRESENCE, not bytes: a missing file in a folder that is still
                // there is consumed, while a missing folder holds the watermark back.
                unreachable |= !DirectoryIsPresent(record.Path);
                continue;
            }
            // A withheld frame does not set either flag, so the watermark can still move past it
            // and a later pass will not reconsider it.
            if ((await _nsfw.ClassifyAsync(record.Path, cancellationToken).ConfigureAwait(false)).IsFlagged)
            {
                // Withheld, never remembered: it stays behind the NSFW filter like any
                // unrevealed frame.
                withheld++;
                continue;
            }
            // A blank checkpoint or an unmatched one gives no run, which leaves Likeness,
            // RenderedAt and LikenessId null.
            var run = RunCarrying(record.Checkpoint);
            // A run with a blank LikenessId gives a null id, so ShownName falls back to the
            // trained name.
            var likenessId = run is not null && !string.IsNullOrWhiteSpace(run.LikenessId) ? run.LikenessId : null;
            var image = new SceneImage(
                record.Path,
                record.Prompt,
                IsFirstScene: false,
                // Resolved through the CURRENT name when the run carries an identity, so a
                // rename reaches an image the old caption was stamped on.
                LikenessDisplay: run is null ? null : ShownName(likenessId, run.LikenessName),
                // The run's MADE stamp, not this frame's completion.
                RunMadeOn: run is null ? null : TrainedRunOption.FormatStamp(run.MadeUtc),
                RenderedAt: record.CompletedUtc,
                FaceCount: record.FaceCount,
                IdentityVerdict: record.IdentityVerdict,
                IdentityScore: record.IdentityScore,
                LikenessId: likenessId);
            // Counted and posted even if Remember below fails; a failure only holds the watermark.
            admitted++;
            // On the DISPATCHER, like every other UI mutation.
            _dispatcher.Post(() => _gallery.Add(image));
            // The null-forgiving use inside Remember relies on this point being reached only after
            // the store null check.
            var remembered = Remember(image);
            // STICKY, not assignment: one scene the store could not remember holds the
            // watermark back for the whole pass.
            forgotten |= !remembered;
        }

        // The watermark advances only when every frame passed was either reachable or consumed,
        // and every recovered scene was remembered.
        if (!unreachable && !forgotten && batch.LinesSeen != watermark)
        {
            // Example: watermark 40, batch LinesSeen 55, every frame reachable and remembered, so
            // 55 is written. If one frame's folder were gone, 40 would stay, and the next start
            // would read from 40 again, with the seen-set skipping frames already remembered.
            WriteWatermark(batch.LinesSeen);
        }

        // Withheld counts flagged frames only; skipped, duplicate and missing frames appear in
        // neither count.
        return new ReconcileOutcome(admitted, withheld);
    }

    private DradeDor.Likeness.TrainedRun? RunCarrying(string? checkpoint)
    {
        if (_trainedRuns is null || string.IsNullOrWhiteSpace(checkpoint))
        {
            return null;
        }
        // THE CHECKPOINT the record names, matched to the trained run that produced it.
        foreach (var run in _trainedRuns.Runs)
        {
            // Case-insensitive match; the first run with that checkpoint wins if several share it.
            if (string.Equals(run.CheckpointPath, checkpoint, StringComparison.OrdinalIgnoreCase))
            {
                return run;
            }
        }
        return null;
    }

    /// <summary>
    /// The NAME a scene's caption carries: the likeness's current name when its identity is
    /// known, else the name it had when trained, else "Unnamed likeness".
    /// </summary>
    private string ShownName(string? likenessId, string? trainedName)
    {
        if (!string.IsNullOrWhiteSpace(likenessId))
        {
            var current = _identities?.NameOf(likenessId);
            // Only null or empty falls through; a whitespace-only current name is still returned.
            if (current is not null and not { Length: 0 })
            {
                return current;
            }
        }
        // Example: an id with no stored name and a blank trained name gives "Unnamed likeness".
        return string.IsNullOrWhiteSpace(trainedName) ? "Unnamed likeness" : trainedName;
    }

    /// <summary>
    /// WHETHER THE FOLDER IS THERE. A path the file system cannot even name is not evidence
    /// the store moved, so it counts as present rather than holding the watermark forever.
    /// </summary>
    private static bool DirectoryIsPresent(string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            // A null or empty directory part, as for a bare file name, counts as present.
            return string.IsNullOrEmpty(directory) || Directory.Exists(directory);
        }
        catch (ArgumentException)
        {
            // Unspecifiable means no folder the watermark is actually WAITING for.
            return true;
        }
    }

    /// <summary>
    /// Remembers one recovered scene in the store and never throws an I/O or access error:
    /// a write that does not land returns <c>false</c>, which holds the watermark back.
    /// </summary>
    private bool Remember(SceneImage image)
    {
        try
        {
            // Whatever the store returns, true or false, is passed straight through as the answer.
            return _finishedScenes!.Remember(image);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private int ReadWatermark()
    {
        try
        {
            if (!File.Exists(_watermarkPath))
            {
                // No file yet means the whole log is read from the start.
                return 0;
            }
            var mark = AppJson.DeserializeOptions<ReconciliationWatermark>(File.ReadAllText(_watermarkPath), AppJson.Options);
            // A null result or negative count is clamped to 0, so a stored -3 reads as 0.
            return mark is null || mark.LinesConsidered < 0 ? 0 : mark.LinesConsidered;
        }
        catch (IOException)
        {
            // Unreadable degrades to "consider everything" — the seen-set still stops a
            // re-appear, and the watermark is a cache of a question, not the verdict.
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
        catch (System.Text.Json.JsonException)
        {
            return 0;
        }
    }

    private void WriteWatermark(int linesConsidered)
    {
        // Staged beside the target and moved over it, so the watermark lands whole; a lost
        // watermark costs one more pass.
        var path = _watermarkPath + ".tmp";
        try
        {
            var directory = Path.GetDirectoryName(_watermarkPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(path, AppJson.SerializeOptions(new ReconciliationWatermark { LinesConsidered = linesConsidered }, AppJson.Options));
            // Overwrite replaces any earlier watermark; a failure here leaves the old value, or
            // none, in place.
            File.Move(path, _watermarkPath, overwrite: true);
        }
        catch (IOException)
        {
            // ignored — see above
        }
        catch (UnauthorizedAccessException)
        {
            // ignored — see above
        }
    }
}

/// <summary>The file's bookkeeping — how far the stream had been read, never what is in it.</summary>
internal sealed record ReconciliationWatermark
{
    /// <summary>
    /// Line count through which the log has been read, as last written by WriteWatermark.
    /// </summary>
    public int LinesConsidered { get; init; }
}
