/*
 * Scores how closely generated images match a set of reference photographs by running a Python
 * identity script as a child process. Both public entry points validate their input, then call
 * Prepare, which resolves the runtime, options, face embedder model and script; if any is missing,
 * the result is left unmeasured. Otherwise one child runs for a single image or for a whole batch.
 * The reference paths go to the child through a temporary list file, and the child writes a JSON
 * report to a temporary output file. Each report record is projected into an outcome. Both
 * temporary files are deleted after every run.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Calletec.Core.Common;
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Pipeline;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;

namespace Calletec.Worker.Render;

/// <summary>
/// Scores how closely a rendered image matches the reference photographs
/// by running the backend's Python identity script.
/// </summary>
/// <remarks>
/// <para>
/// Each scoring resolves the interpreter and its environment overrides
/// afresh and runs the script as a child process. Missing references, a
/// missing runtime or options, a missing face embedder model or script
/// leave the image unmeasured; a child that could not be started is
/// reported as unavailable.</para>
/// </remarks>
public sealed class BackendIdentityScorer : IIdentityScorer
{
    /// <summary>The identity scoring script the backend runs.</summary>
    public const string ScriptName = "score_sface.py";

    /// <summary>
    /// Time budget for a child scoring one image; batches add PerExtraImage for each image beyond
    /// the first.
    /// </summary>
    private static readonly TimeSpan ScoreDeadline = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Extra time granted per additional batch image, so a batch of 4 gets 5 min + 3 × 10 s = 5 min
    /// 30 s.
    /// </summary>
    private static readonly TimeSpan PerExtraImage = TimeSpan.FromSeconds(10);

    /// <summary>No byte-order mark.</summary>
    private static readonly System.Text.UTF8Encoding ReferenceListEncoding = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Only used to launch the child; it is not touched until a score is requested.
    /// </summary>
    private readonly IProcessRunner _processRunner;
    /// <summary>
    /// Invoked on every Prepare call, so a runtime that changes between scorings is picked up; a
    /// null result leaves the image unmeasured.
    /// </summary>
    private readonly Func<IPythonRuntime> _runtime;
    private readonly Func<PipelineOptions> _options;

    /// <summary>
    /// Creates the scorer over lazily resolved runtime and options: neither
    /// is resolved until a score is requested.
    /// </summary>
    /// <param name="processRunner">Runs one identity child.</param>
    /// <param name="runtime">The single discovered Python runtime.</param>
    /// <param name="options">The pipeline options read per scoring.</param>
    public BackendIdentityScorer(
        IProcessRunner processRunner,
        Func<IPythonRuntime> runtime,
        Func<PipelineOptions> options)
    {
        _processRunner = processRunner;
        // Only the two factories are checked here; what they return is checked later in Prepare,
        // where null yields an unmeasured result rather than an exception.
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Creates the scorer over an already-resolved runtime and already-
    /// loaded options.
    /// </summary>
    /// <param name="processRunner">Runs one identity child.</param>
    /// <param name="runtime">The already-discovered Python runtime.</param>
    /// <param name="options">The already-loaded pipeline options.</param>
    public BackendIdentityScorer(IProcessRunner processRunner, IPythonRuntime runtime, PipelineOptions options)
        : this(processRunner, () => runtime, () => options)
    {
    }

    /// <inheritdoc />
    public async Task<IdentityScoreOutcome?> ScoreAsync(
        string imagePath,
        IReadOnlyList<string> referencePhotographs,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        ArgumentNullException.ThrowIfNull(referencePhotographs);

        // Null means a measurable run cannot be set up, and the single-image call then returns
        // null, which is unmeasured.
        var prepared = Prepare(referencePhotographs);
        if (prepared is null)
        {
            return null;
        }

        return await ScoreOneAsync(prepared, imagePath, referencePhotographs, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<IdentityScoreOutcome?>> ScoreManyAsync(
        IReadOnlyList<string> imagePaths,
        IReadOnlyList<string> referencePhotographs,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(imagePaths);
        ArgumentNullException.ThrowIfNull(referencePhotographs);
        // Every path is validated before anything runs, so one blank entry rejects the whole batch
        // with an exception naming imagePaths.
        foreach (var path in imagePaths)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path, nameof(imagePaths));
        }

        // An empty batch returns an empty answer without resolving the runtime or options and
        // without starting a child.
        if (imagePaths.Count == 0)
        {
            return [];
        }

        var prepared = Prepare(referencePhotographs);
        if (prepared is null)
        {
            // Unlike the single-image call, which returns null, a batch that cannot be prepared
            // still answers with one null slot per requested image.
            return Unmeasured(imagePaths.Count);
        }

        return await ScoreBatchAsync(prepared, imagePaths, referencePhotographs, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves what a measurable run needs: the runtime, the options, the
    /// sface model and the scorer script; null when any is missing or no
    /// reference photograph was offered.
    /// </summary>
    private Prepared? Prepare(IReadOnlyList<string> referencePhotographs)
    {
        // Without references there is nothing to compare against, so the runtime and options are
        // not even resolved.
        if (referencePhotographs.Count == 0)
        {
            return null;
        }

        var runtime = _runtime();
        var options = _options();
        if (runtime is null || options is null)
        {
            return null;
        }

        // A missing sface model leaves the image unmeasured.
        var faceModel = options.FaceEmbedderModelPath;
        // The property pattern rejects both null and empty paths before the file-system check
        // runs.
        if (faceModel is not { Length: > 0 } || !File.Exists(faceModel))
        {
            return null;
        }

        // A script that cannot be resolved also yields null; the optional face model path is
        // carried through as it stands, and the scoring methods omit it from the arguments when it
        // is null or empty.
        var script = WorkerBackendScript.ResolveScript(ScriptName, options, runtime);
        return script is null ? null : new Prepared(runtime, script, faceModel, options.FaceModelPath);
    }

    /// <summary>An answer with no record for any input.</summary>
    private static IdentityScoreOutcome?[] Unmeasured(int count)
    {
        // A fresh array has every slot null, and null is the unmeasured answer for that input.
        return new IdentityScoreOutcome?[count];
    }

    /// <summary>
    /// Runs the identity script once and projects its record to a verdict.
    /// </summary>
    private async Task<IdentityScoreOutcome?> ScoreOneAsync(
        Prepared prepared,
        string imagePath,
        IReadOnlyList<string> referencePhotographs,
        CancellationToken cancellationToken)
    {
        var (runtime, script, sfaceModel, faceModel) = prepared;

        // A new GUID in each name keeps concurrent scorings from sharing a report or reference
        // file in the shared temp directory.
        var outPath = Path.Combine(Path.GetTempPath(), $"calletec-identity-score-{Guid.NewGuid():N}.json");
        var listPath = ReferenceListPath();
        var childCancelled = false;
        try
        {
            // The list is written inside the try, so a rejected path or a failed write is caught
            // below as unmeasured and the finally still removes whatever was staged.
            await WriteReferenceListAsync(listPath, referencePhotographs, cancellationToken).ConfigureAwait(false);

            var arguments = new List<string>
            {
                script,
                "--image", imagePath,
                "--sface-model", sfaceModel,
                "--out", outPath,
                "--reference-list", listPath,
            };
            // The face model argument is optional: it is appended only when a non-empty path was
            // configured.
            if (faceModel is { Length: > 0 })
            {
                arguments.Add("--face-model");
                arguments.Add(faceModel);
            }

            // The interpreter and environment overrides are resolved for every scoring, never
            // cached on the instance.
            var environment = runtime.Resolve(RuntimeComponent.Backend);
            var result = await _processRunner.RunAsync(
                new ProcessSpec
                {
                    FileName = environment.InterpreterPath,
                    Arguments = arguments,
                    Environment = environment.EnvironmentVariables,
                    Deadline = ScoreDeadline,
                },
                null,
                null,
                cancellationToken).ConfigureAwait(false);

            // The flag lets the catch filter below rethrow this cancellation even when the
            // caller's token is not itself set.
            if (result.Cancelled)
            {
                childCancelled = true;
                throw new OperationCanceledException(cancellationToken);
            }

            // Each of these three failures is returned as null, which means unmeasured, rather
            // than as an error.
            if (result.TimedOut || result.ExitCode != 0 || !File.Exists(outPath))
            {
                // A failed child or no report file is an unmeasured record.
                return null;
            }

            // Cancellation is checked again before the report is read, so a cancelled caller never
            // gets a result projected from a finished child.
            cancellationToken.ThrowIfCancellationRequested();
            // The stream is disposed when the try block ends, before the finally block deletes the
            // file it reads.
            await using var json = File.OpenRead(outPath);
            var record = await DeserializeBackendRecordAsync(json, cancellationToken).ConfigureAwait(false);
            // A report whose JSON is the literal null deserializes to null and is treated as
            // unmeasured.
            return record is null ? null : Project(record, imagePath, referencePhotographs.Count);
        }
        catch (OperationCanceledException) when (childCancelled || cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (ProcessStartException refusal)
        {
            // A child that never started is reported as Unavailable, with a detail, instead of a
            // bare null.
            return CouldNotStart(imagePath, referencePhotographs.Count, refusal);
        }
        catch (Exception)
        {
            // A record file the child did not finish writing, a reference
            // file that could not be staged: unmeasured, not escalated.
            return null;
        }
        finally
        {
            WorkerBackendScript.TryDelete(outPath);
            WorkerBackendScript.TryDelete(listPath);
        }
    }

    /// <summary>
    /// Runs the identity script once for a whole batch of images.
    /// </summary>
    /// <remarks>
    /// One <c>imagePath</c> per input: a path that occurs twice is passed
    /// twice, and the report must carry one ordered record per requested path.
    /// </remarks>
    private async Task<IReadOnlyList<IdentityScoreOutcome?>> ScoreBatchAsync(
        Prepared prepared,
        IReadOnlyList<string> imagePaths,
        IReadOnlyList<string> referencePhotographs,
        CancellationToken cancellationToken)
    {
        var (runtime, script, sfaceModel, faceModel) = prepared;

        // The batch uses the same temporary-file naming and cleanup as the single-image path, but
        // one child answers for every image.
        var outPath = Path.Combine(Path.GetTempPath(), $"calletec-identity-score-{Guid.NewGuid():N}.json");
        var listPath = ReferenceListPath();
        var childCancelled = false;
        try
        {
            await WriteReferenceListAsync(listPath, referencePhotographs, cancellationToken).ConfigureAwait(false);

            var arguments = new List<string>
            {
                script,
                "--images",
            };
            // Paths are passed in the caller's order, duplicates included, and that order is what
            // lets records be matched to inputs by index below.
            arguments.AddRange(imagePaths);
            arguments.Add("--sface-model");
            arguments.Add(sfaceModel);
            arguments.Add("--out");
            arguments.Add(outPath);
            arguments.Add("--reference-list");
            arguments.Add(listPath);
            if (faceModel is { Length: > 0 })
            {
                arguments.Add("--face-model");
                arguments.Add(faceModel);
            }

            var environment = runtime.Resolve(RuntimeComponent.Backend);
            var result = await _processRunner.RunAsync(
                new ProcessSpec
                {
                    FileName = environment.InterpreterPath,
                    Arguments = arguments,
                    Environment = environment.EnvironmentVariables,
                    Deadline = ScoreDeadline + (PerExtraImage * (imagePaths.Count - 1)),
                },
                null,
                null,
                cancellationToken).ConfigureAwait(false);

            if (result.Cancelled)
            {
                childCancelled = true;
                throw new OperationCanceledException(cancellationToken);
            }

            if (result.TimedOut || result.ExitCode != 0 || !File.Exists(outPath))
            {
                // No report file is an unmeasured batch.
                return Unmeasured(imagePaths.Count);
            }

            cancellationToken.ThrowIfCancellationRequested();
            await using var json = File.OpenRead(outPath);
            var records = await DeserializeBackendRecordsAsync(json, cancellationToken).ConfigureAwait(false);
            // Without exactly one record per requested path the records cannot be matched to
            // inputs by position, so the whole batch is unmeasured.
            if (records is null || records.Count != imagePaths.Count)
            {
                return Unmeasured(imagePaths.Count);
            }

            var answers = new IdentityScoreOutcome?[imagePaths.Count];
            for (var index = 0; index < answers.Length; index++)
            {
                var record = records[index];
                // Only a null entry in the array marks a single image unmeasured; the other
                // entries are still projected.
                answers[index] = record is null ? null : Project(record, imagePaths[index], referencePhotographs.Count);
            }

            return answers;
        }
        catch (OperationCanceledException)
            when (childCancelled || cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (ProcessStartException refusal)
        {
            // A single failed start affects every image, so each slot receives its own Unavailable
            // outcome that carries the same refusal.
            var answers = new IdentityScoreOutcome?[imagePaths.Count];
            for (var index = 0; index < answers.Length; index++)
            {
                answers[index] = CouldNotStart(imagePaths[index], referencePhotographs.Count, refusal);
            }

            return answers;
        }
        catch (Exception)
        {
            // A record file the child did not finish writing, a reference
            // file that could not be staged: nothing in the batch measured.
            return Unmeasured(imagePaths.Count);
        }
        finally
        {
            WorkerBackendScript.TryDelete(outPath);
            WorkerBackendScript.TryDelete(listPath);
        }
    }

    /// <summary>Where the reference list is staged.</summary>
    private static string ReferenceListPath()
    {
        // Same temp-directory, GUID-based naming as the report file, with a text extension for the
        // line list.
        return Path.Combine(Path.GetTempPath(), $"calletec-identity-references-{Guid.NewGuid():N}.txt");
    }

    /// <summary>
    /// Writes the reference list the scorer's <c>--reference-list</c> reads,
    /// one path per line.
    /// </summary>
    /// <remarks>
    /// The line format cannot name a path containing a carriage return or
    /// line feed; such a path is rejected outright rather than written as a
    /// truncated set.
    /// </remarks>
    private static Task WriteReferenceListAsync(
        string listPath,
        IReadOnlyList<string> referencePhotographs,
        CancellationToken cancellationToken)
    {
        // All paths are checked before the file is created, so a bad path never leaves a partial
        // list on disk.
        foreach (var path in referencePhotographs)
        {
            if (path.Contains('\n') || path.Contains('\r'))
            {
                throw new ArgumentException(
                    "a reference photograph path must not contain a carriage return or line feed; the --reference-list line format cannot name it losslessly.",
                    nameof(referencePhotographs));
            }
        }

        // The encoding writes no byte-order mark, so the first line of the file holds only the
        // first path.
        return File.WriteAllLinesAsync(listPath, referencePhotographs, ReferenceListEncoding, cancellationToken);
    }

    /// <summary>The answer for a child that could not be started.</summary>
    private static IdentityScoreOutcome CouldNotStart(
        string imagePath, int offeredReferences, ProcessStartException refusal)
    {
        // The detail string includes the native error code and the exception message, so the cause
        // of the failed start is recorded.
        return new IdentityScoreOutcome(
            Image: imagePath,
            Verdict: IdentityScoreVerdict.Unavailable,
            Score: null,
            MatchedReference: null,
            FaceCount: 0,
            ReferenceCount: offeredReferences,
            ScoredReferences: 0,
            Error: $"the identity scorer could not start (native error {(refusal.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode}): {refusal.Message}");
    }

    /// <summary>
    /// Projects the script's record through the shared identity score
    /// classification.
    /// </summary>
    /// <remarks>
    /// The script echoes the image it scored; the caller's own path stands
    /// in when it does not.
    /// </remarks>
    private static IdentityScoreOutcome Project(
        BackendRecord record, string imagePath, int offeredReferences)
    {
        // The verdict comes from the shared policy, using the script's success flag, score and
        // error text.
        var verdict = IdentityScorePolicy.Classify(record.Ok, record.Score, record.Error);
        // The score and the matched reference are kept only for a Scored verdict, while the
        // error text is always passed on as the detail.
        return new IdentityScoreOutcome(
            Image: string.IsNullOrEmpty(record.Image) ? imagePath : record.Image,
            Verdict: verdict,
            Score: verdict == IdentityScoreVerdict.Scored ? record.Score : null,
            MatchedReference: verdict == IdentityScoreVerdict.Scored ? record.MatchedReference : null,
            FaceCount: record.FaceCount,
            ReferenceCount: record.ReferenceCount == 0 ? offeredReferences : record.ReferenceCount,
            ScoredReferences: record.ScoredReferences,
            Error: record.Error);
    }

    /// <summary>
    /// Reads the script's report with the shared JSON options.
    /// </summary>
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification =
            "BackendRecord is a private Python-script wire shape; "
            + "CalletecJson carries Core source generation for shared fields.")]
    private static async Task<BackendRecord?> DeserializeBackendRecordAsync(
        Stream json, CancellationToken cancellationToken)
    {
        // Malformed or truncated JSON throws here, and the callers' general catch turns that into
        // unmeasured.
        return await JsonSerializer.DeserializeAsync<BackendRecord>(
                json,
                CalletecJson.Options,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one record per batch input, ordered by the requested image
    /// path — a batch report's JSON array shape.
    /// </summary>
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification =
            "BackendRecord is a private Python-script wire shape; "
            + "CalletecJson carries Core source generation for shared fields.")]
    private static async Task<List<BackendRecord?>?> DeserializeBackendRecordsAsync(
        Stream json, CancellationToken cancellationToken)
    {
        // Entries in the array may be null, and those become unmeasured slots; a top-level null
        // makes the whole batch unmeasured.
        return await JsonSerializer.DeserializeAsync<List<BackendRecord?>>(
                json,
                CalletecJson.Options,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The resolved inputs of one run, produced by Prepare and deconstructed by both scoring
    /// methods.
    /// </summary>
    private sealed record Prepared(IPythonRuntime Runtime, string Script, string SfaceModel, string FaceModel);

    /// <summary>
    /// One record of the scoring script's report; "error" when it records
    /// a failure.
    /// </summary>
    private sealed record BackendRecord
    {
        /// <summary>
        /// The script's own success flag, which is passed to the classification policy together
        /// with the score and the error.
        /// </summary>
        public bool Ok { get; init; }

        public string? Error { get; init; }

        /// <summary>The inspected image the child answered for.</summary>
        public string? Image { get; init; }

        /// <summary>
        /// Nullable, so a record without a score can still be classified.
        /// </summary>
        public double? Score { get; init; }

        /// <summary>
        /// The offered reference photograph the measured score came from.
        /// </summary>
        public string? MatchedReference { get; init; }

        /// <summary>
        /// Defaults to 0 when the report omits it and is copied to the outcome unchanged.
        /// </summary>
        public int FaceCount { get; init; }

        /// <summary>
        /// A value of 0 is taken to mean not reported, and Project then substitutes the number of
        /// references the caller offered.
        /// </summary>
        public int ReferenceCount { get; init; }

        /// <summary>How many offered references were scored.</summary>
        public int ScoredReferences { get; init; }
    }
}
