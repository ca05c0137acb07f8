namespace Calletec.Infrastructure.Processes;

/// <summary>
/// Boundary for launching Python so renderer tests do not depend on the real interpreter.
/// Intermediate status is one <see cref="ProgressUpdate"/>; each complete line is also
/// delivered read-only on its own channel for a live log.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// progress, onOutput and cancellationToken all default, so a caller that wants only the final
    /// ProcessResult can pass the spec alone.
    /// </summary>
    Task<ProcessResult> RunAsync(
        ProcessSpec spec,
        IProgress<ProgressUpdate>? progress = null,
        Action<ProcessOutputLine>? onOutput = null,
        CancellationToken cancellationToken = default);
}
