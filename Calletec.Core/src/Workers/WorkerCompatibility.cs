/*
 * Decides whether a job may go to the remote worker pool by comparing each worker's last observed
 * version with the endpoint's version. WorkerFleetVersions holds one snapshot, and Behind filters
 * it through IsBehind. WorkerCompatibilityRule.Evaluate consults Behind only when the caller says
 * the job needs a current worker. When any worker is behind, Evaluate returns a refused decision
 * whose message and versions describe the lowest-versioned of those workers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calletec.Core.Workers;

/// <summary>What a worker observed about itself on its last contact.</summary>
/// <remarks>
/// A stale reading is not known to be current: it is the version the worker <em>had</em>. Treating a
/// cached reading as a fresh fact would keep a stale worker matchable, so a stale reading counts as behind.
/// </remarks>
public sealed record ObservedWorkerVersion(
    string Id,
    bool IsStale,
    int? Version);

/// <summary>Every worker's observed version, relative to the version the endpoint is serving.</summary>
public sealed record WorkerFleetVersions(
    int? EndpointVersion,
    IReadOnlyList<ObservedWorkerVersion> Workers)
{
    /// <summary>The provider observed nothing — no worker has checked in, or nothing is enrolled.</summary>
    public static WorkerFleetVersions Unobserved { get; } =
        new(EndpointVersion: null, Array.Empty<ObservedWorkerVersion>());

    /// <summary>The workers whose reading is stale or whose version is older than the endpoint's.</summary>
    public IReadOnlyList<ObservedWorkerVersion> Behind()
    {
        // A fresh list is built on every call, so each caller gets its own read-only snapshot in
        // fleet order.
        var behind = new List<ObservedWorkerVersion>();
        behind.AddRange(Workers.Where(IsBehind));
        return behind.AsReadOnly();
    }

    private bool IsBehind(ObservedWorkerVersion worker)
    {
        // A stale reading cannot show that the worker is current, so it counts as behind.
        if (worker.IsStale)
        {
            return true;
        }

        // Both sides are bound together here; if either version is missing, a fresh worker is
        // never counted as behind.
        if (EndpointVersion is not { } observed || worker.Version is not { } reported)
        {
            // No endpoint reading, or the worker reported no version: there is nothing to compare.
            return false;
        }

        // With endpoint 7, a worker reporting 5 is behind and one reporting 7 or 8 is not.
        return reported < observed;
    }
}

/// <summary>
/// Whether a job may be given to the workers that are there.
/// </summary>
public static class WorkerCompatibilityRule
{
    /// <summary>
    /// Only the requiresCurrentWorker flag decides whether the fleet is checked; jobKind is used
    /// only in the refusal message.
    /// </summary>
    public static WorkerCompatibilityDecision Evaluate(
        string jobKind,
        bool requiresCurrentWorker,
        WorkerFleetVersions fleet)
    {
        ArgumentNullException.ThrowIfNull(fleet);

        if (!requiresCurrentWorker)
        {
            return WorkerCompatibilityDecision.Allowed();
        }

        // Example: endpoint 7; workers A stale on 7, B on 5, C on 7. A and B are behind, B is the
        // worst, and the message reads "2 of 3 workers still run version 5".
        var behind = fleet.Behind();
        if (behind.Count == 0)
        {
            return WorkerCompatibilityDecision.Allowed();
        }

        // The refusal names the lowest version among the workers behind; an unreported version sorts lowest.
        var worst = behind.OrderBy(w => w.Version ?? int.MinValue).First();

        // The refusal carries the worst worker's version, which is null when that worker reported
        // none.
        return new WorkerCompatibilityDecision(
            IsAllowed: false,
            WorkerCompatibilityRefusalReason.StaleWorkerCannotServe,
            Describe(jobKind, fleet.EndpointVersion, worst.Version, behind.Count, fleet.Workers.Count),
            fleet.EndpointVersion,
            worst.Version);
    }

    private static string Describe(
        string jobKind,
        int? endpointVersion,
        int? workerVersion,
        int behind,
        int total)
    {
        // A null or empty job kind falls back to a generic subject instead of leaving a blank.
        var subject = string.IsNullOrEmpty(jobKind) ? "This work" : jobKind;
        // Invariant culture keeps the version digits identical on any server locale.
        var worker = workerVersion is { } w
            ? "version " + w.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "an unreported version";
        var endpoint = endpointVersion is { } e
            ? "version " + e.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "an unreported version";

        return
            $"{subject} needs the current worker. {behind} of {total} workers still run {worker}; " +
            $"the endpoint is on {endpoint}. Wait for the rollout to finish, then submit again.";
    }
}
