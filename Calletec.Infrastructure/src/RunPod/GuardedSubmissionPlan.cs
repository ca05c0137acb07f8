namespace Calletec.Infrastructure.RunPod;

using Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// The answer to planning a guarded submission: the policy the submission will carry, the estimated
/// cost, the credit it requires, the health answer that gated it, and the balance guard's own decision.
/// </summary>
public sealed record GuardedSubmissionPlan(
    RunPodJobPolicy Policy,
    decimal EstimatedCostUsd,
    decimal RequiredCreditUsd,
    EndpointHealthGateResult HealthResult,
    RunPodBalanceDecision BalanceDecision);
