/*
 * The app's way to the worker for long work: submit a job to the worker of the current folder,
 * starting one when none serves, and classify a job already known from an earlier visit.
 */
using Calletec.Infrastructure.Jobs;

namespace Calletec.Worker.Client;

public interface IWorkerLaunchOrAttach
{
    Task<JobId> BeginPassageAsync(JobRequest request, CancellationToken cancellationToken);

    /// <summary>As above; <paramref name="shipping"/> hears progress of any shipping before submission.</summary>
    Task<JobId> BeginPassageAsync(JobRequest request, IProgress<JobProgress>? shipping, CancellationToken cancellationToken);

    Task<ReAttachResult> ClassifyAsync(JobId job, CancellationToken cancellationToken);
}
