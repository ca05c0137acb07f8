/*
 * Estimates the ages of the faces in photographs by running the backend's estimate_age.py: the
 * paths go through a list file, the child writes {"images": [{path, ok, error, faces: [{x, y,
 * width, height, age}]}]} to --out and, with --progress, one progress line a photograph. Each
 * image becomes a PhotoAgeReading; a photograph the child gave no answer for reads as unreadable.
 * A script that can't be found or a child that fails throws IOException: no estimate is made up.
 */
using System.Text.Json;
using Calletec.Core.Safeguards;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;

namespace Calletec.Worker.Safeguards;

public sealed class BackendPhotoAgeEstimator : IPhotoAgeEstimator
{
    public const string ScriptName = "estimate_age.py";

    private readonly IProcessRunner _processRunner;
    private readonly Func<IPythonRuntime> _runtime;
    private readonly Func<PipelineOptions> _options;

    public BackendPhotoAgeEstimator(IProcessRunner processRunner, Func<IPythonRuntime> runtime, Func<PipelineOptions> options)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(options);
        _processRunner = processRunner;
        _runtime = runtime;
        _options = options;
    }

    /// <summary>
    /// This overload reports no progress.
    /// </summary>
    public Task<PhotoAgeEstimate> EstimateAsync(IReadOnlyList<string> photographPaths, CancellationToken cancellationToken)
        => EstimateAsync(photographPaths, null, cancellationToken);

    public async Task<PhotoAgeEstimate> EstimateAsync(
        IReadOnlyList<string> photographPaths,
        IProgress<AgeScreenProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(photographPaths);
        // No photographs means an empty estimate, with no script lookup and no child.
        if (photographPaths.Count == 0)
            return new PhotoAgeEstimate([]);

        var runtime = _runtime();
        var options = _options();
        // Unlike the duplicate check, a missing script throws, so the caller never gets readings
        // that were not made.
        var script = WorkerBackendScript.ResolveScript(ScriptName, options, runtime)
            ?? throw new IOException("The age check is not on this machine.");

        // The list file and the report each get their own GUID-based name, and both are deleted in
        // the finally block.
        var listPath = Path.Combine(Path.GetTempPath(), $"calletec-age-{Guid.NewGuid():N}.txt");
        var outPath = Path.Combine(Path.GetTempPath(), $"calletec-age-{Guid.NewGuid():N}.json");
        try
        {
            // The list file holds one path per line, in the asked order.
            await File.WriteAllLinesAsync(listPath, photographPaths, cancellationToken).ConfigureAwait(false);
            var environment = runtime.Resolve(RuntimeComponent.Backend);
            var args = new List<string> { script, "--list-file", listPath, "--out", outPath, "--progress" };
            if (options.AgeModelPath is { Length: > 0 } model)
                args.AddRange(["--model", model]);
            if (options.FaceModelPath is { Length: > 0 } face)
                args.AddRange(["--face-model", face]);
            // The deadline grows with the batch: 5 minutes plus 5 seconds per photograph, so 60
            // photographs get 10 minutes.
            var result = await _processRunner.RunAsync(new ProcessSpec
            {
                FileName = environment.InterpreterPath,
                Arguments = args,
                Environment = environment.EnvironmentVariables,
                Deadline = TimeSpan.FromMinutes(5) + TimeSpan.FromSeconds(5 * photographPaths.Count),
            }, progress is null ? null : new Progress<ProgressUpdate>(update =>
                progress.Report(new AgeScreenProgress(update.Current, photographPaths.Count))),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            WorkerRunnerCommon.ThrowIfCancelled(result, cancellationToken);
            // A run that succeeds but leaves no report file is treated as failed.
            if (WorkerRunnerCommon.Failed(result) || !File.Exists(outPath))
                throw new IOException("The age check did not finish.");
            return new PhotoAgeEstimate(Read(await File.ReadAllTextAsync(outPath, cancellationToken).ConfigureAwait(false), photographPaths));
        }
        finally
        {
            WorkerBackendScript.TryDelete(listPath);
            WorkerBackendScript.TryDelete(outPath);
        }
    }

    /// <summary>The readings the child's report gives, one per asked photograph, in the asked order.</summary>
    internal static IReadOnlyList<PhotoAgeReading> Read(string json, IReadOnlyList<string> photographPaths)
    {
        var byPath = new Dictionary<string, PhotoAgeReading>(StringComparer.Ordinal);
        using var document = JsonDocument.Parse(json);
        // A report with no "images" array leaves every photograph unanswered.
        if (document.RootElement.TryGetProperty("images", out var images) && images.ValueKind == JsonValueKind.Array)
        {
            foreach (var image in images.EnumerateArray())
            {
                // Records without a string path are ignored.
                if (!image.TryGetProperty("path", out var path) || path.GetString() is not { } p)
                    continue;
                // Only a JSON true counts as ok, and only a JSON string counts as an error.
                var ok = image.TryGetProperty("ok", out var okValue) && okValue.ValueKind == JsonValueKind.True;
                var error = image.TryGetProperty("error", out var errorValue) && errorValue.ValueKind == JsonValueKind.String
                    ? errorValue.GetString()
                    : null;
                var faces = new List<FaceAgeReading>();
                if (image.TryGetProperty("faces", out var faceList) && faceList.ValueKind == JsonValueKind.Array)
                {
                    foreach (var face in faceList.EnumerateArray())
                    {
                        // Box values are rounded to whole numbers; a missing or non-numeric age
                        // becomes NaN instead of a made-up number.
                        faces.Add(new FaceAgeReading(
                            Int(face, "x"), Int(face, "y"), Int(face, "width"), Int(face, "height"),
                            face.TryGetProperty("age", out var age) && age.ValueKind == JsonValueKind.Number ? age.GetDouble() : double.NaN));
                    }
                }
                // An explicit faceCount is preferred; without one, the number of listed faces is
                // used.
                var faceCount = image.TryGetProperty("faceCount", out var count) && count.ValueKind == JsonValueKind.Number
                    ? count.GetInt32()
                    : faces.Count;
                // A later record for the same path replaces an earlier one.
                byPath[p] = new PhotoAgeReading(p, ok, error, faceCount, faces);
            }
        }

        // The readings come back in the asked order. A photograph with no record reads as not ok,
        // with zero faces.
        return photographPaths
            .Select(path => byPath.TryGetValue(path, out var reading)
                ? reading
                : new PhotoAgeReading(path, false, "no answer for this photograph", 0, []))
            .ToArray();
    }

    /// <summary>
    /// Rounds half away from zero, so 12.5 gives 13 and -2.5 gives -3; a missing or non-numeric
    /// value gives 0.
    /// </summary>
    private static int Int(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? (int)Math.Round(value.GetDouble(), MidpointRounding.AwayFromZero)
            : 0;
}
