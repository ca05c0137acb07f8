/*
 * Defines the gate contract. EvaluateSubmission takes a job kind and returns a decision record
 * with the verdict, a refusal code, a message and optional endpoint and worker versions.
 */
namespace Calletec.Core.Workers;

public sealed record WorkerCompatibilityDecision(
    bool IsAllowed,
    WorkerCompatibilityRefusalReason Reason,
    string Message,
    int? EndpointVersion,
    int? WorkerVersion
)
{
    /// <summary>
    /// Message is empty rather than null, and both versions are null. As a record, every result
    /// compares equal to every other.
    /// </summary>
    public static WorkerCompatibilityDecision Allowed() =>
        new(IsAllowed: true, Reason: WorkerCompatibilityRefusalReason.None, Message: string.Empty, EndpointVersion: null, WorkerVersion: null);
}
