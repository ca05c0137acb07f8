/*
 * Runs a Python script to make a background-free copy of one picture and turns the script's answer
 * into a SceneCutoutResult. Every dependency arrives as a factory that is called afresh on each
 * check, so Gap and CutOutAsync see a runtime, script or model that appears after construction.
 * CutOutAsync resolves the interpreter and script, then the staged model, writes the source path
 * to a temporary list file, runs the script under a deadline, reads a JSON array of per-path
 * records from a second temporary file, and confirms the named copy is on disk. Each expected
 * failure returns a refused result carrying the predicted path and a reason, and both temporary
 * files are deleted on every exit.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using DradeDor.Wizard;
using Calletec.Core.Common;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.OutputMark;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace DradeDor.Sections.Scenes;

/// <summary>
/// Cuts the figure out of the chosen picture into the backend's
/// <see cref="SceneCutoutPath"/> copy through the bundled
/// <c>cutout_frame.py</c> script.
///
/// The live subject mask (<c>person-mask-pphumanseg</c>) is a
/// continuous matte — one survivor of its three-model cutout comparison
/// — so the copy keeps the figure's real edges instead of
/// cutting a hard silhouette hole. The script stays on the python line, the
/// same line <c>LatentFrameGenerator</c> drives: no C#
/// re-implementation of the model, no oracle.
///
/// The source picture is never written.
/// </summary>
public sealed class BackendSceneCutout : ISceneCutout
{
    /// <summary>
    /// Looked up first in the configured backend directory, then in the runtime's scripts
    /// directory.
    /// </summary>
    public const string ScriptName = "cutout_frame.py";

    /// <summary>
    /// The pack artefact cuts the figure out. The live subject mask is a
    /// continuous matte: the combed dance
    /// copy's edges spread 10.00 px where the hard RVM matte's spread to
    /// 12.30, a halo the flood fill converted into speckle, not removed.
    /// rvm-mobilenetv3-fp32 leaves the RVM series column in place until a
    /// retirement decision, and no other registered model cuts the
    /// background now that person-mask-u2netp left the catalogue.
    /// </summary>
    public const string ModelArtifactId = "person-mask-pphumanseg";

    /// <summary>
    /// Handed to the process runner as the spec's deadline; a run that overruns it comes back
    /// TimedOut and is refused with "did not finish in time".
    /// </summary>
    private static readonly TimeSpan CutoutDeadline = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Each factory is called on every resolution rather than once, and a null answer from any of
    /// them counts as "not available on this machine" instead of an error.
    /// </summary>
    private readonly Func<IProcessRunner?> _processRunner;
    private readonly Func<IPythonRuntime?> _runtime;
    private readonly Func<PipelineOptions?> _options;
    private readonly Func<IStagedModelLocator?> _models;
    private readonly Func<IOutputMarkProfile?> _outputMark;
    private readonly Func<IAppDataPaths?> _paths;

    /// <summary>
    /// The first four factories are required; the output-mark and paths factories may be omitted.
    /// </summary>
    public BackendSceneCutout(
        Func<IProcessRunner?> processRunner,
        Func<IPythonRuntime?> runtime,
        Func<PipelineOptions?> options,
        Func<IStagedModelLocator?> models,
        Func<IOutputMarkProfile?>? outputMark = null,
        Func<IAppDataPaths?>? paths = null)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(models);

        _processRunner = processRunner;
        _runtime = runtime;
        _options = options;
        _models = models;
        // An omitted factory becomes one that answers null, so later code calls it without a null
        // check and OutputMarkEnvironment.For receives null.
        _outputMark = outputMark ?? (() => null);
        _paths = paths ?? (() => null);
    }

    /// <summary>
    /// Instant resolutions for a fixed process runner, runtime, options and
    /// model locator; a live run asks for new ones each time.
    /// </summary>
    public BackendSceneCutout(
        IProcessRunner processRunner,
        IPythonRuntime runtime,
        PipelineOptions options,
        IStagedModelLocator models)
        : this(
            () => processRunner,
            () => runtime,
            () => options,
            () => models)
    {
        // The chained constructor only checks the wrapping lambdas, which are never null, so these
        // checks are the ones that reject a null instance.
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(models);
    }

    /// <summary>
    /// Whether this machine could cut a figure out now, and the blocker when
    /// it cannot. Order mirrors <see cref="CutOutAsync"/>: a
    /// missing runtime or script answers <see cref="SceneCutoutGap.Script"/>
    /// first; a staged runtime with the model not downloaded answers
    /// <see cref="SceneCutoutGap.Model"/>.
    /// </summary>
    public SceneCutoutGap Gap =>
        ResolveScript(out _, out _) is null
            ? SceneCutoutGap.Script
            : ResolveModel() is null
                ? SceneCutoutGap.Model
                : SceneCutoutGap.None;

    /// <summary>
    /// Returns a result for every expected failure instead of throwing; only blank arguments,
    /// cancellation raised outside the process run, and exceptions outside the filtered types
    /// escape.
    /// </summary>
    public async Task<SceneCutoutResult> CutOutAsync(
        string sourcePath,
        string destinationDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);

        // Computed before any check so that every refusal, even one raised before the script runs,
        // still names the path the copy would have had.
        var predicted = SceneCutoutPath.For(sourcePath, destinationDirectory);

        var script = ResolveScript(out var processRunner, out var environment);
        // ResolveScript returns a script only after setting both outs, but all three are checked
        // so that a null can never reach the ProcessSpec below.
        if (script is null || processRunner is null || environment is null)
        {
            return Refused(sourcePath, predicted, "the backend runtime or the cutout script is not on this machine");
        }

        var model = ResolveModel();
        if (model is null)
        {
            return Refused(sourcePath, predicted, "the person-mask model is not downloaded");
        }

        // A private result file keeps the script's answer off stdout, where
        // a line of noise from anywhere in its process tree would corrupt it.
        var outPath = Path.Combine(
            Path.GetTempPath(),
            $"calletec-cutout-{Guid.NewGuid():N}.json");

        // The same device as the render lab's lab_model_compare.py: every
        // path crosses as argv, never inlined into the program text, and the
        // path list goes through a file both ends can name without quoting
        // (argv quoting differs between shells; a line is a line).
        var listPath = Path.Combine(
            Path.GetTempPath(),
            $"calletec-cutout-{Guid.NewGuid():N}.txt");
        // The temporary names exist before anything is written; the finally block deletes both
        // even when neither file was ever created.
        try
        {
            // The list holds exactly one line, the source path, which Project later matches
            // against each record's Path.
            await File.WriteAllLinesAsync(listPath, [sourcePath], cancellationToken).ConfigureAwait(false);

            // Every path travels as its own argument, and the process gets the runtime's
            // environment variables as combined by OutputMarkEnvironment.For.
            var spec = new ProcessSpec
            {
                FileName = environment.InterpreterPath,
                Arguments =
                [
                    script,
                    "--list-file", listPath,
                    "--out-dir", destinationDirectory,
                    "--model", model,
                    "--out", outPath,
                    "--progress",
                ],
                Environment =
                    OutputMarkEnvironment.For(environment.EnvironmentVariables, _outputMark(), _paths()),
                Deadline = CutoutDeadline,
            };
            var result = await processRunner.RunAsync(spec, null, null, cancellationToken).ConfigureAwait(false);

            // A clean exit that left no result file is refused too; the reason is chosen in order
            // cancelled, timed out, exit code, so that case reads "the cutout script exited 0".
            if (result.Cancelled || result.TimedOut || result.ExitCode != 0 || !File.Exists(outPath))
            {
                return Refused(
                    sourcePath,
                    predicted,
                    result.Cancelled ? "the cutout was stopped"
                    : result.TimedOut ? "the cutout did not finish in time"
                    : $"the cutout script exited {result.ExitCode}");
            }

            List<ScriptRecord>? records;
            // The result file is read and closed here, before the finally block deletes it.
            await using (var json = File.OpenRead(outPath))
            {
                records = await DeserializeAsync(json, cancellationToken).ConfigureAwait(false);
            }

            // A JSON null or an empty array reaches Project as no matching record and is refused
            // there.
            return Project(sourcePath, predicted, records);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            JsonException or InvalidOperationException or Win32Exception or PlatformNotSupportedException)
        {
            // The exception's message becomes the refusal reason, so a malformed result file, for
            // example, reports the JsonException text.
            return Refused(sourcePath, predicted, ex.Message);
        }
        finally
        {
            // Both deletes run whether the script succeeded, was refused or threw.
            TryDelete(outPath);
            TryDelete(listPath);
        }
    }

    /// <summary>
    /// Returns the script path, or null whenever the options, runner, runtime, interpreter or
    /// script is missing; both outs are cleared first, so any early return leaves them null.
    /// </summary>
    private string? ResolveScript(out IProcessRunner? processRunner, out ResolvedEnvironment? environment)
    {
        processRunner = null;
        environment = null;

        try
        {
            var options = _options();
            processRunner = _processRunner();
            var runtime = _runtime();
            if (options is null || processRunner is null || runtime is null)
            {
                return null;
            }

            // The interpreter must be a non-blank path that exists on disk; otherwise the answer
            // is the Script gap.
            var env = runtime.Resolve(RuntimeComponent.Backend);
            if (string.IsNullOrWhiteSpace(env.InterpreterPath) || !File.Exists(env.InterpreterPath))
            {
                return null;
            }

            environment = env;

            // The configured backend directory wins whenever it holds the script, and
            // EnsureBackendScripts is then never called.
            var script = Path.Combine(options.BackendDirectory, ScriptName);
            if (File.Exists(script))
            {
                return script;
            }

            // The backend sits on the pack shell now: the
            // runtime extracts the script out of it before a caller may run
            // it, whatever the configured backend directory says.
            runtime.EnsureBackendScripts();
            // The scripts directory comes from the environment resolved above; a null or empty
            // value skips the second lookup.
            if (!string.IsNullOrEmpty(env.ScriptsDirectory))
            {
                script = Path.Combine(env.ScriptsDirectory, ScriptName);
                if (File.Exists(script))
                {
                    return script;
                }
            }

            environment = null;
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidOperationException or Win32Exception or PlatformNotSupportedException)
        {
            // EnsureBackendScripts throws InvalidOperationException when the
            // pack carries no backend tree (a dev or source launch): the
            // configured tree is the only answer there, and finding nothing
            // is the Script gap, not a crash inside the availability query.
            return null;
        }
    }

    /// <summary>
    /// Returns the staged model's path, or null when there is no locator, the model is not staged,
    /// or the lookup throws one of the listed exceptions; the caller reports null as the Model gap.
    /// </summary>
    private string? ResolveModel()
    {
        try
        {
            return _models()?.PathIfStaged(ModelArtifactId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// FigureFound is null, never false, so the export side reports these refusals as a failed copy
    /// rather than as "no figure".
    /// </summary>
    private static SceneCutoutResult Refused(string sourcePath, string predicted, string reason)
        => new(sourcePath, predicted, false, FigureFound: null, reason);

    /// <summary>
    /// Turns the script's records into the result for the one requested source, trusting the
    /// script's claims only as far as the disk confirms them.
    /// </summary>
    private static SceneCutoutResult Project(
        string sourcePath,
        string predicted,
        List<ScriptRecord>? records)
    {
        // Matching is ordinal on the exact string that was written to the list file, so a script
        // that echoes a normalised or differently cased path gets no match and is refused.
        var record = records?.FirstOrDefault(candidate => string.Equals(candidate.Path, sourcePath, StringComparison.Ordinal));
        if (record is null)
        {
            return Refused(sourcePath, predicted, "the cutout script gave no answer for this frame");
        }

        // The script's FigureFound is kept even here, which lets a caller tell "no figure" (false)
        // apart from other failures.
        if (!record.Ok)
        {
            return new SceneCutoutResult(
                sourcePath,
                predicted,
                false,
                record.FigureFound,
                record.Error ?? "the cutout script could not write the copy");
        }

        // The script writes under the destination the request handed it; the
        // two ends must name the same file or the request is refused here.
        if (!string.Equals(record.CutoutPath, predicted, StringComparison.Ordinal))
        {
            // The predicted path and the script's path must be identical strings; for example, a
            // forward-slash versus backslash difference is refused.
            return Refused(sourcePath, predicted, "the cutout script named a different file for this frame");
        }

        // Ok is the script's claim; the file is the fact, so read
        // the written file back. A claimed copy that is not in
        // place reads as refused, so no surface ever shows a missing cutout.
        var written = File.Exists(predicted);
        // Ok in the result is true only when the script reported success, named the predicted
        // file, and that file exists now.
        return new SceneCutoutResult(
            sourcePath,
            predicted,
            written,
            record.FigureFound,
            written ? null : "the cutout is not on disk");
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, so this only absorbs lock and permission
    /// failures.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A stale scrap in the temp directory; the next run writes a new name.
        }
    }

    // One answer per requested path; property order is the script's fixed
    // schema, matched case-insensitively by System.Text.Json. The schema is
    // this file's own private contract with a file in scripts/latent/** — a
    // source tree the shared serializer registry (src/Core/Common) must not
    // be re-opened for. The
    // kebab artefact-id record shape that registry's generator rule guards is
    // what actually trips here: it is the shared pack manifest shape.
    // One Core source-generation context carrying both fields is
    // the remaining door, and the waiver retires with
    // it.
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification = "ScriptRecord is a private python-script wire shape; CalletecJson carries Core source generation for shared fields.")]
    private static async Task<List<ScriptRecord>> DeserializeAsync(
        Stream json,
        CancellationToken cancellationToken)
        => await global::System.Text.Json.JsonSerializer.DeserializeAsync<List<ScriptRecord>>(
            json,
            CalletecJson.Options,
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// One JSON object per requested path; FigureFound is nullable so a script that does not report
    /// it leaves null rather than false.
    /// </summary>
    private sealed record ScriptRecord
    {
        public string? Path { get; init; }

        public bool Ok { get; init; }

        public string? CutoutPath { get; init; }

        public bool Written { get; init; }

        public bool? FigureFound { get; init; }

        public string? Error { get; init; }
    }
}
