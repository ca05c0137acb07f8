/*
 * Compatibility gate that ignores the job kind, even null, and allows every submission.
 */
namespace Calletec.Core.Workers;

/// <summary>
/// No-op compatibility gate that allows every submission.
/// </summary>
public sealed class PermissiveWorkerCompatibilityGate : IWorkerCompatibilityGate
{
    public WorkerCompatibilityDecision EvaluateSubmission(string jobKind) =>
        WorkerCompatibilityDecision.Allowed();
}
