/*
 * The two prepare overloads build a GuardedSubmissionPlan, one from a raw duration, hourly rate
 * and balance and one from a RemoteSubmissionCosting. The two submit methods send through a
 * caller-supplied IRunPodDataApi, and all four share the same optional headroom, queue buffer and
 * priority settings.
 */
namespace Calletec.Infrastructure.RunPod;

using System.Text.Json;
using Calletec.Core.Training;
using Model;

/// <summary>Prepares and submits jobs only within what the balance can pay for.</summary>
public interface IRunPodJobSubmissionGuard
{
    /// <summary>
    /// headroomFraction defaults to 0.5, and queueBuffer and lowPriority default to null; money
    /// values are decimal USD, like the balance readers.
    /// </summary>
    Task<GuardedSubmissionPlan> PrepareAsync(
        string endpointId,
        TimeSpan estimatedDuration,
        decimal hourlyRateUsd,
        decimal availableBalanceUsd,
        int targetMaxWorkers = 1,
        double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null,
        bool? lowPriority = null,
        CancellationToken cancellationToken = default);

    Task<GuardedSubmissionPlan> PrepareAsync(
        string endpointId,
        RemoteSubmissionCosting costing,
        double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null,
        bool? lowPriority = null,
        CancellationToken cancellationToken = default);

    Task<RunPodJobSubmission> SubmitGuardedAsync(
        IRunPodDataApi dataApi,
        JsonElement input,
        TimeSpan estimatedDuration,
        decimal hourlyRateUsd,
        decimal availableBalanceUsd,
        int targetMaxWorkers = 1,
        double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null,
        bool? lowPriority = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a TrainingPlan in place of an explicit estimatedDuration; otherwise its parameters
    /// mirror SubmitGuardedAsync.
    /// </summary>
    Task<RunPodJobSubmission> SubmitGuardedTrainingAsync(
        IRunPodDataApi dataApi,
        JsonElement input,
        TrainingPlan plan,
        decimal hourlyRateUsd,
        decimal availableBalanceUsd,
        int targetMaxWorkers = 1,
        double headroomFraction = 0.5,
        TimeSpan? queueBuffer = null,
        bool? lowPriority = null,
        CancellationToken cancellationToken = default);
}
