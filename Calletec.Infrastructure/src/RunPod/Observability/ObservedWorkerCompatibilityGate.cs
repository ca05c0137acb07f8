/*
 * Keeps the latest observed worker fleet and judges job submissions against it. A listing is
 * reduced to the endpoint version plus each worker's id, stale flag and version, then swapped in
 * whole under the lock. Evaluation asks the policy whether the job kind needs a current worker,
 * reads the fleet once, and hands both to WorkerCompatibilityRule.Evaluate; before any observation
 * it sees the unobserved fleet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Calletec.Core.Workers;

namespace Calletec.Infrastructure.RunPod.Observability;

/// <summary>
/// Holds the last-observed worker fleet versions and evaluates job
/// submissions against them. Observations and evaluations may run on
/// different threads, so the fleet is guarded by one lock.
///
/// Generic over the payload policy: the parameterless constructor binds
/// <see cref="WorkerPayloadContract.RequiresCurrentWorker"/>.
/// </summary>
public sealed class ObservedWorkerCompatibilityGate : IWorkerCompatibilityGate
{
    /// <summary>
    /// Payload policy, called once per evaluation and never while the lock is held.
    /// </summary>
    private readonly Func<string, bool> _requiresCurrentWorker;
    private readonly Lock _gate = new();

    // Until any observation lands the fleet is unobserved.
    private WorkerFleetVersions _fleet = WorkerFleetVersions.Unobserved;

    public ObservedWorkerCompatibilityGate()
        : this(WorkerPayloadContract.RequiresCurrentWorker)
    {
    }

    public ObservedWorkerCompatibilityGate(Func<string, bool> requiresCurrentWorker)
    {
        ArgumentNullException.ThrowIfNull(requiresCurrentWorker);
        _requiresCurrentWorker = requiresCurrentWorker;
    }

    /// <summary>The last-observed fleet.</summary>
    public WorkerFleetVersions Fleet
    {
        get
        {
            using Lock.Scope _ = _gate.EnterScope();
            return _fleet;
        }
    }

    /// <summary>
    /// Observe one worker listing, projected onto the fleet versions.
    /// </summary>
    public void Observe(ObservedWorkerListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        Observe(Project(listing));
    }

    /// <summary>
    /// Record one observed fleet, replacing the previous one.
    /// </summary>
    public void Observe(WorkerFleetVersions fleet)
    {
        ArgumentNullException.ThrowIfNull(fleet);
        using Lock.Scope _ = _gate.EnterScope();
        // Last write wins: the previous fleet is discarded, not merged.
        _fleet = fleet;
    }

    /// <summary>
    /// Fleet is read once, so the decision uses one consistent snapshot even if an observation
    /// lands concurrently.
    /// </summary>
    public WorkerCompatibilityDecision EvaluateSubmission(string jobKind) =>
        WorkerCompatibilityRule.Evaluate(
            jobKind,
            _requiresCurrentWorker(jobKind),
            Fleet);

    /// <summary>
    /// The projection itself: <c>EndpointVersion</c> and each worker with its
    /// stale flag and version, read off the already-parsed listing.
    /// </summary>
    public static WorkerFleetVersions Project(ObservedWorkerListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        var records = new List<ObservedWorkerVersion>();
        // Keeps the listing's worker order; an empty listing yields an empty fleet, and two
        // workers yield two records.
        records.AddRange(listing.Workers.Select(w => new ObservedWorkerVersion(w.Id, w.IsStale, w.Version)));

        // A null EndpointVersion passes through unchanged.
        return new WorkerFleetVersions(listing.EndpointVersion, [.. records]);
    }
}
