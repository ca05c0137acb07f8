/*
 * Defines the gate contract. EvaluateSubmission takes a job kind and returns a decision record
 * with the verdict, a refusal code, a message and optional endpoint and worker versions.
 */
namespace Calletec.Core.Workers;

public enum WorkerCompatibilityRefusalReason
{
    /// <summary>
    /// Allowed() pairs this code with IsAllowed true. The other members set their numeric values
    /// explicitly.
    /// </summary>
    None = 0,

    ContractVersionMismatch = 1,

    AlgorithmVersionMismatch = 2,

    InferenceVersionMismatch = 3,

    ModelProductMismatch = 4,

    ModelManifestMismatch = 5,

    SchemaDigestMismatch = 6,

    SoftwarePolicyMismatch = 7,

    PointerArtifactContractMismatch = 8,

    PointerStabilityManifestMismatch = 9,

    PointerCriticalRevisionMismatch = 10,

    PointerTextEncoderSelectionMismatch = 11,

    PointerMemoryBackendDisclosureMismatch = 12,

    PipelineResidencyProfileMismatch = 13,
}

/// <summary>
/// Decides whether a job submission is compatible with the worker.
/// </summary>
public interface IWorkerCompatibilityGate
{
    WorkerCompatibilityDecision EvaluateSubmission(string jobKind);
}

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
