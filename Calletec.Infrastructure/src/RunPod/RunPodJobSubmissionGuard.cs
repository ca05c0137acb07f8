/*
 * Gates paid RunPod work by costing it first, then checking worker readiness, and only then
 * submitting it through the data API. Every overload leads to the costing-based PrepareAsync: the
 * training overload turns the plan's minutes into a duration, the raw-figure submit prepares a
 * plan, and the raw-figure PrepareAsync wraps its numbers in a RemoteSubmissionCosting.
 * Affordability is worked out before the health gate is awaited, and RunAsync is reached only
 * after both have finished. The only state is the health gate, which is set once and shared by
 * every call.
 */
using System.Text.Json;

using Calletec.Core.Training;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Canonical submission gate for paid rented work: affordability, credit-path availability, worker-health readiness,
/// then the caller-supplied submit delegate. Dispatch calls only this service — never
/// <see cref="IRunPodDataApi.RunAsync"/> directly.
/// </summary>
public sealed class RunPodJobSubmissionGuard : IRunPodJobSubmissionGuard
{
    /// <summary>
    /// Injected once and shared by all submissions, so every plan is checked against the same
    /// readiness gate.
    /// </summary>
    private readonly IRunPodEndpointHealthGate _healthGate;

    /// <summary>
    /// Initialises the guard with the readiness gate it prepares for each submission.
    /// </summary>
    /// <param name="healthGate">Gate that requires a warm worker before submit.</param>
    /// <exception cref="ArgumentNullException"><paramref name="healthGate"/> is null.</exception>
    public RunPodJobSubmissionGuard(IRunPodEndpointHealthGate healthGate)
    {
        ArgumentNullException.ThrowIfNull(healthGate);
        _healthGate = healthGate;
    }

    /// <inheritdoc />
    public Task<GuardedSubmissionPlan> PrepareAsync(
        string endpointId,
        TimeSpan estimatedDuration,
        decimal hourlyRateUsd,
        decimal availableBalanceUsd,
        int targetMaxWorkers = 1,
        double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null,
        bool? lowPriority = null,
        CancellationToken cancellationToken = default)
    {
        // Raw figures become a costing with no estimate basis and a balance ceiling of Permitted,
        // and the costing overload then does the work.
        return PrepareAsync(
            endpointId,
            new RemoteSubmissionCosting(
                estimatedDuration,
                hourlyRateUsd,
                availableBalanceUsd,
                targetMaxWorkers,
                estimateBasis: null,
                balanceCeiling: RentedBalanceCeiling.Permitted),
            headroomFraction,
            queueBuffer,
            lowPriority,
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<GuardedSubmissionPlan> PrepareAsync(
        string endpointId,
        RemoteSubmissionCosting costing,
        double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null,
        bool? lowPriority = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentNullException.ThrowIfNull(costing);

        // Affordability is computed first. Its Policy is what SubmitGuardedAsync later passes to
        // RunAsync, and its cost comparison figures are copied into the plan.
        RunPodAffordability affordable = RunPodSubmissionAffordability.EnsureAffordable(
            costing.EstimatedDuration,
            costing.HourlyRateUsd,
            costing.AvailableBalanceUsd,
            headroomFraction,
            queueBuffer,
            lowPriority,
            costing.EstimateBasis,
            costing.BalanceCeiling);
        // The health check asks for readiness at the costing's worker target without starting
        // workers. Its result is not inspected here and goes into the plan as it is.
        EndpointHealthGateResult health = await _healthGate
            .EnsureReadyAsync(endpointId, costing.TargetMaxWorkers, forceRestore: false, cancellationToken)
            .ConfigureAwait(false);

        return new GuardedSubmissionPlan(
            affordable.Policy,
            affordable.Comparison.EstimatedCostUsd,
            affordable.Comparison.RequiredCreditUsd,
            health,
            affordable.Decision);
    }

    /// <inheritdoc />
    public async Task<RunPodJobSubmission> SubmitGuardedAsync(
        IRunPodDataApi dataApi,
        JsonElement input,
        TimeSpan estimatedDuration,
        decimal hourlyRateUsd,
        decimal availableBalanceUsd,
        int targetMaxWorkers = 1,
        double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null,
        bool? lowPriority = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataApi);

        // The endpoint comes from the data API itself, so the plan is prepared for the same
        // endpoint that RunAsync will submit to.
        GuardedSubmissionPlan plan = await PrepareAsync(
            dataApi.EndpointId,
            estimatedDuration,
            hourlyRateUsd,
            availableBalanceUsd,
            targetMaxWorkers,
            headroomFraction,
            queueBuffer,
            lowPriority,
            cancellationToken)
            .ConfigureAwait(false);

        // Submission happens only after PrepareAsync has completed. Any exception during
        // preparation skips the call to RunAsync completely.
        return await dataApi.RunAsync(input, plan.Policy, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task<RunPodJobSubmission> SubmitGuardedTrainingAsync(
        IRunPodDataApi dataApi,
        JsonElement input,
        TrainingPlan plan,
        decimal hourlyRateUsd,
        decimal availableBalanceUsd,
        int targetMaxWorkers = 1,
        double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null,
        bool? lowPriority = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataApi);
        ArgumentNullException.ThrowIfNull(plan);

        // The estimate is at least one minute: an EstMinutes of 0 or less becomes 1 minute, while
        // 45 stays 45 minutes.
        TimeSpan estimatedDuration = TimeSpan.FromMinutes(Math.Max(1, plan.EstMinutes));
        return SubmitGuardedAsync(
            dataApi,
            input,
            estimatedDuration,
            hourlyRateUsd,
            availableBalanceUsd,
            targetMaxWorkers,
            headroomFraction,
            queueBuffer,
            lowPriority,
            cancellationToken);
    }
}
