/*
 * Ships a job's training set and later removes it. RemoveAsync takes the parameters of the request
 * that ShipAsync returned, so those must be kept. ShipAsync's progress sink is required.
 */
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Transfer;

public interface ITrainingSetShipper
{
    /// <summary>Ships the assembled training set, returning the request carrying every asset at its remote path.</summary>
    Task<JobRequest> ShipAsync(JobRequest request, IProgress<JobProgress> progress, CancellationToken cancellationToken = default);

    /// <summary>Removes the remote training set named by the parameters returned from <see cref="ShipAsync"/>, whether or not the job ran.</summary>
    Task<bool> RemoveAsync(IReadOnlyDictionary<string, string> parameters, CancellationToken cancellationToken = default);
}
