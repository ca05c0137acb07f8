/*
 * The job surface served over the worker's pipe and implemented locally, by the rented backends
 * and by the routing wrapper. StreamJsonRpc's generator writes the client proxy from the contract
 * attribute, and PolyType's generator the method shapes it rests on.
 */
using Calletec.Infrastructure.Jobs;
using PolyType;
using StreamJsonRpc;

namespace Calletec.Infrastructure.Transport;

[JsonRpcContract, GenerateShape(IncludeMethods = MethodShapeFlags.PublicInstance)]
public partial interface IJobApi
{
    Task<JobId> SubmitAsync(JobRequest request, CancellationToken cancellationToken = default);

    Task<JobSnapshot?> GetStatusAsync(JobId id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<JobSnapshot>> ListAsync(CancellationToken cancellationToken = default);

    IAsyncEnumerable<JobProgress> WatchProgressAsync(JobId id, CancellationToken cancellationToken = default);

    Task<bool> CancelAsync(JobId id, CancellationToken cancellationToken = default);

    Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default);

    Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default);
}

/// <summary>The worker's own lifetime, daemon-wide: asked to retire, it answers whether it will.</summary>
[JsonRpcContract, GenerateShape(IncludeMethods = MethodShapeFlags.PublicInstance)]
public partial interface IWorkerLifetime
{
    Task<bool> RetireAsync(CancellationToken cancellationToken = default);
}

/// <summary>Which daemon a connection reached: the full path of its lock file.</summary>
[JsonRpcContract, GenerateShape(IncludeMethods = MethodShapeFlags.PublicInstance)]
public partial interface IJobServerIdentity
{
    Task<string> LockPathAsync(CancellationToken cancellationToken = default);
}
