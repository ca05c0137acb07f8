/*
 * Runs NVIDIA's device tool for the two CSV queries NvidiaSmiParser reads: the card list and the
 * utilisation rows. The tool is taken from PATH (a stand-in placed first on PATH answers the same
 * way). A missing tool, a failed start, a non-zero exit and a tool that outlives its deadline each
 * come back as their own outcome; nothing here throws for them.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Each query starts a new process, and the only state shared between calls is the executable and
/// the deadline fixed at construction, so concurrent queries do not affect one another.
/// </summary>
public sealed class NvidiaSmiShim : INvidiaSmiShim
{
    /// <summary>
    /// The deadline the parameterless constructor gives each run, measured from when the tool has
    /// started.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);

    private readonly string _executable;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// The bare tool name is resolved by the process start through PATH, so whichever nvidia-smi
    /// comes first on PATH is run.
    /// </summary>
    public NvidiaSmiShim()
        : this("nvidia-smi", DefaultTimeout)
    {
    }

    public NvidiaSmiShim(string executable, TimeSpan timeout)
    {
        // A null executable throws ArgumentNullException, and an empty or whitespace one throws
        // ArgumentException. The timeout is not checked here; a negative value other than infinite
        // makes CancelAfter throw when a query runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        _executable = executable;
        _timeout = timeout;
    }

    public Task<NvidiaSmiResult> QueryAsync(CancellationToken cancellationToken = default)
        => RunAsync(NvidiaSmiParser.CardQuery, cancellationToken);

    public Task<NvidiaSmiResult> QueryUtilizationAsync(CancellationToken cancellationToken = default)
        => RunAsync(NvidiaSmiParser.UtilizationQuery, cancellationToken);

    /// <summary>
    /// Both public queries go through here and differ only in the field list placed after
    /// --query-gpu=.
    /// </summary>
    private async Task<NvidiaSmiResult> RunAsync(string fields, CancellationToken cancellationToken)
    {
        // On any other platform it returns NotOnThisPlatform with no exit code and empty streams,
        // without starting a process.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsWindows())
            return new NvidiaSmiResult(NvidiaSmiOutcome.NotOnThisPlatform, null, string.Empty, string.Empty);

        // UseShellExecute must be false for the streams to be redirected; CreateNoWindow stops a
        // console window from opening on Windows.
        var start = new ProcessStartInfo(_executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each entry as a single argument, so the comma-separated field list
        // reaches the tool whole and needs no quoting.
        start.ArgumentList.Add("--query-gpu=" + fields);
        start.ArgumentList.Add("--format=csv,noheader,nounits");

        Process process;
        try
        {
            // Process.Start throws Win32Exception when the executable cannot be found or launched,
            // which maps to NotFound. A null return is rethrown as InvalidOperationException so
            // that it ends in the Failed branch.
            process = Process.Start(start)
                ?? throw new InvalidOperationException("nvidia-smi did not start.");
        }
        catch (Win32Exception ex)
        {
            return new NvidiaSmiResult(NvidiaSmiOutcome.NotFound, null, string.Empty, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return new NvidiaSmiResult(NvidiaSmiOutcome.Failed, null, string.Empty, ex.Message);
        }

        using (process)
        {
            // Both streams begin reading before the wait for exit. This stops the tool from
            // stalling on a full pipe. The reads use the caller's token, not the deadline.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            // The linked source ends the wait on either the caller's cancellation or the deadline.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(_timeout);
            try
            {
                // The filter lets a caller's cancellation propagate as OperationCanceledException.
                // Only the deadline firing becomes TimedOut, after the process tree is killed. An
                // InvalidOperationException from Kill is swallowed so that a tool that exits right
                // at the deadline still reads as TimedOut.
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return new NvidiaSmiResult(NvidiaSmiOutcome.TimedOut, null, string.Empty, string.Empty);
            }

            // A non-zero exit reads as Failed but keeps the exit code and both streams, so the
            // caller can still read the error text.
            var stdout = await output.ConfigureAwait(false);
            var stderr = await error.ConfigureAwait(false);
            return new NvidiaSmiResult(
                process.ExitCode == 0 ? NvidiaSmiOutcome.Answered : NvidiaSmiOutcome.Failed,
                process.ExitCode,
                stdout,
                stderr);
        }
    }
}
