/*
 * Guards job submission to the Hostinger rented server. It refuses work while an optional withdraw
 * store reports withdrawal, then runs the shared affordability check and returns a submission
 * plan. The flat-argument PrepareAsync packs its values into a costing and delegates to the
 * costing overload, so every check lives in one place. Health is always reported as passed,
 * because readiness is left to endpoint acquisition. Both direct-submission methods always throw
 * NotSupportedException.
 */
using System.Text.Json;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// <see cref="IRunPodJobSubmissionGuard"/> for Hostinger. It checks withdrawal through an optional
/// <see cref="IHostingerRemoteWithdrawStore"/> and affordability, and leaves readiness to
/// endpoint acquisition.
/// </summary>
public sealed class HostingerJobSubmissionGuard(IHostingerRemoteWithdrawStore? withdraw = null)
    : IRunPodJobSubmissionGuard
{
    /// <summary>
    /// targetMaxWorkers travels inside the costing. headroomFraction, queueBuffer and lowPriority
    /// are forwarded unchanged to the other overload.
    /// </summary>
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
        // Wraps the arguments in a costing with no estimate basis and a permitted balance ceiling.
        return PrepareAsync(endpointId, new RemoteSubmissionCosting(
            estimatedDuration, hourlyRateUsd, availableBalanceUsd, targetMaxWorkers, null, RentedBalanceCeiling.Permitted), headroomFraction, queueBuffer, lowPriority, cancellationToken);
    }

    public Task<GuardedSubmissionPlan> PrepareAsync(
        string endpointId,
        RemoteSubmissionCosting costing,
        double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null,
        bool? lowPriority = null,
        CancellationToken cancellationToken = default)
    {
        // Argument checks run first, so a blank endpoint id or a null costing throws before
        // withdrawal or cost is considered.
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentNullException.ThrowIfNull(costing);

        // With no withdraw store, the null-conditional yields null, which is not equal to true, so
        // the guard never refuses. A withdrawn plane throws HostingerException here, even for a
        // job that would be affordable.
        if (withdraw?.IsWithdrawn == true)
        {
            throw new HostingerException("Hostinger rented execution is currently withdrawn.");
        }

        // Only the costing's figures plus headroom, queue buffer and priority decide
        // affordability. The result's policy, cost comparison and decision all feed the returned
        // plan.
        RunPodAffordability affordability = RunPodSubmissionAffordability.EnsureAffordable(
            costing.EstimatedDuration,
            costing.HourlyRateUsd,
            costing.AvailableBalanceUsd,
            headroomFraction,
            queueBuffer,
            lowPriority,
            costing.EstimateBasis,
            costing.BalanceCeiling);

        // Passed is fixed to true, WarmUp to false and Listing to null, so callers get no VPS
        // state from this gate.
        EndpointHealthGateResult health = new(endpointId, Passed: true, WarmUp: false,
            Listing: null, Reason: "Hostinger VPS readiness is checked during endpoint acquisition.");

        // No awaited work happens here, so the plan is wrapped in an already-completed task.
        return Task.FromResult(new GuardedSubmissionPlan(
            affordability.Policy, affordability.Comparison.EstimatedCostUsd,
            affordability.Comparison.RequiredCreditUsd, health, affordability.Decision));
    }

    public Task<RunPodJobSubmission> SubmitGuardedAsync(
        IRunPodDataApi dataApi, JsonElement input, TimeSpan estimatedDuration, decimal hourlyRateUsd,
        decimal availableBalanceUsd, int targetMaxWorkers = 1, double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null, bool? lowPriority = null, CancellationToken cancellationToken = default)
    {
        // Hostinger has no IRunPodDataApi path, so both guarded-submit methods reject every call.
        throw new NotSupportedException("Hostinger submissions use ICloudExecutionPlane, not IRunPodDataApi.");
    }

    public Task<RunPodJobSubmission> SubmitGuardedTrainingAsync(
        IRunPodDataApi dataApi, JsonElement input, Calletec.Core.Training.TrainingPlan plan,
        decimal hourlyRateUsd, decimal availableBalanceUsd, int targetMaxWorkers = 1,
        double headroomFraction = 0.5, TimeSpan? queueBuffer = null, bool? lowPriority = null,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("Hostinger submissions use ICloudExecutionPlane, not IRunPodDataApi.");
    }
}
