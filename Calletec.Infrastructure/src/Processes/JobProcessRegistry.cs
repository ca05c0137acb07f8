/*
 * Maps each job to its root process so the whole tree can be suspended or resumed by pid.
 * Registering again for a job replaces the earlier process. Pause and resume return false when the
 * job is unknown, its process has exited, or the WindowsProcessTree call fails.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Processes;

public sealed class JobProcessRegistry : IJobProcessRegistry
{
    private readonly ConcurrentDictionary<JobId, Process> _processes = new();

    public void Register(JobId jobId, Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        _processes[jobId] = process;
    }

    public void Unregister(JobId jobId) => _processes.TryRemove(jobId, out _);

    public bool TryPause(JobId jobId) => TryGetLivePid(jobId) is { } pid && WindowsProcessTree.SuspendTree(pid);

    public bool TryResume(JobId jobId) => TryGetLivePid(jobId) is { } pid && WindowsProcessTree.ResumeTree(pid);

    private int? TryGetLivePid(JobId jobId)
    {
        if (!_processes.TryGetValue(jobId, out var process))
        {
            return null;
        }

        try
        {
            // HasExited throws InvalidOperationException for a Process with nothing attached,
            // which counts as not live.
            return process.HasExited ? null : process.Id;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
