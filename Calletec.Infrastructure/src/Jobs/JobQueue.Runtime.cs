/*
 * Declares the three job contracts and has JobRuntime, a background service, implement all of
 * them. IJobQueue takes job requests and cancellations, IJobCatalog reads and prunes snapshot
 * history, and IJobSnapshots exposes an event that carries changed snapshots. The internal Queue,
 * Catalog and Snapshots properties each return the runtime itself under one interface, and the job
 * module registers the services through these properties.
 */
using Microsoft.Extensions.Hosting;

namespace Calletec.Infrastructure.Jobs;

public interface IJobQueue
{
    ValueTask<Result<JobId>> SubmitAsync(JobRequest request, CancellationToken token = default);
    ValueTask<Result<JobSnapshot>> RunAsync(JobRequest request, CancellationToken token = default);
    ValueTask<bool> CancelAsync(JobId id, CancellationToken token = default);
}

public interface IJobCatalog
{
    ValueTask<IReadOnlyList<JobSnapshot>> HistoryAsync(string? after);
    ValueTask<bool> RemoveFromHistoryAsync(JobId id, CancellationToken token = default);
    ValueTask<IReadOnlyList<JobSnapshot>> ClearHistoryAsync(CancellationToken token = default);
}

public interface IJobSnapshots
{
    event Action<JobSnapshot> JobChanged;
}

public sealed partial class JobRuntime : BackgroundService, IJobQueue, IJobCatalog, IJobSnapshots
{
    internal IJobQueue Queue => this;
    internal IJobCatalog Catalog => this;
    internal IJobSnapshots Snapshots => this;
}
