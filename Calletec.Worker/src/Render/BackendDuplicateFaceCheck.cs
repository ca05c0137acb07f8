/*
 * Checks rendered frames for a duplicated face by running the backend's check_duplicate_face.py:
 * the frames go as arguments, the child writes one record a frame, and each record becomes a
 * DuplicateFaceOutcome (a frame with more than one face is a hit). A script or interpreter that
 * can't be found, or a child that fails, leaves every frame skipped rather than failing the render.
 */
using System.Text.Json;
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;

namespace Calletec.Worker.Render;

public sealed class BackendDuplicateFaceCheck : IDuplicateFaceCheck
{
    public const string ScriptName = "check_duplicate_face.py";

    private readonly IProcessRunner _processRunner;
    private readonly Func<IPythonRuntime> _runtime;
    private readonly Func<PipelineOptions> _options;

    public BackendDuplicateFaceCheck(IProcessRunner processRunner, Func<IPythonRuntime> runtime, Func<PipelineOptions> options)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(options);
        _processRunner = processRunner;
        _runtime = runtime;
        _options = options;
    }

    public async Task<IReadOnlyList<DuplicateFaceOutcome>> InspectAsync(
        IReadOnlyList<string> framePaths,
        int attempt,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(framePaths);
        // An empty frame list returns an empty result straight away, without resolving the script
        // or starting a child.
        if (framePaths.Count == 0)
            return [];
        var runtime = _runtime();
        var options = _options();
        var script = WorkerBackendScript.ResolveScript(ScriptName, options, runtime);
        // When the script can't be resolved, every asked frame comes back as Skipped with this
        // reason, so the caller still gets one outcome per frame.
        if (script is null)
            return Skipped(framePaths, attempt, "the duplicate-face check is not on this machine");

        // The GUID in "N" format gives each call its own output file, so two checks running at
        // once never read each other's report; the finally block deletes it whatever happens.
        var outPath = Path.Combine(Path.GetTempPath(), $"calletec-duplicate-{Guid.NewGuid():N}.json");
        try
        {
            var environment = runtime.Resolve(RuntimeComponent.Backend);
            // Argument order: the script, then --frames followed by every frame path, then
            // --attempt as an invariant-culture number and --out with the temporary report path.
            var args = new List<string> { script, "--frames" };
            args.AddRange(framePaths);
            args.AddRange(["--attempt", attempt.ToString(System.Globalization.CultureInfo.InvariantCulture), "--out", outPath]);
            // The face model is passed only when the options name a non-empty path; otherwise the
            // child is left to its own choice.
            if (options.FaceModelPath is { Length: > 0 } face)
                args.AddRange(["--face-model", face]);
            var result = await _processRunner.RunAsync(new ProcessSpec
            {
                FileName = environment.InterpreterPath,
                Arguments = args,
                Environment = environment.EnvironmentVariables,
                Deadline = TimeSpan.FromMinutes(5),
            }, cancellationToken: cancellationToken).ConfigureAwait(false);
            // Cancellation is checked before the failure test, so a cancelled child goes through
            // ThrowIfCancelled instead of being reported as skipped frames.
            WorkerRunnerCommon.ThrowIfCancelled(result, cancellationToken);
            // A child that reports success but wrote no file is treated the same as a failed one,
            // and every frame is skipped.
            if (WorkerRunnerCommon.Failed(result) || !File.Exists(outPath))
                return Skipped(framePaths, attempt, "the duplicate-face check did not finish");
            return Read(File.ReadAllText(outPath), framePaths, attempt);
        }
        finally
        {
            WorkerBackendScript.TryDelete(outPath);
        }
    }

    /// <summary>The outcomes the child's records give, one per asked frame, in the asked order.</summary>
    internal static IReadOnlyList<DuplicateFaceOutcome> Read(string json, IReadOnlyList<string> framePaths, int attempt)
    {
        // Paths are matched ordinally, so a record's path must equal the asked frame exactly, case
        // included; a later record for the same path replaces an earlier one.
        var byPath = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // The root must be an array. Each kept record is cloned because the document, and every
        // element taken from it, is disposed when this method returns.
        using var document = JsonDocument.Parse(json);
        foreach (var record in document.RootElement.EnumerateArray())
            if (record.TryGetProperty("path", out var path) && path.GetString() is { } p)
                byPath[p] = record.Clone();

        return framePaths.Select(frame =>
        {
            // A frame is skipped when it has no record, its record has no "ok", or "ok" is false;
            // the reason is the record's "error" when present, else "no answer for this frame".
            if (!byPath.TryGetValue(frame, out var record) || !record.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                return new DuplicateFaceOutcome(frame, false, DuplicateFaceVerdict.Skipped, null, DuplicateFacePolicy.MeasuredThreshold, 0, attempt,
                    byPath.TryGetValue(frame, out var failed) && failed.TryGetProperty("error", out var error) ? error.GetString() : "no answer for this frame");
            // A missing faceCount reads as 0 faces, which is Allowed. With faceCount 2 the frame
            // is a Hit; with 1 it is Allowed.
            var faces = record.TryGetProperty("faceCount", out var count) ? count.GetInt32() : 0;
            var hit = faces > 1;
            return new DuplicateFaceOutcome(frame, hit, hit ? DuplicateFaceVerdict.Hit : DuplicateFaceVerdict.Allowed, null,
                DuplicateFacePolicy.MeasuredThreshold, faces, attempt, null);
        }).ToArray();
    }

    /// <summary>
    /// Builds the all-skipped answer: one Skipped outcome per frame, in the asked order, with zero
    /// faces and the shared reason.
    /// </summary>
    private static IReadOnlyList<DuplicateFaceOutcome> Skipped(IReadOnlyList<string> frames, int attempt, string why)
        => frames.Select(frame => new DuplicateFaceOutcome(frame, false, DuplicateFaceVerdict.Skipped, null,
            DuplicateFacePolicy.MeasuredThreshold, 0, attempt, why)).ToArray();
}
