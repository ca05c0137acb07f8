/*
 * Runs a batch of source frames through an external grade script and turns its reply into exactly
 * one result row per requested frame, in request order. The interface fixes the contract, and the
 * backend grader does the work: it finds the script, writes the source paths to a temporary list
 * file, starts the interpreter with the look name, an out-file path and an environment carrying
 * the mark decision, then reads a JSON array back. Known I/O, JSON and process failures become
 * rows with Ok false rather than exceptions. Each row's graded path is always computed from the
 * look, never taken from the script.
 */
using System.ComponentModel;
using System.Text.Json;
using Calletec.Core.Common;
using Calletec.Core.Rendering;
using Calletec.Infrastructure.OutputMark;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;

namespace DradeDor.Sections.Scenes;

/// <summary>
/// What one row of a <see cref="ISceneGrader.GradeAsync"/> call came back with. Never thrown per row: a frame
/// that could not be graded says so here, with a reason, and the rest of the batch still answers.
/// </summary>
public sealed record SceneGradeResult(string SourcePath, string GradedPath, bool Ok, string Error);

/// <summary>
/// Derives a Scenes library look from the source bytes: writes <see cref="SceneLook.GradedPath"/> side by side,
/// marked where the selected mark policy permits, and leaves the source byte-identical. A contract
/// boundary so the page's behaviour is tested against a recording double, exactly like
/// <see cref="ISceneAnalyzer"/> and <see cref="Plan.IPlanReviewer"/>.
/// </summary>
public interface ISceneGrader
{
    /// <summary>
    /// Whether the grade script can be found on this machine.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// The grader cannot return None. None is not a graded copy (the source bytes exist already); callers take the
    /// <see cref="SceneLook.IsNone"/> branch before they call here.
    /// </summary>
    Task<IReadOnlyList<SceneGradeResult>> GradeAsync(
        IReadOnlyList<string> sourcePaths,
        SceneLook look,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// With the mark decided for this run: true marked, false the explicit unmarked choice. By default the
    /// decision is ignored and the plain grade runs.
    /// </summary>
    public Task<IReadOnlyList<SceneGradeResult>> GradeAsync(
        IReadOnlyList<string> sourcePaths,
        SceneLook look,
        bool mark,
        CancellationToken cancellationToken = default)
        => GradeAsync(sourcePaths, look, cancellationToken);
}

/// <summary>
/// Where a graded frame lands, as the look names it.
/// </summary>
public static class SceneGradedPath
{
    /// <summary>
    /// The expected location of a graded copy; both the failure rows and the check against the
    /// script's own record use this single answer, so they always agree on the path.
    /// </summary>
    public static string For(string sourcePath, SceneLook look)
    {
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(look);
        return look.GradedPath(sourcePath);
    }
}

/// <summary>
/// The grader: one run of the backend's grade script. The app authors nothing about how a buffer is sampled
/// or written; the backend does, and this class only names what to use and reads back what happened.
/// </summary>
public sealed class BackendSceneGrader : ISceneGrader
{
    /// <summary>
    /// The script name on the backend. A missing script is the page's finding, not this class's failure.
    /// </summary>
    public const string ScriptName = "grade_frames.py";

    // A batch of large frames on a weak mini PC is minutes. A grade that has not returned by now is a stall.
    private static readonly TimeSpan GradeDeadline = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Each dependency is held as a factory and called on every use, so a grade run sees whatever
    /// the factory returns at that moment rather than a value captured at construction.
    /// </summary>
    private readonly Func<IProcessRunner> _processRunner;
    private readonly Func<IPythonRuntime> _runtime;
    private readonly Func<PipelineOptions> _options;
    /// <summary>
    /// May yield null; the null flows into the environment builder unchanged.
    /// </summary>
    private readonly Func<IOutputMarkProfile?> _outputMark;
    private readonly Func<Calletec.Infrastructure.Journal.IAppDataPaths?> _paths;

    /// <summary>
    /// Late-bound: every access resolves the value at that time.
    /// </summary>
    public BackendSceneGrader(
        Func<IProcessRunner> processRunner,
        Func<IPythonRuntime> runtime,
        Func<PipelineOptions> options,
        Func<IOutputMarkProfile?>? outputMark = null,
        Func<Calletec.Infrastructure.Journal.IAppDataPaths?>? paths = null)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(options);
        _processRunner = processRunner;
        _runtime = runtime;
        _options = options;
        // Missing optional factories become factories that return null, so later calls never need
        // a null check on the delegate itself.
        _outputMark = outputMark ?? (() => null);
        _paths = paths ?? (() => null);
    }

    /// <summary>
    /// The direct form: a pre-constructed runner/runtime/options value is not a harmless platform read.
    /// </summary>
    public BackendSceneGrader(
        IProcessRunner processRunner,
        IPythonRuntime runtime,
        PipelineOptions options)
        : this(() => processRunner, () => runtime, () => options)
    {
        // The chained constructor only sees non-null lambdas wrapping these arguments, so these
        // checks are the ones that actually reject a null runner, runtime or options value.
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(options);
    }

    /// <summary>
    /// Runs the full script search, so reading this property can trigger the copy-out of bundled
    /// scripts when the script is not found beside the backend directory.
    /// </summary>
    public bool IsAvailable => ResolveScript(out _, out _) is not null;

    /// <summary>
    /// A null mark means no decision was made, so the environment is passed through untouched.
    /// </summary>
    public Task<IReadOnlyList<SceneGradeResult>> GradeAsync(
        IReadOnlyList<string> sourcePaths,
        SceneLook look,
        CancellationToken cancellationToken = default)
        => GradeAsync(sourcePaths, look, mark: null, cancellationToken);

    /// <summary>
    /// The bool is widened to bool? so the shared path can tell an explicit false apart from no
    /// decision at all.
    /// </summary>
    public Task<IReadOnlyList<SceneGradeResult>> GradeAsync(
        IReadOnlyList<string> sourcePaths,
        SceneLook look,
        bool mark,
        CancellationToken cancellationToken = default)
        => GradeAsync(sourcePaths, look, (bool?)mark, cancellationToken);

    private async Task<IReadOnlyList<SceneGradeResult>> GradeAsync(
        IReadOnlyList<string> sourcePaths,
        SceneLook look,
        bool? mark,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        ArgumentNullException.ThrowIfNull(look);
        // Argument faults still throw; only faults after this point are reported per row.
        if (look.IsNone)
        {
            throw new ArgumentException("None derives nothing; there is no copy to write.", nameof(look));
        }
        // An empty batch returns before any script search, temp file or process, so it succeeds
        // even where the script is absent.
        if (sourcePaths.Count == 0)
        {
            return [];
        }
        var script = ResolveScript(out var processRunner, out var runtime);
        // The runner and runtime are taken from the same resolution as the script, so the process
        // runs on the very instances that located it.
        if (script is null || processRunner is null || runtime is null)
        {
            return Refused(sourcePaths, look, "the grade script is not on this machine");
        }

        // The source paths travel by file, not by argv: a Windows command line is capped near 32K and a batch is
        // uncapped, and stderr already drains on another thread behind a 64 KB pipe, so the hazard is memory and
        // the length limit, not a hung wait. Stdout stays free for weightsLabel.v1; this is a file, not an env var.
        // Both transient files are deleted in the finally, on every path out.
        var outPath = Path.Combine(Path.GetTempPath(), $"calletec-grade-{Guid.NewGuid():N}.json");
        var listPath = Path.Combine(Path.GetTempPath(), $"calletec-grade-{Guid.NewGuid():N}.txt");
        try
        {
            // One source path per line, written before the process starts. A cancellation here is
            // not in the catch filter, so it propagates to the caller while the finally still
            // removes both files.
            await File.WriteAllLinesAsync(listPath, sourcePaths, cancellationToken).ConfigureAwait(false);
            // The same runtime component whose scripts directory the search may have used also
            // supplies the interpreter and base environment.
            var resolved = runtime.Resolve(RuntimeComponent.Backend);
            var spec = new ProcessSpec
            {
                FileName = resolved.InterpreterPath,
                Arguments =
                [
                    script,
                    "--list-file",
                    listPath,
                    "--look",
                    look.Name,
                    "--out",
                    outPath,
                    // Per-frame heartbeat on stderr: the indeterminate bar and the "frame i of n" label
                    // read it. Stdout stays free for the weightsLabel.v1 envelope.
                    "--progress",
                ],
                Environment = MarkedAs(
                    OutputMarkEnvironment.For(
                        resolved.EnvironmentVariables,
                        _outputMark(),
                        _paths()),
                    mark),
                Deadline = GradeDeadline,
            };

            // The spec's deadline is handed to the runner; a run that exceeds it comes back marked
            // TimedOut rather than throwing.
            var result = await processRunner.RunAsync(spec, cancellationToken: cancellationToken).ConfigureAwait(false);
            // A zero exit is not enough on its own: without the out file there is nothing to read,
            // so the whole batch is refused.
            if (result.Cancelled || result.TimedOut || result.ExitCode != 0 || !File.Exists(outPath))
            {
                // Cancelled wins over timed out, which wins over the exit code. A zero exit with
                // no out file reaches the last branch, so the reason reads "the grade script
                // exited 0".
                var reason = result.Cancelled
                    ? "the grade was stopped"
                    : result.TimedOut
                        ? "the grade did not finish in time"
                        : $"the grade script exited {result.ExitCode}";
                return Refused(sourcePaths, look, reason);
            }

            // One JSON array in the out file, in source order.
            await using var json = File.OpenRead(outPath);
            // A JSON null literal yields a null list, which the projection treats as no records.
            var records = await DeserializeAsync(json, cancellationToken).ConfigureAwait(false);
            return Project(sourcePaths, look, records);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or Win32Exception or PlatformNotSupportedException)
        {
            // The exception message becomes the reason on every row of the batch.
            return Refused(sourcePaths, look, ex.Message);
        }
        finally
        {
            // Runs on every exit, including returns from inside the try and exceptions the filter
            // lets pass.
            TryDelete(outPath);
            TryDelete(listPath);
        }
    }

    /// <summary>
    /// Returns the script path, or null when any dependency is null, neither location holds the
    /// script, or a listed exception occurs; the out parameters hold whatever was resolved before
    /// the exit.
    /// </summary>
    private string? ResolveScript(out IProcessRunner? processRunner, out IPythonRuntime? runtime)
    {
        processRunner = null;
        runtime = null;
        try
        {
            var options = _options();
            processRunner = _processRunner();
            runtime = _runtime();
            if (options is null || processRunner is null || runtime is null)
            {
                return null;
            }
            // The backend directory is checked first, so a script placed there always wins over
            // the managed copy.
            var beside = Path.Combine(options.BackendDirectory, ScriptName);
            if (File.Exists(beside))
            {
                return beside;
            }
            // Bundled scripts are copied out at first use, then executed from disk.
            runtime.EnsureBackendScripts();
            // An empty or null scripts directory skips this location rather than combining a
            // relative path.
            var managed = runtime.Resolve(RuntimeComponent.Backend).ScriptsDirectory;
            if (!string.IsNullOrEmpty(managed))
            {
                var beneath = Path.Combine(managed, ScriptName);
                if (File.Exists(beneath))
                {
                    return beneath;
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or Win32Exception or PlatformNotSupportedException)
        {
            // A failure while copying out or resolving counts as the script being absent, so both
            // IsAvailable and GradeAsync report it rather than throw.
            return null;
        }
    }

    /// <summary>
    /// Builds the process environment for the mark decision: null returns the input unchanged; true
    /// sets the mark variable to "1"; false sets it to an empty string and also blanks the second
    /// variable.
    /// </summary>
    private static IReadOnlyDictionary<string, string> MarkedAs(
        IReadOnlyDictionary<string, string> environment,
        bool? mark)
    {
        if (mark is not { } marked)
        {
            return environment;
        }
        // A new dictionary is built, so the environment passed in is never modified.
        var values = new Dictionary<string, string>(environment, StringComparer.Ordinal)
        {
            ["CALLETEC_MARK_OUTPUT"] = marked ? "1" : string.Empty,
        };
        if (!marked)
        {
            values["CALLETEC_SIGN_UP_COUNTRY"] = string.Empty;
        }
        return values;
    }

    /// <summary>
    /// Gives every requested frame the same failure reason and its look-derived graded path,
    /// keeping the one-row-per-request rule even when nothing ran.
    /// </summary>
    private static List<SceneGradeResult> Refused(
        IReadOnlyList<string> sourcePaths, SceneLook look, string reason)
    {
        var results = new List<SceneGradeResult>(sourcePaths.Count);
        foreach (var path in sourcePaths)
        {
            results.Add(new SceneGradeResult(path, SceneGradedPath.For(path, look), false, reason));
        }
        return results;
    }

    /// <summary>
    /// Joins the script's records to the requested paths by exact ordinal match, so a record whose
    /// path differs only in case or separators counts as no answer. For example, with sources a.jpg
    /// and b.jpg and a single good record for a.jpg whose copy exists, the rows come back as a.jpg
    /// Ok and b.jpg "no answer".
    /// </summary>
    private static List<SceneGradeResult> Project(
        IReadOnlyList<string> sourcePaths, SceneLook look, List<ScriptRecord>? records)
    {
        var byPath = new Dictionary<string, ScriptRecord>(StringComparer.Ordinal);
        foreach (var record in records ?? [])
        {
            // Records with a null or empty path cannot be joined and are dropped.
            if (record.Path is { Length: > 0 } p)
            {
                // When the script repeats a path, the last record for it wins.
                byPath[p] = record;
            }
        }
        var results = new List<SceneGradeResult>(sourcePaths.Count);
        foreach (var path in sourcePaths)
        {
            // A source listed twice yields two rows, both drawn from the same record.
            var graded = SceneGradedPath.For(path, look);
            if (!byPath.TryGetValue(path, out var record))
            {
                results.Add(new SceneGradeResult(path, graded, false, "the grade script gave no answer for this frame"));
                continue;
            }
            // The script's own error text is kept when present, with a generic reason otherwise.
            if (!record.Ok)
            {
                results.Add(new SceneGradeResult(
                    path, graded, false, record.Error ?? "the grade script could not write the copy"));
                continue;
            }
            // The script's own record names GradedPath; a disagreement with the contract is a script fault.
            if (!string.Equals(record.GradedPath, graded, StringComparison.Ordinal))
            {
                // Reported as a failure even though the script said Ok, because callers rely on
                // the look-derived path.
                results.Add(new SceneGradeResult(
                    path, graded, false, "the grade script named a different file for this frame"));
                continue;
            }
            // OK on the script's word is still not trusted alone: the copy has to be on disk.
            var onDisk = File.Exists(graded);
            // The final Ok is the disk check alone; the script's word only gets the row this far.
            results.Add(new SceneGradeResult(
                path, graded, onDisk, onDisk ? null : "the graded copy is not on disk"));
        }
        return results;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Deleting a file that does not exist does not throw, so a run that never wrote the
            // out file still passes through cleanly.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A transient file already gone or briefly locked is not a grade fault.
        }
    }

    // The script's own wire shape; private, so the unreferenced members are trim-safe to live.
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage(
        "Trimming", "IL2026",
        Justification = "ScriptRecord is a private python-script wire shape; CalletecJson carries Core source generation for shared fields.")]
    private static async Task<List<ScriptRecord>?> DeserializeAsync(Stream json, CancellationToken cancellationToken)
        => await JsonSerializer.DeserializeAsync<List<ScriptRecord>>(
                json, CalletecJson.Options, cancellationToken)
            .ConfigureAwait(false);

    // Key order independent: Path joins against the asked-for path.
    private sealed record ScriptRecord
    {
        /// <summary>
        /// The join key against the requested source paths.
        /// </summary>
        public string? Path { get; init; }

        public bool Ok { get; init; }

        public string? Look { get; init; }

        /// <summary>
        /// Compared ordinally with the look-derived path; any difference fails the row.
        /// </summary>
        public string? GradedPath { get; init; }

        public bool Written { get; init; }

        /// <summary>
        /// Used as the row reason only when Ok is false.
        /// </summary>
        public string? Error { get; init; }
    }
}
