/*
 * A gate that decides whether a submission of a job kind can go ahead, and the reasons it can
 * refuse.
 */
namespace Calletec.Core.Workers;

public interface IWorkerCompatibilityGate
{
    WorkerCompatibilityDecision EvaluateSubmission(string jobKind);
}

public enum WorkerCompatibilityRefusalReason
{
    None,
    StaleWorkerCannotServe,
}
