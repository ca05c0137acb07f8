/*
 * Turns dataset job requests into Python worker runs and owner-facing outcomes for five job kinds:
 * analyze, prep, curate, frames and caption. Each worker-backed runner validates its parameters
 * first. It then builds an argument list whose first entry is the script path and hands it to
 * RunBackendAsync, which resolves the interpreter and script, starts the process, relays progress
 * with a bounded output tail, and turns start failures, cancellation, unread output and nonzero
 * exits into exceptions. After a clean run, each runner reads the worker's result file to word a
 * final JobProgress message. Analyze also evaluates the worker's analyses in C# and writes the
 * final document itself, folding a partial stream when the run fails. Caption starts no process:
 * it reads an analyze document and writes text sidecars directly.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Calletec.Core.Analysis;
using Calletec.Core.Captions;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Serialization;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace Calletec.Infrastructure.Pipeline;

/// <summary>
/// The Dataset workspace's job runners: the document stage's analyze
/// and the curation stage's prep, run for the owner through
/// <see cref="JobRunner" />. They do not reimplement the worker's stages; each
/// one builds the exact argv <c>analyze_image.py</c> and <c>prep_dataset.py</c>
/// accept, under the managed runtime's environment (the model paths the
/// settings publish into the environment are found because
/// <c>RuntimeManagerExtensions.ProcessEnvironment</c> snapshots the process
/// environment first and <see cref="IPythonRuntime.Resolve" /> only overrides
/// Hugging Face and TEMP/TMP).
/// </summary>
/// <remarks>
/// Each runner finishes as one complete JSON document at its out path: analyze
/// via <see cref="CalletecJson" /> (<c>JsonPropertyName</c> and
/// <c>JsonStringEnumConverter</c> honored) and <see cref="EvaluationJson" />
/// (camelCase nulls-omitted) for the decision, prep as the byte-exact Python
/// <c>MAP_OUT_*</c> shape. The JSONL progress lines the worker writes to stdout
/// feed only the job's <see cref="JobProgress" />, not its results.
/// </remarks>
public sealed class DatasetPipelineRunners : IJobRunnerSource
{
    /// <summary>
    /// Upper bound on the output lines kept in the rolling tail that rides on every progress
    /// report, and on the standard-error lines reported after a nonzero exit; the unread-output
    /// report keeps one fewer tail line so its added note still fits within the bound.
    /// </summary>
    private const int LogTailLimit = 25;

    /// <summary>
    /// Starts every worker process; shared by all runners on this instance.
    /// </summary>
    private readonly IProcessRunner _processRunner;
    /// <summary>
    /// Invoked once per worker run inside RunBackendAsync rather than cached, so each run resolves
    /// its environment from whatever the factory returns at that moment.
    /// </summary>
    private readonly Func<IPythonRuntime> _runtime;
    /// <summary>
    /// Invoked once at the start of each run for the backend directory and model paths; analyze and
    /// frames use that single snapshot for both the script path and the model arguments.
    /// </summary>
    private readonly Func<PipelineOptions> _options;

    /// <summary>
    /// Creates runners that use one fixed worker root, interpreter, every
    /// frames model path the owner configured, and process runner. The
    /// leakage probe's stage entry points use this shape because they receive
    /// their worker state through explicit parameters; the Dataset pipeline
    /// runners use
    /// <see cref="DatasetPipelineRunners(IProcessRunner, Func{IPythonRuntime},
    /// Func{PipelineOptions})" />.
    /// </summary>
    /// <param name="processRunner">The process runner that starts the worker.</param>
    /// <param name="runtime">
    /// The managed runtime that resolves the worker's environment.
    /// </param>
    /// <param name="options">The worker root, frames model paths, and diagnostic interpreters.</param>
    public DatasetPipelineRunners(
        IProcessRunner processRunner,
        IPythonRuntime runtime,
        PipelineOptions options)
        : this(processRunner, Fixed(runtime), Fixed(options))
    {
    }

    /// <summary>
    /// Creates runners that read their settings at every use. The workspace
    /// uses this shape (<see cref="CalletecHost.CreateDefaultResults" />): a
    /// path moved into the runtime directory after start still reaches the
    /// next run, and the environment is resolved that same way, so the owner's
    /// settings directory is never cached. The interpreter and script
    /// expectations may still override the installed paths for
    /// development.
    /// </summary>
    /// <param name="processRunner">The process runner that starts the worker.</param>
    /// <param name="runtime">
    /// Reads the Python runtime's paths and resolves the whole environment.
    /// </param>
    /// <param name="options">
    /// Reads the worker root and every frames model path the owner configured.
    /// </param>
    public DatasetPipelineRunners(
        IProcessRunner processRunner,
        Func<IPythonRuntime> runtime,
        Func<PipelineOptions> options)
    {
        // All three are checked here, so a null dependency fails at construction instead of at the
        // first job.
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(options);

        _processRunner = processRunner;
        _runtime = runtime;
        _options = options;
    }

    /// <summary>
    /// Adapts a fixed instance to the factory shape the main constructor stores; the null check
    /// runs while the constructor chains, and the returned delegate hands back that same instance
    /// on every call.
    /// </summary>
    private static Func<T> Fixed<T>(T value) where T : class
    {
        ArgumentNullException.ThrowIfNull(value);
        return () => value;
    }

    /// <summary>
    /// Registers the Dataset runners under their stable job kinds: "analyze"
    /// (document stage), "prep" (curation stage),
    /// "curate" (curation stage), "caption" (document stage),
    /// and "frames" (source stage).
    /// </summary>
    /// <param name="registry">The registry to populate.</param>
    public void RegisterInto(IJobRunnerRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        // All five runners are bound to this instance, so they share its process runner and
        // settings factories.
        registry.Register("analyze", new JobRunner(RunAnalyzeAsync));
        registry.Register("prep", new JobRunner(RunPrepAsync));
        registry.Register("curate", new JobRunner(RunCurateAsync));
        registry.Register("caption", new JobRunner(RunCaptionAsync));
        registry.Register("frames", new JobRunner(RunFramesAsync));
    }

    /// <summary>
    /// Runs the document stage's analyze worker over the given photographs and
    /// writes <see cref="PipelineAnalyzeResult" /> (the analyses and their
    /// glue-owned evaluations) as one JSON document at the requested out path.
    /// Required parameters: out (the JSON out path), subject (the class's wire
    /// enum name), and trainingResolution. Selection is a folder with optional
    /// recursive (the worker's scan-then-filter) or explicit paths
    /// (joined with newlines).
    /// </summary>
    private async Task RunAnalyzeAsync(
        JobRequest request,
        IJobContext context,
        CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, string> p = request.Parameters;

        // Required parameters are checked in order and throw InvalidOperationException before any
        // temp file or process exists; an empty string counts as missing.
        string outPath = RequireParameter(p, "out");
        // The glue-owned policy inputs, parsed before the worker spawns so a
        // bad value fails before work runs: the class's thresholds are
        // Core's, so the glue never invents a default.
        SubjectClass subject = ParseSubject(Get(p, "subject"));
        // Only whole numbers from 768 to 1280 inclusive pass: '1024' passes, while '640' or
        // '1024.5' throws before the worker starts.
        int trainingResolution = ParseTrainingResolution(Get(p, "trainingResolution"));

        // Private temp outputs: the worker's result list (whole file at end)
        // and its per-image completion stream, so a cancel or crash still
        // leaves an honest partial, swept here.
        string stem = Path.Combine(
            Path.GetTempPath(),
            $"calletec-analyze-{Guid.NewGuid():N}");
        // All three temp files share one random stem, a GUID in N format, so concurrent analyze
        // jobs never collide; none of them is the caller's out path.
        string workerOut = stem + ".json";
        string listFile = stem + ".paths.txt";
        string partialOut = stem + ".partial.jsonl";

        // Read once, so the script path and the face model argument come from the same settings
        // snapshot.
        PipelineOptions options = _options();
        List<string> args = new()
        {
            ScriptPath(options, "analyze_image.py"),
        };
        // Everything after the temp names are chosen sits inside this try, so the finally block
        // sweeps the temp files whatever fails, including a parameter error thrown while building
        // the list file.
        try
        {
            // A non-empty folder takes precedence: when both folder and paths are given, the paths
            // are ignored and no list file is written.
            if (!TryAppendFolder(args, p))
            {
                // --list-file rather than a long --paths: a full
                // Dataset's argv is well past the Windows command line's 32,767
                // character ceiling. The worker folds both forms through the
                // same path normalization, so the results are unchanged.
                File.WriteAllLines(listFile, RequirePaths(p, allowFolder: true));
                args.Add("--list-file");
                args.Add(listFile);
            }

            // The worker writes its raw analyses to the temp file; the caller's out path only ever
            // receives the evaluated document written by WriteResult, either directly or through
            // WriteFinished.
            args.Add("--out");
            args.Add(workerOut);
            args.Add("--progress");
            // Only a value bool.TryParse reads as true turns the flag on; absent, empty or
            // unparseable values leave it off.
            if (ParseBool(Get(p, "textHeuristic")))
            {
                args.Add("--text-heuristic");
            }

            // The face model comes from the settings, not from the job parameters, so every
            // analyze run on a configured machine passes it.
            if (!string.IsNullOrEmpty(options.FaceModelPath))
            {
                // The installed face model: the likeness-overlap signal
                // applies to every image, and the identity result
                // round-trips per photograph like its metrics.
                args.Add("--face-model");
                args.Add(options.FaceModelPath!);
            }

            // Unlike the face model, the emotion and face-quality models are job parameters; an
            // absent or empty value simply leaves the flag out.
            string? emotionModel = Get(p, "emotionModel");
            if (emotionModel is { Length: > 0 })
            {
                // The watched emotion classifier: present only on an
                // Expert machine that has completed its opt-in download. The
                // optional emotions block round-trips per image like the other
                // optional measurements.
                args.Add("--emotion-model");
                args.Add(emotionModel!);
            }

            // Same rule as the emotion model: only a non-empty value adds the flag and its path.
            string? faceQualityModel = Get(p, "faceQualityModel");
            if (faceQualityModel is { Length: > 0 })
            {
                // Private face-quality observations: absent means the
                // optional measurements are unavailable everywhere, never guessed.
                args.Add("--face-quality-model");
                args.Add(faceQualityModel!);
            }

            // The minor-signal facts survive a spawn fault, a cancel, and a
            // process fault alike: every failure path below is given the
            // partial stream first, so an interrupted examination still bears
            // the facts of every photograph it reached.
            args.Add("--partial-out");
            // Always added, so every failure path below has a stream it can try to fold.
            args.Add(partialOut);

            // The inner catch sees every failure of the run itself, including cancellation, a
            // missing runtime or script, unread output and a nonzero exit; it writes whatever
            // partial result exists to the out path and rethrows the original exception unchanged.
            try
            {
                await RunBackendAsync("analyze", args, context, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // WriteFinished swallows its own errors, so the rethrow below always carries the
                // run's failure, never a secondary one.
                WriteFinished(partialOut, outPath, subject, trainingResolution);
                throw;
            }

            // Reached only when the worker exited cleanly; a document holding JSON null becomes an
            // empty list, so the out path still receives a result with no analyses.
            List<ImageAnalysis> analyses = ReadJson<List<ImageAnalysis>>(workerOut, CalletecJson.Options)
                                           ?? new List<ImageAnalysis>();

            // Same path as an interrupted run, so a finished document and a partial one differ
            // only in how many analyses they hold.
            DatasetReadiness readiness = WriteResult(
                outPath, analyses, subject, trainingResolution);

            // The final report counts every analysis the worker returned, not only accepted ones;
            // for example, 12 analyses with 9 accepted and readiness unmet reads 'Analyzed 12
            // photographs: 9 ready, readiness NOT READY.'
            context.Report(new JobProgress
            {
                Phase = "analyze",
                Percent = 100,
                Message =
                    $"Analyzed {(analyses.Count == 1 ? "1 photograph" : $"{analyses.Count} photographs")}: "
                    + $"{readiness.AcceptedCount} ready, "
                    + $"readiness {(readiness.ReadyToTrain ? "READY" : "NOT READY")}.",
            });
        }
        finally
        {
            // Runs on success and failure alike, after WriteFinished has already consumed the
            // partial stream in the failure case; TryDelete skips files that were never created.
            TryDelete(workerOut);
            TryDelete(listFile);
            TryDelete(partialOut);
        }
    }

    /// <summary>
    /// The whole-batch result both the finished examination and an interrupted
    /// one leave: every glue-owned evaluation and the readiness mosaic the
    /// analyses support now, nothing the missing photographs would have added.
    /// Returns the readiness so the finished examination can report it.
    /// </summary>
    private static DatasetReadiness WriteResult(
        string outPath,
        IReadOnlyList<ImageAnalysis> analyses,
        SubjectClass subject,
        int trainingResolution)
    {
        // One evaluation per analysis, in the same order, each judged against the subject class
        // and the chosen working resolution.
        List<ImageEvaluation> evaluations = analyses
            .Select(a => ImageEvaluator.Evaluate(a, subject, trainingResolution))
            .ToList();
        // Zip pairs each evaluation with the analysis it came from by position; both lists have
        // the same length because one was projected from the other, so no pair is dropped.
        DatasetReadiness readiness = DatasetReadinessEvaluator.Evaluate(
            evaluations.Zip(analyses, (evaluation, analysis) => (evaluation, analysis)));

        PipelineAnalyzeResult outDocument = new(
            analyses, evaluations, readiness, trainingResolution);
        // Written with the evaluation serializer settings, which are also what the caption runner
        // reads this document back with.
        WriteJson(outPath, outDocument, EvaluationJson.Options);
        return readiness;
    }

    /// <summary>
    /// Folds an interrupted worker's partial stream into the same result, so
    /// the photographs it reached are still recorded; nothing is written when
    /// the stream is absent or holds no readable analysis.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification =
            "ImageAnalysis is read with CalletecJson, whose Core source generation covers it, exactly as ReadJson does.")]
    private static void WriteFinished(
        string partialOut, string outPath, SubjectClass subject, int trainingResolution)
    {
        // Any failure while folding the stream, including one thrown by WriteResult, is swallowed
        // by the outer catch.
        try
        {
            // A run that failed before the worker wrote anything leaves no stream, and nothing is
            // written.
            if (!File.Exists(partialOut))
            {
                return;
            }

            List<ImageAnalysis> analyses = new();
            // Each non-blank line is one complete analysis; lines are read lazily, so a long
            // stream is never held in memory whole.
            foreach (string line in File.ReadLines(partialOut))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    // A line holding JSON null deserializes to null and is skipped like a blank
                    // line.
                    ImageAnalysis? analysis = JsonSerializer.Deserialize<ImageAnalysis>(line, CalletecJson.Options);
                    if (analysis is not null)
                    {
                        analyses.Add(analysis);
                    }
                }
                catch (JsonException)
                {
                    // The one line a kill interrupted mid-write.
                }
            }

            // No out document is written from an empty or wholly unreadable stream; the caller's
            // out path is left as it was.
            if (analyses.Count > 0)
            {
                // The readiness returned here is discarded; the job's outcome belongs to the
                // exception the caller rethrows.
                WriteResult(outPath, analyses, subject, trainingResolution);
            }
        }
        catch (Exception)
        {
            // The job's own failure is the one reported: a partial that could
            // not be read here still left its per-image progress lines behind.
        }
    }

    /// <summary>
    /// Runs the curation stage's prep worker (prep_dataset.py) over the
    /// selected photographs and tells the owner how many it prepared:
    /// crop-fit or square-crop (crop), the owner's chosen working size
    /// (expectedSize, the worker's --expect-size), EXIF normalization, and a
    /// lossless copy into outDir. Required parameters: outDir (the prepped/
    /// directory), out (the prep-map.json path) and paths (newline-joined
    /// selections). fixes and crop are optional; without crop the worker
    /// uses its own fit-with-padding default.
    /// </summary>
    private async Task RunPrepAsync(
        JobRequest request,
        IJobContext context,
        CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, string> p = request.Parameters;

        // outDir, out and a non-empty paths list are all required; prep has no folder selection,
        // so an empty list throws the paths-only message.
        string outDir = RequireParameter(p, "outDir");
        string mapOut = RequireParameter(p, "out");
        string[] paths = RequirePaths(p, allowFolder: false);
        // An empty fixes string is treated the same as an absent one.
        string? fixes = Get(p, "fixes") is { Length: > 0 } givenFixes ? givenFixes : null;

        // Named up front so the finally block can sweep it; it is created only on the no-crop
        // branch, and TryDelete skips a file that does not exist.
        string listFile = Path.Combine(
            Path.GetTempPath(),
            $"calletec-prep-{Guid.NewGuid():N}.in-list.json");
        try
        {
            // The script path must stay first: RunBackendAsync treats args[0] as the requested
            // script and replaces it with the resolved one.
            List<string> args = new()
            {
                ScriptPath(_options(), "prep_dataset.py"),
                "--out-dir", outDir,
            };

            // "" (or absent) means the worker's own default: fit-with-padding.
            string? crop = Get(p, "crop");
            // With a crop mode, the selections travel inline after --paths and fixes go as the raw
            // string; without one, they go through the JSON in-list, where every entry carries the
            // fixes split into an array, so 'a, b' becomes ["a","b"].
            if (crop is { Length: > 0 })
            {
                args.Add("--paths");
                args.AddRange(paths);
                if (fixes is not null)
                {
                    args.Add("--fixes");
                    args.Add(fixes);
                }
                args.Add("--crop");
                args.Add(crop);
            }
            else
            {
                // --list-file rather than a long --paths: a full
                // Dataset's argv is well past the Windows command line's 32,767
                // character ceiling. A JSON array rather than one object per
                // line: the worker's parse_in_list reads a whole document.
                WritePrepInputList(listFile, paths, fixes);
                args.Add("--in-list");
                args.Add(listFile);
            }

            // The explicit working size the owner chose on the prep
            // card: the glue resizes after crop and
            // normalize, so --expect-size verifies the finished files
            // rather than the crop's size.
            string? workSize = Get(p, "expectedSize");
            // Passed through as given; this runner neither parses nor range-checks it.
            if (workSize is { Length: > 0 })
            {
                args.Add("--expect-size");
                args.Add(workSize);
            }

            // The map path is the caller's out parameter; the count reported at the end is read
            // back from it.
            args.Add("--map-out");
            args.Add(mapOut);
            args.Add("--progress");

            await RunBackendAsync("prep", args, context, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The list file is deleted before the map is read, including when the run threw.
            TryDelete(listFile);
        }

        // Reached only after a clean run, since RunBackendAsync throws on every failure; an absent
        // or malformed map still counts as zero rather than failing the finished job.
        int mapped = CountMapEntries(mapOut);
        // For example, 5 map entries report 'Prepared 5 photographs.' with a log line naming the
        // out directory.
        context.Report(new JobProgress
        {
            Phase = "prep",
            Percent = 100,
            Message = PreparedMessage(mapped),
            LogLines = new[]
            {
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"Prepped {mapped} image(s) into {outDir}.")
            },
        });
    }

    /// <summary>
    /// Runs the curation stage's <c>curate.py</c> worker over a chosen set of
    /// photographs (a folder or explicit paths) toward a target count, then
    /// reports how many were kept and dropped. Required parameters:
    /// out (the JSON result path). Optional: target (the curated count; 30
    /// when omitted) and either folder or paths, the same selection pair the
    /// analyze runner accepts.
    /// </summary>
    private async Task RunCurateAsync(
        JobRequest request,
        IJobContext context,
        CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, string> p = request.Parameters;
        string outPath = RequireParameter(p, "out");
        // The target goes to the worker as text and is never parsed here; an absent or empty value
        // becomes '30'.
        string target = Get(p, "target") is { Length: > 0 } t ? t : "30";

        List<string> args = new() { ScriptPath(_options(), "curate.py") };
        // Folder first, as in analyze; otherwise the newline-split paths go inline, and an empty
        // selection throws before any process starts.
        AppendInputSelection(args, p, allowFolder: true);
        args.Add("--target");
        args.Add(target);
        args.Add("--out");
        args.Add(outPath);
        args.Add("--progress");

        await RunBackendAsync("curate", args, context, cancellationToken)
            .ConfigureAwait(false);

        (int kept, int dropped) = CountCurateResult(outPath);
        // For example, 30 kept and 12 dropped reports 'Kept 30 photographs and set aside 12.'
        context.Report(new JobProgress
        {
            Phase = "curate",
            Percent = 100,
            Message = CuratedMessage(kept, dropped),
            LogLines = new[]
            {
                FormattableString.Invariant($"Curated: kept {kept}, dropped {dropped} (target {target}).")
            },
        });
    }

    /// <summary>
    /// Runs the source stage's <c>extract_frames.py</c> worker over a video or
    /// a folder (exactly one of them) and reports how many frames it kept and
    /// why the others were left out.
    /// </summary>
    private async Task RunFramesAsync(
        JobRequest request,
        IJobContext context,
        CancellationToken cancellationToken)
    {
        // Builds and validates the arguments before anything starts, so a missing source, out path
        // or face embedder throws without spawning a process.
        List<string> args = FramesArguments(request.Parameters, _options());
        // FramesArguments has already required a non-empty 'out', so the indexer finds the key.
        string outPath = request.Parameters["out"];

        // The frames wording replaces the per-photograph default in every progress update of this
        // run.
        await RunBackendAsync(
                "frames",
                args,
                context,
                cancellationToken,
                progressMessage: FramesProgressMessage)
            .ConfigureAwait(false);

        // Read only after a clean run; a document that deserializes to null becomes the
        // owner-facing frames failure.
        PipelineFramesResult frames = ReadFramesResult(File.ReadAllText(outPath))
                                      ?? throw new InvalidOperationException(OwnerFailure("frames"));

        // The message covers kept frames, other people and overlays, while the log line lists
        // every left-out reason; a null overlay check shows as 'absent'.
        context.Report(new JobProgress
        {
            Phase = "frames",
            Percent = 100,
            Message = FramesMessage(frames.Kept.Count, frames.LeftOut.OtherPeople, frames.LeftOut.OverlayOnPerson),
            LogLines = new[]
            {
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"Frames from {frames.Source}: sampled {frames.Sampled}, kept {frames.Kept.Count}, people {frames.People}, "
                    + $"left out no face {frames.LeftOut.NoFace}, soft {frames.LeftOut.Soft}, near-copy {frames.LeftOut.NearCopy}, "
                    + $"unidentified {frames.LeftOut.Unidentified}, other people {frames.LeftOut.OtherPeople}, over cap {frames.LeftOut.OverCap}, "
                    + $"unreadable {frames.LeftOut.Unreadable}, overlay on person {frames.LeftOut.OverlayOnPerson}, "
                    + $"overlay check failed {frames.LeftOut.OverlayCheckFailed}; "
                    + $"overlay check {frames.OverlayCheck ?? "absent"}, text removed from {frames.Kept.Count(frame => frame.TextRemoved)}.")
            },
        });
    }

    /// <summary>
    /// The frames worker's argv: the source (video or folder), the out
    /// directory and document, the required face embedder, the optional face
    /// model, cap and all-people flag, and the overlay models when all three
    /// are configured.
    /// </summary>
    private static List<string> FramesArguments(
        IReadOnlyDictionary<string, string> p,
        PipelineOptions options)
    {
        string outDir = RequireParameter(p, "outDir");
        string outPath = RequireParameter(p, "out");
        // Empty values for video and folder count as absent, the same as missing keys.
        string? video = Get(p, "video") is { Length: > 0 } givenVideo ? givenVideo : null;
        string? folder = Get(p, "folder") is { Length: > 0 } givenFolder ? givenFolder : null;
        // Equal nullness means both sources or neither were given, and either case throws; exactly
        // one source passes.
        if ((video is null) == (folder is null))
        {
            throw new InvalidOperationException(
                "A frames job needs exactly one of 'video' and 'folder'.");
        }

        // The face embedder path comes from the settings and is required; without it the
        // owner-facing repair message is thrown before the script path is even computed.
        string? faceEmbedderModel = options.FaceEmbedderModelPath;
        if (faceEmbedderModel is not { Length: > 0 })
        {
            throw new InvalidOperationException(FramesNeedTheFaceModelMessage);
        }

        List<string> args = new() { ScriptPath(options, "extract_frames.py") };
        if (video is not null)
        {
            args.Add("--video");
            args.Add(video);
        }
        else
        {
            args.Add("--folder");
            args.Add(folder!);
        }

        args.Add("--out-dir");
        args.Add(outDir);
        args.Add("--out");
        args.Add(outPath);
        // The required embedder follows the out arguments; the settings-driven face model after it
        // is added only when non-empty.
        args.Add("--sface-model");
        args.Add(faceEmbedderModel);

        string? faceModel = options.FaceModelPath;
        if (faceModel is { Length: > 0 })
        {
            args.Add("--face-model");
            args.Add(faceModel);
        }

        // The job's target parameter becomes the worker's --cap.
        string? cap = Get(p, "target");
        if (cap is { Length: > 0 })
        {
            args.Add("--cap");
            args.Add(cap);
        }

        // Only an exact, case-insensitive 'true' enables it; any other value, including one with
        // surrounding spaces, leaves it off.
        if (string.Equals(Get(p, "allPeople"), "true", StringComparison.OrdinalIgnoreCase))
        {
            args.Add("--all-people");
        }

        // The three overlay models travel together: if any one path is null or empty, none of the
        // three flags is added.
        if (options is
            {
                TextModelPath: { Length: > 0 },
                PersonModelPath: { Length: > 0 },
                InpaintModelPath: { Length: > 0 },
            })
        {
            args.Add("--text-model");
            args.Add(options.TextModelPath);
            args.Add("--person-model");
            args.Add(options.PersonModelPath);
            args.Add("--inpaint-model");
            args.Add(options.InpaintModelPath);
        }

        args.Add("--progress");
        return args;
    }

    /// <summary>Reads the frames worker's result document.</summary>
    public static PipelineFramesResult? ReadFramesResult(string json) =>
        JsonSerializer.Deserialize(json, InfrastructureJsonContext.Default.PipelineFramesResult);

    /// <summary>Per-frame progress wording; none for a single-step count.</summary>
    internal static string FramesProgressMessage(int current, int total) => total > 1
        ? FormattableString.Invariant($"Frame {current} of {total}.")
        : null!;

    /// <summary>Internal so the wording tests cover every count.</summary>
    internal static string FramesMessage(int kept, int otherPeople, int overlayOnPerson = 0)
    {
        // Joins the people sentence and an optional overlay sentence; kept 3, otherPeople 1 and
        // overlayOnPerson 2 give 'Kept 3 frames. Left out 1 frame of another person. Left out 2
        // frames with text over the person.'
        string people = FramesPeopleMessage(kept, otherPeople);
        // Zero or a negative count adds nothing.
        string overlay = overlayOnPerson switch
        {
            <= 0 => string.Empty,
            1 => " Left out 1 frame with text over the person.",
            _ => FormattableString.Invariant($" Left out {overlayOnPerson} frames with text over the person."),
        };
        return people + overlay;
    }

    /// <summary>
    /// Separate singular and plural arms keep the wording grammatical; kept 0 with otherPeople 0
    /// gives only 'No frames were kept.'
    /// </summary>
    private static string FramesPeopleMessage(int kept, int otherPeople)
    {
        string keptMessage = kept switch
        {
            0 => "No frames were kept.",
            1 => "Kept 1 frame.",
            _ => FormattableString.Invariant($"Kept {kept} frames."),
        };

        return otherPeople switch
        {
            0 => keptMessage,
            1 => keptMessage + " Left out 1 frame of another person.",
            _ => keptMessage + FormattableString.Invariant($" Left out {otherPeople} frames of other people."),
        };
    }

    /// <summary>
    /// Caption: reads the analyze result the document stage wrote
    /// (<c>analysisIn</c>), composes a caption for each accepted image from its
    /// quality evaluation (<c>trigger</c>, <c>descriptor</c>, <c>style</c>),
    /// and writes one <c>.txt</c> sidecar per accepted image, next to the
    /// image or into <c>captionDir</c> when supplied. Optionally writes a
    /// <see cref="PipelineCaptionResult" /> JSON document listing every caption
    /// and its sidecar path. No Python runs: composition is deterministic and
    /// belongs to the C# glue, so the owner sees nothing leave this
    /// machine.
    /// </summary>
    /// <param name="request">Parameters <c>analysisIn</c>, <c>trigger</c>, <c>descriptor</c> required; <c>style</c>, <c>out</c>, <c>captionDir</c> optional.</param>
    /// <param name="context">Reports a Caption heartbeat and the final message.</param>
    /// <param name="cancellationToken">Honored between captions - no process to kill.</param>
    /// <returns>Completes when the sidecars and the optional out document are written.</returns>
    /// <exception cref="InvalidOperationException">Required parameter missing or the analyze result did not deserialize.</exception>
    /// <exception cref="OperationCanceledException">Cancellation observed between captions.</exception>
    private Task RunCaptionAsync(
        JobRequest request,
        IJobContext context,
        CancellationToken cancellationToken)
    {
        // Runs entirely in-process and synchronously; its only file work is reading the analyze
        // document and writing the sidecars and the optional out document.
        IReadOnlyDictionary<string, string> p = request.Parameters;
        string analysisIn = RequireParameter(p, "analysisIn");
        // The trigger must be non-empty; only the descriptor is also rejected when it is
        // whitespace.
        string trigger = RequireParameter(p, "trigger");
        string descriptor = RequireDescriptor(p);
        // Matched case-insensitively; an absent or unrecognized style falls back to
        // trigger-plus-framing rather than failing.
        CaptionStyle style = ParseStyle(Get(p, "style"));
        // An empty or absent captionDir puts each sidecar next to its image.
        string? captionDir = Get(p, "captionDir");

        // Read with the same serializer settings the analyze runner writes with; a missing file
        // throws before any sidecar is written, and a JSON null document becomes this error.
        PipelineAnalyzeResult analyze = ReadJson<PipelineAnalyzeResult>(
                                            analysisIn, EvaluationJson.Options)
                                        ?? throw new InvalidOperationException(
                                            $"Caption input '{analysisIn}' did not deserialize to an analyze result.");

        List<(ImageAnalysis analysis, ImageEvaluation evaluation)> accepted = new();
        // Analyses and evaluations are paired by position up to the shorter list; for example, 10
        // analyses and 9 evaluations caption at most the first 9.
        int count = Math.Min(analyze.Analyses.Count, analyze.Evaluations.Count);
        for (int i = 0; i < count; i++)
        {
            ImageAnalysis analysis = analyze.Analyses[i];
            // Only analyses the worker marked Ok are captioned; the evaluation's verdict is not
            // consulted here.
            if (!analysis.Ok)
            {
                continue;
            }

            accepted.Add((analysis, analyze.Evaluations[i]));
        }

        // Created once, before the loop; an existing directory is left as it is.
        if (!string.IsNullOrEmpty(captionDir))
        {
            Directory.CreateDirectory(captionDir);
        }

        List<CaptionEntry> entries = new(accepted.Count);
        for (int i = 0; i < accepted.Count; i++)
        {
            // Cancellation is checked before each caption, so sidecars already written stay on
            // disk when the job stops.
            cancellationToken.ThrowIfCancellationRequested();
            (ImageAnalysis analysis, ImageEvaluation evaluation) = accepted[i];

            // Besides the trigger and descriptor, the caption depends on the evaluation's framing
            // class, the image's mean luminance and the style.
            string caption = CaptionComposer.Compose(
                trigger, descriptor, evaluation.FramingClass, analysis.MeanLuminance, style);

            // With captionDir set, images that share a file stem in different folders resolve to
            // the same sidecar, and the last one written is what remains.
            string sidecar = SidecarPath(analysis.Path, captionDir);
            // An existing sidecar at that path is overwritten.
            File.WriteAllText(sidecar, caption);
            entries.Add(new CaptionEntry(analysis.Path, caption, sidecar));

            // Inside the loop the count is at least one; for example, the second of four captions
            // reports step 2 of 4 at 50 percent.
            context.Report(new JobProgress
            {
                Phase = "caption",
                Step = i + 1,
                TotalSteps = accepted.Count,
                Percent = accepted.Count > 0 ? (i + 1) * 100.0 / accepted.Count : 100,
                Message = string.Create(
                    CultureInfo.InvariantCulture,
                    $"Captioned photograph {i + 1} of {accepted.Count}."),
            });
        }

        // The style is recorded by its wire name, for example TriggerOnly as 'triggerOnly'.
        string styleWire = StyleWire(style);

        string? outPath = Get(p, "out");
        // The out document is optional; without it, only the sidecars are written.
        if (!string.IsNullOrEmpty(outPath))
        {
            PipelineCaptionResult outDocument = new(styleWire, entries);
            WriteJson(outPath, outDocument, EvaluationJson.Options);
        }

        // Zero captions takes the plural arm: 'Wrote the captions for 0 photographs.'
        context.Report(new JobProgress
        {
            Phase = "caption",
            Percent = 100,
            Message = entries.Count == 1
                ? "Wrote the caption for 1 photograph."
                : FormattableString.Invariant($"Wrote the captions for {entries.Count} photographs."),
        });
        // The method is not async, so every exception above reaches the caller directly rather
        // than inside a returned task.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves one step's script and runs the step's worker under its
    /// resolved environment, bounded to <see cref="LogTailLimit" /> recent
    /// output lines. A missing interpreter surfaces as
    /// <see cref="InvalidOperationException" /> with the owner-voice
    /// runtime-not-installed wording; the worker's diagnostic output is
    /// reported through the <see cref="JobProgress" /> channel. A worker the
    /// consumer stopped reading is reported with what the reading had
    /// reached: nothing in a <see cref="ProcessResult" /> holds it, and the
    /// exit code the worker finishes with says nothing of whether it ran to
    /// its own end.
    /// </summary>
    private async Task RunBackendAsync(
        string phase,
        List<string> args,
        IJobContext context,
        CancellationToken cancellationToken,
        RuntimeComponent component = default,
        Func<int, int, string>? progressMessage = null)
    {
        // Read once per run; the bundled scripts are ensured before resolution so the resolved
        // scripts directory can already hold them.
        IPythonRuntime runtime = _runtime();
        // A local copy gets its bundled scripts before resolution exposes
        // the path on the command line; later entry points stay read-only.
        runtime.EnsureBackendScripts();

        // Every worker run here resolves the default component.
        ResolvedEnvironment env = runtime.Resolve(component);
        // Checked before any process starts; development mode never counts as missing.
        if (InterpreterMissing(env))
        {
            // The job's own channel says what happened; a start failure
            // whose message names nothing would leave the owner with only
            // the title.
            context.Report(new JobProgress
            {
                Phase = phase,
                LogLines = new[] { "The managed Python runtime is not installed." },
            });
            throw new InvalidOperationException(RuntimeNotInstalledMessage);
        }

        // args[0] holds the requested script; the resolved path is written back into the caller's
        // list, which from then on names the script that actually runs.
        string requestedScript = args[0];
        string script = ResolveScript(requestedScript, env);
        args[0] = script;
        // Still absent after resolution: nothing runs, and the script path rides on the exception.
        if (!File.Exists(script))
        {
            throw new FileNotFoundException(
                "The photograph pipeline script is not on this machine.",
                script);
        }

        // Interpreter, arguments and environment variables all come from this run's single
        // resolution.
        ProcessSpec spec = new()
        {
            FileName = env.InterpreterPath,
            Arguments = args,
            Environment = env.EnvironmentVariables,
        };

        // The output callback appends while each progress update snapshots with ToArray, so every
        // report carries at most the 25 most recent lines seen so far.
        ConcurrentQueue<string> logTail = new();
        // Every worker progress update becomes a JobProgress in this phase, carrying the step
        // counts, the percentage, the wording and the current tail.
        SynchronousProgress<ProgressUpdate> progress = new(update =>
        {
            context.Report(new JobProgress
            {
                Phase = phase,
                Step = update.Current,
                TotalSteps = update.Total,
                Percent = update.Percent,
                Message = (progressMessage ?? ProgressMessage)(update.Current, update.Total),
                LogLines = logTail.ToArray(),
            });
        });

        ProcessResult result;
        try
        {
            result = await _processRunner.RunAsync(
                    spec,
                    progress,
                    output =>
                    {
                        // Enqueue first, then trim from the front until the bound holds: the 26th
                        // line pushes the count to 26, and one dequeue drops the oldest line.
                        logTail.Enqueue(output.Text);
                        while (logTail.Count > LogTailLimit && logTail.TryDequeue(out _))
                        {
                            // Drop oldest lines beyond the bound.
                        }
                    },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ProcessStartException ex)
        {
            // The resolved interpreter is absent: word the start failure as
            // not installed instead of carrying the start exception's
            // message to the owner. An existing runtime keeps the worker
            // fault, whatever it says.
            if (InterpreterMissing(env))
            {
                context.Report(new JobProgress
                {
                    Phase = phase,
                    LogLines = new[] { "The managed Python runtime is not installed.", ex.Message },
                });
                throw new InvalidOperationException(RuntimeNotInstalledMessage, ex);
            }

            // The spawn failed with the runtime present: keep the full
            // message in the job's own channel, where the workspace panel
            // and the Diagnostics -> jobs status bundle read (the
            // title alone leaves the owner and
            // us nothing to work with).
            context.Report(new JobProgress
            {
                Phase = phase,
                LogLines = new[] { ex.Message },
            });
            // Any other start failure keeps its message in the job log and surfaces the phase's
            // owner-facing failure sentence.
            throw new InvalidOperationException(OwnerFailure(phase), ex);
        }

        // Cancellation is checked before the output fault and the exit code, so a stopped run
        // always surfaces as cancellation, whatever code the worker exited with.
        if (result.Cancelled || cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }

        // A kept-open reading of the worker's output is not the worker's
        // failure the way its exit code is: the worker may well have
        // finished, and the diagnostic already named why the consumer
        // stopped. But the result document is still unread and possibly
        // incomplete, so the step fails honestly - naming why and what the
        // finished stream reached - instead of reading a partial as done.
        Exception? outputFault = result.OutputFault;
        // Checked before the exit code, so a run whose output was not fully read fails even when
        // the worker exited with zero.
        if (outputFault is not null)
        {
            // Keeps 24 tail lines and appends one note, so the report stays within the 25-line
            // bound.
            List<string> tail = new(logTail.TakeLast(LogTailLimit - 1));
            tail.Add(
                $"[worker] Calletec stopped reading the output here: "
                + $"{outputFault.GetType().Name}: {outputFault.Message}");
            context.Report(new JobProgress
            {
                Phase = phase,
                LogLines = tail.ToArray(),
            });
            throw new InvalidOperationException(OwnerUnreadOutput(phase), outputFault);
        }

        // A nonzero exit reports only standard-error lines, the last 25 of them, taken from the
        // full result output rather than from the mixed tail.
        if (result.ExitCode != 0)
        {
            context.Report(new JobProgress
            {
                Phase = phase,
                LogLines = result.Output
                    .Where(o => o.Channel == OutputChannel.StandardError)
                    .Select(o => o.Text)
                    .TakeLast(LogTailLimit)
                    .ToArray(),
            });
            // The thrown message is the owner-facing sentence; the worker's own words travel only
            // in the log lines reported just above.
            throw new InvalidOperationException(OwnerFailure(phase));
        }
    }

    /// <summary>Owner-facing sentence when a frames job has no face model to work with.</summary>
    public const string FramesNeedTheFaceModelMessage =
        "Calletec cannot take photographs from a video until its face model is " +
        "downloaded. Repair the photograph tools in Settings, then try again. " +
        "Nothing left this machine.";

    /// <summary>
    /// The opening every runtime-not-installed message shares, so callers can
    /// recognize it.
    /// </summary>
    public const string RuntimeNotInstalledOpening = "The photograph tools are not installed yet.";

    /// <summary>Exact start-failure sentence when the runtime itself is absent.</summary>
    public const string RuntimeNotInstalledMessage =
        RuntimeNotInstalledOpening +
        " Install them, then try again. Your photographs are unchanged, " +
        "and nothing left this machine.";

    /// <summary>True for the owner-voice not-installed sentence, whatever its detail lines say.</summary>
    public static bool IsRuntimeNotInstalled(string? message) =>
        message is not null && message.StartsWith(RuntimeNotInstalledOpening, StringComparison.Ordinal);

    /// <summary>
    /// Outside development mode, the resolved interpreter is a rooted path
    /// that does not exist on this machine.
    /// </summary>
    private static bool InterpreterMissing(ResolvedEnvironment env) =>
        !env.IsDevMode
        && Path.IsPathRooted(env.InterpreterPath)
        && !File.Exists(env.InterpreterPath);

    /// <summary>
    /// Per-photograph progress wording; none for a single-step count, whose
    /// percentage is indeterminate. Internal so the wording tests cover it.
    /// </summary>
    internal static string ProgressMessage(int current, int total) => total > 1
        ? FormattableString.Invariant($"Photograph {current} of {total}.")
        : null!;

    /// <summary>Internal so the wording tests cover every count.</summary>
    internal static string PreparedMessage(int mapped) => mapped switch
    {
        0 => "No photographs were prepared.",
        1 => "Prepared 1 photograph.",
        _ => FormattableString.Invariant($"Prepared {mapped} photographs."),
    };

    /// <summary>Internal so the wording tests cover every count.</summary>
    internal static string CuratedMessage(int kept, int dropped) => FormattableString.Invariant(
        $"Kept {kept} {(kept == 1 ? "photograph" : "photographs")} and set aside {dropped}.");

    /// <summary>
    /// Unknown phases fall to a generic sentence; every arm also tells the owner the input is
    /// unchanged.
    /// </summary>
    private static string OwnerFailure(string phase) => phase switch
    {
        "analyze" => "Calletec could not finish examining your photographs. " +
                     "Your photographs are unchanged, and nothing left this machine.",
        "prep" => "Calletec could not finish preparing your photographs. " +
                  "Your photographs are unchanged, and nothing left this machine.",
        "curate" => "Calletec could not finish choosing your photographs. " +
                    "Your photographs are unchanged, and nothing left this machine.",
        "frames" => "Calletec could not finish taking photographs from your video. " +
                    "Your video is unchanged, and nothing left this machine.",
        _ => "Calletec could not finish working on your photographs. " +
             "Your photographs are unchanged, and nothing left this machine.",
    };

    /// <summary>
    /// The reading of the worker's output ended with the result unread:
    /// the diagnostic already named why, so this owner-voice line needs
    /// only the step side - the stage stopped, nothing changed, nothing
    /// left this machine.
    /// </summary>
    private static string OwnerUnreadOutput(string phase) =>
        (phase switch
        {
            "analyze" => "Examining your photographs",
            "prep" => "Preparing your photographs",
            "curate" => "Choosing your photographs",
            "frames" => "Taking photographs from your video",
            _ => "Working on your photographs",
        })
        + " stopped because Calletec could not read its progress. "
        + "Your photographs are unchanged, and nothing left this machine.";

    /// <summary>
    /// Joins the configured backend directory with the file name; RunBackendAsync may later
    /// retarget this path.
    /// </summary>
    private static string ScriptPath(PipelineOptions options, string scriptFile) =>
        Path.Combine(options.BackendDirectory, scriptFile);

    /// <summary>
    /// Keeps the requested path when it exists; otherwise retargets the file
    /// name (and only the file name) at the resolved environment's scripts
    /// directory when the script is there. Otherwise the request comes back
    /// unchanged, for the honest "not on this machine" arm.
    /// </summary>
    private static string ResolveScript(string requested, ResolvedEnvironment env)
    {
        // The configured path wins whenever it exists, so an existing override is never replaced.
        if (File.Exists(requested))
        {
            return requested;
        }

        // Only the file name carries over: a missing configured prep_dataset.py becomes the
        // scripts directory's prep_dataset.py when that file exists there.
        string file = Path.GetFileName(requested);
        string scripts = env.ScriptsDirectory;
        // Skipped when the environment names no scripts directory or the request has no file name.
        if (scripts is { Length: > 0 } && file.Length > 0)
        {
            string candidate = Path.Combine(scripts, file);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Returned unchanged so the caller's existence check reports the originally requested
        // path.
        return requested;
    }

    /// <summary>
    /// folder (with optional recursive, the worker's
    /// scan-then-filter) or the newline-joined explicit path list.
    /// </summary>
    private static void AppendInputSelection(
        List<string> args,
        IReadOnlyDictionary<string, string> p,
        bool allowFolder)
    {
        // When allowFolder is false, the folder parameter is never consulted, even if present.
        if (allowFolder && TryAppendFolder(args, p))
        {
            return;
        }

        // Each path becomes its own argument after --paths.
        args.Add("--paths");
        args.AddRange(RequirePaths(p, allowFolder));
    }

    /// <summary>
    /// The worker's --folder selection when requested; false means the caller
    /// appends explicit paths instead.
    /// </summary>
    private static bool TryAppendFolder(List<string> args, IReadOnlyDictionary<string, string> p)
    {
        // An absent or empty folder means no folder selection.
        if (Get(p, "folder") is not { Length: > 0 } folder)
        {
            return false;
        }

        args.Add("--folder");
        args.Add(folder);
        // recursive is read only when a folder was given.
        if (ParseBool(Get(p, "recursive")))
        {
            args.Add("--recursive");
        }

        return true;
    }

    /// <summary>
    /// Requires at least one non-blank path; allowFolder changes only the error wording.
    /// </summary>
    private static string[] RequirePaths(
        IReadOnlyDictionary<string, string> p,
        bool allowFolder)
    {
        string[] paths = SplitPaths(Get(p, "paths"));

        return paths.Length > 0
            ? paths
            : throw new InvalidOperationException(allowFolder
                ? "No input: provide 'folder' or 'paths'."
                : "No input: provide 'paths'.");
    }

    /// <summary>
    /// The structured in-list document behind one prep spawn (
    /// prep_dataset.py's --in-list): each selection as a bare path when the
    /// job has no fixes, otherwise as an object carrying the job's fixes.
    /// </summary>
    private static void WritePrepInputList(
        string listPath,
        IReadOnlyList<string> paths,
        string? fixes)
    {
        // Split once for all paths on commas, trimming entries and dropping empty ones, so 'a,,b '
        // yields a and b; a fixes string of only commas gives an empty list, and every entry still
        // becomes an object with an empty fixes array.
        string[]? fixList = fixes?
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        using Stream stream = File.Create(listPath);
        using Utf8JsonWriter writer = new(stream);
        // The whole input is a single JSON array, closed at the end of this method.
        writer.WriteStartArray();
        foreach (string path in paths)
        {
            // Without fixes, each entry is a bare path string.
            if (fixList is null)
            {
                writer.WriteStringValue(path);
                continue;
            }
            // With fixes, each entry is an object holding the path and the same fixes array.
            writer.WriteStartObject();
            writer.WriteString("path", path);
            writer.WriteStartArray("fixes");
            foreach (string fix in fixList)
            {
                writer.WriteStringValue(fix);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static string[] SplitPaths(string? joined)
    {
        // Null or empty input yields an empty array, which RequirePaths turns into an error.
        if (string.IsNullOrEmpty(joined))
        {
            return Array.Empty<string>();
        }

        // Only the newline separates entries; trimming also removes a trailing carriage return, so
        // CRLF-joined lists split the same way.
        return joined.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// The <c>.txt</c> sidecar next to the image (same stem),
    /// unless <paramref name="captionDir"/> redirects it into that associated
    /// directory instead.
    /// </summary>
    private static string SidecarPath(string imagePath, string? captionDir)
    {
        // Keeps the stem and swaps the extension, so photo.jpg becomes photo.txt.
        string name = Path.GetFileNameWithoutExtension(imagePath) + ".txt";
        // '.' is used only when GetDirectoryName returns null; a bare file name yields an empty
        // directory, and the sidecar path stays a bare relative name.
        string dir = !string.IsNullOrEmpty(captionDir)
            ? captionDir
            : (Path.GetDirectoryName(imagePath) ?? ".");
        return Path.Combine(dir, name);
    }

    /// <summary>
    /// The number of (original → prepped) entries in a written prep map, so
    /// the phase can report its count; zero when the map is absent or
    /// unreadable.
    /// </summary>
    private static int CountMapEntries(string mapPath)
    {
        // Counts the top-level properties of the map object; an array or any other root counts as
        // zero, as do a missing file and malformed JSON.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(mapPath));
            return doc.RootElement.ValueKind == JsonValueKind.Object
                ? doc.RootElement.EnumerateObject().Count()
                : 0;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The keep and drop counts in a written curate document, so the phase can
    /// word its outcome for the owner; both zero when the document is absent
    /// or unreadable (the backend's own output names the reason in the job log
    /// tail the workspace window shows).
    /// </summary>
    private static (int kept, int dropped) CountCurateResult(string outPath)
    {
        // Missing or non-array keep and drop values count as zero independently, so a document
        // holding only keep still reports its keep count.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(outPath));
            int kept = doc.RootElement.TryGetProperty("keep", out JsonElement keep) && keep.ValueKind == JsonValueKind.Array
                ? keep.GetArrayLength()
                : 0;
            int dropped = doc.RootElement.TryGetProperty("drop", out JsonElement drop) && drop.ValueKind == JsonValueKind.Array
                ? drop.GetArrayLength()
                : 0;
            return (kept, dropped);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Deserializes a whole file; a missing file or malformed JSON throws to the caller.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification =
            "T is PipelineAnalyzeResult or PipelineCaptionResult at every call site; both use EvaluationJson with Core source generation.")]
    private static T? ReadJson<T>(string path, JsonSerializerOptions options) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path), options);

    /// <summary>
    /// Creates the parent directory first, resolving a relative path against the current directory,
    /// then overwrites the file with the whole document in one write.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification =
            "T is PipelineAnalyzeResult or PipelineCaptionResult at every call site; both use EvaluationJson with Core source generation.")]
    private static void WriteJson<T>(string path, T value, JsonSerializerOptions options)
    {
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(value, options));
    }

    /// <summary>
    /// Deletes temp files on a best-effort basis; an IO failure leaves the file behind instead of
    /// failing the job.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // A stray temp file is not worth failing a finished job over.
        }
    }

    /// <summary>
    /// Absent and empty values both count as missing, while a whitespace-only value is accepted.
    /// </summary>
    private static string RequireParameter(IReadOnlyDictionary<string, string> parameters, string key)
    {
        string? value = Get(parameters, key);
        return value is { Length: > 0 }
            ? value
            : throw new InvalidOperationException($"Missing required job parameter '{key}'.");
    }

    /// <summary>
    /// Absent keys return null, so callers can treat absent and empty alike.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> parameters, string key) =>
        parameters.TryGetValue(key, out string? value) ? value : null;

    /// <summary>
    /// False unless the value parses as true.
    /// </summary>
    private static bool ParseBool(string? value) =>
        bool.TryParse(value, out bool b) && b;

    /// <summary>
    /// Rejects absent, empty and whitespace-only descriptors with an owner-facing sentence; an
    /// accepted value is returned untrimmed.
    /// </summary>
    private static string RequireDescriptor(IReadOnlyDictionary<string, string> p)
    {
        string? descriptor = Get(p, "descriptor");
        if (descriptor is null || string.IsNullOrWhiteSpace(descriptor))
        {
            throw new InvalidOperationException(
                "Job parameter 'descriptor' is absent or blank. "
                + "Choose Man or Woman before this likeness is captioned or trained.");
        }
        return descriptor;
    }

    /// <summary>
    /// The wire names the document contract uses for the subject class
    /// (<see cref="SubjectClass"/>). A required parameter: there is no
    /// class default, because the thresholds are per-class.
    /// </summary>
    private static SubjectClass ParseSubject(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(
                "Missing required job parameter 'subject'.");
        }

        // Trimmed and compared case-insensitively with every enum member name, so a value that
        // differs from a member name only in case or surrounding spaces still matches.
        string trimmed = value.Trim();
        foreach (SubjectClass candidate in Enum.GetValues<SubjectClass>())
        {
            if (string.Equals(candidate.ToString(), trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        // The error echoes the untrimmed input.
        throw new InvalidOperationException(
            $"Job parameter 'subject' must be a subject class "
            + $"(person, woman, man, object, style or unspecified); got '{value}'.");
    }

    /// <summary>
    /// The owner-chosen working resolution (768px..1280px), a required
    /// parameter for the same reason: there is no resolution default.
    /// </summary>
    private static int ParseTrainingResolution(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException(
                "Missing required job parameter 'trainingResolution'.");
        }

        // Parsed with the invariant culture and integer style, which allows surrounding whitespace
        // and a sign; the range check then rejects anything outside 768 to 1280.
        if (!int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int resolution)
            || resolution < TrainingSettings.ResolutionMin
            || resolution > TrainingSettings.ResolutionMax)
        {
            throw new InvalidOperationException(
                "Job parameter 'trainingResolution' must be a training resolution "
                + $"in [768, 1280]; got '{value}'.");
        }

        return resolution;
    }

    // ---- Caption ------------------------------------------

    private static CaptionStyle ParseStyle(string? value) => value?.ToLowerInvariant() switch
    {
        "triggeronly" => CaptionStyle.TriggerOnly,
        "detailed" => CaptionStyle.Detailed,
        _ => CaptionStyle.TriggerPlusFraming,
    };

    /// <summary>
    /// The camel-case wire spelling of each style; TriggerPlusFraming and any other value map to
    /// 'triggerPlusFraming'.
    /// </summary>
    private static string StyleWire(CaptionStyle style) => style switch
    {
        CaptionStyle.TriggerOnly => "triggerOnly",
        CaptionStyle.Detailed => "detailed",
        _ => "triggerPlusFraming",
    };
}
