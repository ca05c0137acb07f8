/*
 * Seals a rendered image with the output mark by running the backend's mark_output.py over it in
 * place: the provenance note always, and the visible mark when the job asks for it. A seal that
 * fails fails the job, so no unmarked picture is reported as marked.
 */
using System.Globalization;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;

namespace Calletec.Worker.Render;

public sealed class BackendOutputMark
{
    public const string ScriptName = "mark_output.py";

    public const string CouldNotMarkSentence =
        "Calletec could not put its mark on that picture, so it was not kept. Try again.";

    private readonly IProcessRunner _processRunner;
    private readonly Func<IPythonRuntime> _runtime;
    private readonly Func<PipelineOptions> _options;

    public BackendOutputMark(IProcessRunner processRunner, Func<IPythonRuntime> runtime, Func<PipelineOptions> options)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(options);
        _processRunner = processRunner;
        _runtime = runtime;
        _options = options;
    }

    /// <summary>This mark as the render runner's seal.</summary>
    public OutputMarkSeal Seal => SealAsync;

    public async Task SealAsync(JobId job, string path, string country, bool mark, CancellationToken cancellationToken)
    {
        var runtime = _runtime();
        var script = WorkerBackendScript.ResolveScript(ScriptName, _options(), runtime)
            ?? throw new InvalidOperationException(CouldNotMarkSentence);
        var environment = runtime.Resolve(RuntimeComponent.Backend);
        var args = new List<string> { script, "--in", path, "--out", path, "--job", job.ToString(), "--country", country ?? string.Empty };
        if (mark)
            args.Add("--mark");
        var result = await _processRunner.RunAsync(new ProcessSpec
        {
            FileName = environment.InterpreterPath,
            Arguments = args,
            Environment = environment.EnvironmentVariables,
            Deadline = TimeSpan.FromMinutes(2),
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
        WorkerRunnerCommon.ThrowIfCancelled(result, cancellationToken);
        if (WorkerRunnerCommon.Failed(result))
        {
            WorkerBackendScript.TryDelete(path);
            throw new InvalidOperationException(CouldNotMarkSentence);
        }
    }
}
