/*
 * The contract for running one uv invocation and what it returns. An invocation carries the
 * arguments, the child's environment, its working directory and the input files (requirement lists)
 * the runner writes before the tool starts. The runner itself lives with the host (a process
 * launcher); the runtime only plans invocations and reads their results.
 */
namespace Calletec.Runtime.Provisioning;

public interface IUvRunner
{
    /// <summary>Runs the invocation, reporting each output line to <paramref name="liveOutput"/> when given.</summary>
    Task<UvResult> RunAsync(
        UvInvocation invocation,
        IProgress<string>? liveOutput,
        CancellationToken cancellationToken = default);

    /// <summary>Runs the invocation without streaming its output.</summary>
    Task<UvResult> RunAsync(UvInvocation invocation, CancellationToken cancellationToken = default)
        => RunAsync(invocation, null, cancellationToken);
}

/// <summary>What one uv run left behind: its exit code and both streams.</summary>
public sealed record UvResult(int ExitCode, string StandardOutput, string StandardError)
{
    public bool Succeeded => ExitCode == 0;
}

/// <summary>One uv run: its arguments, the environment it runs under, where, and the files it reads.</summary>
public sealed record UvInvocation(
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string> Environment,
    string? WorkingDirectory = null)
{
    /// <summary>Files the runner writes before the run (for example a requirements list).</summary>
    public IReadOnlyList<UvInputFile> InputFiles { get; init; } = [];
}

/// <summary>A file an invocation needs on disk: where it goes and what it holds.</summary>
public sealed record UvInputFile(string Path, string Content);
