/*
 * Runs the render job: it refuses on a machine known to have no CUDA device, reads the dials from
 * the job and the options, and runs render.py through the process runner while holding the GPU
 * turn, for one prompt or a batch of prompts each with its own folder. Progress lines become the
 * job's progress. The images the child lists in its manifest are then checked for a duplicated
 * face (a hit asks the owner to look), sealed with the output mark, and reported as the job's
 * result. Failures are worded by WorkerRunnerCommon for the render phase.
 * Each image of a Scenes render is also appended to the rendered-frame log, so a render nobody
 * watched reaches Scenes on the next start.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Scenes;

namespace Calletec.Worker.Render;

public sealed class RenderJobRunner : IJobRunnerSource
{
    private readonly IProcessRunner _processRunner;
    private readonly Func<RenderRunnerOptions> _options;
    private readonly IGpuLease _gpuLease;
    private readonly IRenderCommandFactory _commands;
    /// <summary>
    /// The collaborators from here down are optional; each one left null simply drops its step from
    /// a render.
    /// </summary>
    private readonly ICudaDevicePresence? _cuda;
    private readonly IDuplicateFaceCheck? _duplicates;
    private readonly OutputMarkSeal? _seal;
    private readonly IJobProcessRegistry? _processes;
    private readonly IIdentityScorer? _identity;
    private readonly IPicturedConsentStore? _consent;
    private readonly JsonLinesRenderedFrameStore? _frames;

    public RenderJobRunner(
        IProcessRunner processRunner,
        Func<RenderRunnerOptions> options,
        IGpuLease gpuLease,
        IRenderCommandFactory? commands = null,
        ICudaDevicePresence? cuda = null,
        IDuplicateFaceCheck? duplicates = null,
        OutputMarkSeal? seal = null,
        IJobProcessRegistry? processes = null,
        IIdentityScorer? identity = null,
        IPicturedConsentStore? consent = null,
        JsonLinesRenderedFrameStore? frames = null)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(gpuLease);
        _processRunner = processRunner;
        _options = options;
        _gpuLease = gpuLease;
        // Without an injected factory, the default script factory reads the same options delegate,
        // so both always see the same settings.
        _commands = commands ?? new ScriptRenderCommandFactory(options);
        _cuda = cuda;
        _duplicates = duplicates;
        _seal = seal;
        _processes = processes;
        _identity = identity;
        _consent = consent;
        _frames = frames;
    }

    public void RegisterInto(IJobRunnerRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        // Only RunAsync is registered, under the render kind; the registry calls it once per
        // render job.
        registry.Register(WorkerJobKinds.Render, new JobRunner(RunAsync));
    }

    /// <summary>The dials of a render: the job's own values, else the options' defaults.</summary>
    internal static RenderKnobs KnobsFor(JobRequest request, RenderRunnerOptions options, string manifest)
    {
        var p = request.Parameters;
        // A blank or missing value takes the fallback, and text that is not a whole number of at
        // least zero throws with the key's name. For example, "512" gives 512, "" gives the
        // fallback and "-3" throws.
        int Whole(string key, int fallback) =>
            p.GetValueOrDefault(key) is { Length: > 0 } text
                ? int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0
                    ? value
                    : throw new InvalidOperationException($"The render's '{key}' must be a whole number.")
                : fallback;
        // A seed spans the unsigned 32-bit range the app derives seeds in.
        long Seed(string key) =>
            p.GetValueOrDefault(key) is { Length: > 0 } text
                ? long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0
                    ? value
                    : throw new InvalidOperationException($"The render's '{key}' must be a whole number.")
                : 0;
        // Infinity and NaN are refused. A missing value gives null so the caller's ?? can choose
        // the default, and a non-number throws.
        double? Number(string key) =>
            p.GetValueOrDefault(key) is { Length: > 0 } text
                ? double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
                    ? value
                    : throw new InvalidOperationException($"The render's '{key}' must be a number.")
                : null;
        // Only "true", in any letter case, turns a flag on; every other value, or none at all,
        // leaves it off.
        bool Flag(string key) => string.Equals(p.GetValueOrDefault(key), "true", StringComparison.OrdinalIgnoreCase);

        // The negative prompt always comes from the options, never from the job. Count keeps its
        // default of 1, and the manifest path tells the child where to list the images it writes.
        return new RenderKnobs(
            Width: Whole(WorkerParameters.Width, 1024),
            Height: Whole(WorkerParameters.Height, 1024),
            Steps: Whole(WorkerParameters.Steps, 8),
            Seed: Seed(WorkerParameters.Seed),
            GuidanceScale: Number(WorkerParameters.GuidanceScale) ?? options.Settings.GuidanceScale,
            Negative: options.Settings.Negative,
            LoraMultiplier: Number(WorkerParameters.LoraMultiplier) ?? 1.0,
            BlocksToSwap: Whole(WorkerParameters.BlocksToSwap, options.BlocksToSwap),
            Fp8Scaled: Flag(WorkerParameters.Fp8Scaled),
            TextEncoderCpu: Flag(WorkerParameters.TextEncoderCpu),
            Mu: Number(WorkerParameters.Mu),
            Manifest: manifest);
    }

    /// <summary>
    /// The consent and CUDA gates run before any temporary file is made, so a refused job leaves
    /// nothing behind.
    /// </summary>
    private async Task RunAsync(JobRequest request, IJobContext context, CancellationToken cancellationToken)
    {
        // A likeness whose consent was withdrawn is not rendered here (the local render gate).
        if (_consent is not null) PicturedConsentEnforcement.EnsureLocalRenderAllowed(request, _consent);
        CudaDeviceGate.EnsureDevice(_cuda, WorkerJobKinds.Render);
        var options = _options();
        // The manifest and the two batch files all share this stem, which lets the finally block
        // delete all three by name.
        var stem = Path.Combine(Path.GetTempPath(), $"calletec-render-{Guid.NewGuid():N}");
        var manifest = stem + ".manifest.json";
        var knobs = KnobsFor(request, options, manifest);
        // The prompt list is newline-separated; any non-blank line switches the job to a batch
        // render.
        var prompts = ScriptRenderCommandFactory.Split(request.Parameters.GetValueOrDefault(WorkerParameters.Prompts));
        try
        {
            ProcessSpec spec;
            if (prompts.Length > 0)
            {
                var outDirs = ScriptRenderCommandFactory.Split(request.Parameters.GetValueOrDefault(WorkerParameters.OutDirs));
                // Prompts and folders pair by position, so three prompts need exactly three
                // folders.
                if (outDirs.Length != prompts.Length)
                    throw new InvalidOperationException("A render of several prompts needs one folder for each prompt.");
                // The list files are written before the command is built, because the child reads
                // them by path.
                await File.WriteAllLinesAsync(stem + ".prompts.txt", prompts, cancellationToken).ConfigureAwait(false);
                await File.WriteAllLinesAsync(stem + ".outdirs.txt", outDirs, cancellationToken).ConfigureAwait(false);
                spec = _commands.CreateBatchCommand(request, knobs, new RenderBatchCommand(prompts, outDirs, stem + ".prompts.txt", stem + ".outdirs.txt"));
            }
            else
            {
                spec = _commands.CreateRenderCommand(request, knobs);
            }

            // The tail gathers the child's recent output lines from the output callback, and every
            // progress report sends a snapshot of it.
            var tail = new ConcurrentQueue<string>();
            var progress = new SynchronousProgress<ProgressUpdate>(update => context.Report(new JobProgress
            {
                Phase = "render",
                Percent = update.Percent,
                Step = update.Current,
                TotalSteps = update.Total,
                LogLines = tail.ToArray(),
            }));
            ProcessResult result;
            // The GPU turn is held only while the child runs; reading the manifest, checking
            // faces, scoring and sealing all happen after it is released.
            var (turn, _) = await GpuTurn.TakeAsync(_gpuLease, context, cancellationToken).ConfigureAwait(false);
            await using (turn.ConfigureAwait(false))
            {
                try
                {
                    // The started process is registered under the job's id, and the finally below
                    // unregisters it even when the run throws.
                    result = await _processRunner.RunAsync(
                        spec with { OnStarted = process => _processes?.Register(context.JobId, process) },
                        progress,
                        line => WorkerRunnerCommon.AppendTail(tail, line.Text),
                        cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _processes?.Unregister(context.JobId);
                }
            }

            // The manifest is read before the failure checks so that ThrowIfFailed can word its
            // message with the number of images actually written.
            var images = ReadManifest(manifest);
            WorkerRunnerCommon.ThrowIfCancelled(result, cancellationToken);
            WorkerRunnerCommon.NoteOutputFault(tail, result);
            WorkerRunnerCommon.ThrowIfFailed(result, "render", images.Count);

            // Attempt 1 is passed. With no checker, or no images, there are no outcomes at all.
            var duplicates = _duplicates is null || images.Count == 0
                ? []
                : await _duplicates.InspectAsync(images, 1, cancellationToken).ConfigureAwait(false);
            // The render counts as a hit when the policy decides Mark for any single outcome,
            // given that outcome's hit and the policy's maximum attempts.
            var hit = duplicates.Any(outcome => DuplicateFacePolicy.Decide(outcome.Hit, DuplicateFacePolicy.MaxAttempts) == DuplicateFaceAction.Mark);

            var identity = await ScoreAsync(request, images, cancellationToken).ConfigureAwait(false);

            if (_seal is not null)
            {
                // The country is the declared one, else the sign-up one, else empty.
                var country = request.Parameters.GetValueOrDefault(WorkerParameters.DeclaredCountry)
                    ?? request.Parameters.GetValueOrDefault(WorkerParameters.SignUpCountry)
                    ?? string.Empty;
                var mark = string.Equals(request.Parameters.GetValueOrDefault(WorkerParameters.MarkOutput), "true", StringComparison.OrdinalIgnoreCase);
                // Images are sealed one at a time in manifest order. A seal that throws ends the
                // job before the final report and before any frame is logged.
                foreach (var image in images)
                    await _seal(context.JobId, image, country, mark, cancellationToken).ConfigureAwait(false);
            }

            // Only a Scenes render's pictures are logged: the log is what Scenes recovers from.
            var logged = request.Parameters.GetValueOrDefault(WorkerParameters.Origin) == RenderOrigins.Scenes ? images : [];
            // With no frame store, Append is never called, so nothing is logged.
            foreach (var image in logged)
                _frames?.Append(new RenderedFrameRecord
                {
                    Path = image,
                    Prompt = request.Parameters.GetValueOrDefault(WorkerParameters.Prompt) ?? string.Empty,
                    JobId = context.JobId.ToString(),
                    CompletedUtc = DateTimeOffset.UtcNow,
                    NeedsOwnerCheck = hit,
                    FaceCount = duplicates.FirstOrDefault(outcome => outcome.Path == image)?.FaceCount,
                    IdentityVerdict = identity?.GetValueOrDefault(image)?.Verdict,
                    IdentityScore = identity?.GetValueOrDefault(image)?.Score,
                    Checkpoint = request.Parameters.GetValueOrDefault(WorkerParameters.Checkpoint),
                });

            // This final report lists the images as Checkpoints. Its message reads "Made one
            // picture." for exactly one image and "Made N pictures." otherwise, zero included.
            context.Report(new JobProgress
            {
                Phase = "render",
                Percent = 100,
                Done = true,
                Message = images.Count == 1 ? "Made one picture." : $"Made {images.Count} pictures.",
                Checkpoints = images,
                NeedsOwnerCheck = hit,
                MarkBadge = hit ? DuplicateFacePolicy.OwnerNotice : null,
                FaceCounts = duplicates.Count == 0 ? null : duplicates.ToDictionary(outcome => outcome.Path, outcome => outcome.FaceCount),
                IdentityOutcomes = identity,
                LogLines = tail.ToArray(),
            });
        }
        finally
        {
            // The manifest and both batch files are deleted whether the render succeeded, failed
            // or was cancelled; TryDelete is used for files that may never have been written.
            foreach (var file in new[] { manifest, stem + ".prompts.txt", stem + ".outdirs.txt" })
                WorkerBackendScript.TryDelete(file);
        }
    }

    /// <summary>
    /// How closely each picture shows the likeness, scored against the photographs its project trained
    /// on; null when there is no scorer, no checkpoint or no project beside it.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, FrameIdentityOutcome>?> ScoreAsync(
        JobRequest request, IReadOnlyList<string> images, CancellationToken cancellationToken)
    {
        // Scoring is skipped, and null returned, when there is no scorer or there are no images.
        if (_identity is null || images.Count == 0)
            return null;
        // Only the first checkpoint line is used to find the reference photographs.
        var checkpoint = ScriptRenderCommandFactory.Split(request.Parameters.GetValueOrDefault(WorkerParameters.Checkpoint)).FirstOrDefault();
        var references = checkpoint is null ? [] : ReferencesBeside(checkpoint);
        if (references.Count == 0)
            return null;
        var outcomes = await _identity.ScoreManyAsync(images, references, cancellationToken).ConfigureAwait(false);
        // Outcomes are paired with images by position. If the scorer returns fewer outcomes than
        // images, the remaining images get FrameIdentityOutcome.For(null).
        return images.Select((image, i) => (image, outcome: i < outcomes.Count ? outcomes[i] : null))
            .ToDictionary(pair => pair.image, pair => FrameIdentityOutcome.For(pair.outcome), StringComparer.Ordinal);
    }

    /// <summary>The photographs a likeness trained on: the included images of the project document
    /// in the checkpoint's folder or one of the two above it.</summary>
    internal static IReadOnlyList<string> ReferencesBeside(string checkpoint)
    {
        try
        {
            // The search starts from the checkpoint's own folder, after the path is made absolute.
            var folder = Path.GetDirectoryName(Path.GetFullPath(checkpoint));
            // At most three folders are checked: the checkpoint's own folder, its parent and its
            // grandparent. For /a/b/c/x.safetensors that is /a/b/c, then /a/b, then /a. The loop
            // stops early at the root, where the folder becomes null.
            for (var level = 0; level < 3 && !string.IsNullOrEmpty(folder); level++, folder = Path.GetDirectoryName(folder))
            {
                var document = Path.Combine(folder, "project.calletec.json");
                // The first project document found is used even when none of its images qualify;
                // only included images that still exist on disk are returned.
                if (File.Exists(document))
                    return Calletec.Core.Project.LikenessProject.FromJson(File.ReadAllText(document)).Images
                        .Where(image => image.Include && File.Exists(image.Path))
                        .Select(image => image.Path)
                        .ToArray();
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
        }

        // An empty list means no document was found or it could not be read or parsed; the listed
        // exceptions are caught and ignored.
        return [];
    }

    /// <summary>The images the child listed as written, and that are on disk.</summary>
    internal static IReadOnlyList<string> ReadManifest(string manifest)
    {
        try
        {
            // A missing manifest throws FileNotFoundException, which is an IOException, so it
            // falls into the catch and yields an empty list.
            using var document = JsonDocument.Parse(File.ReadAllText(manifest));
            // Entries with no "path", an empty path, or a path that is no longer on disk are
            // dropped. A non-string path, or a root that is not an array, throws
            // InvalidOperationException.
            return document.RootElement.EnumerateArray()
                .Select(item => item.TryGetProperty("path", out var path) ? path.GetString() : null)
                .Where(path => path is { Length: > 0 } && File.Exists(path))
                .Select(path => path!)
                .ToArray();
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            // An empty list here lets ThrowIfFailed and the later steps see zero images instead of
            // an exception.
            return [];
        }
    }
}
