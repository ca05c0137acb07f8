/*
 * Carries a run's exit code, cancel and timeout flags, output lines tagged by channel, any
 * output-reading fault, and progress counts.
 */
namespace Calletec.Infrastructure.Processes;

public sealed record ProcessResult(
    int ExitCode,
    bool Cancelled,
    IReadOnlyList<ProcessOutputLine> Output,
    bool TimedOut = false,
    Exception? OutputFault = null);

public sealed record ProgressUpdate(int Current, int Total, string Path)
{
    /// <summary>
    /// For example, 3 of 12 gives 25; a Total of zero or less yields 0 instead of dividing.
    /// </summary>
    public double Percent => Total <= 0 ? 0 : (double)Current / Total * 100d;
}

public sealed record ProcessOutputLine(OutputChannel Channel, string Text);
