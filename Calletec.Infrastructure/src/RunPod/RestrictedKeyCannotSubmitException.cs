/*
 * Reports that a restricted key was refused when submitting to an endpoint, with a fixed message
 * naming the endpoint and the permission to grant.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The restricted key was refused when it tried to submit work to an endpoint.
/// </summary>
/// <remarks>
/// The dispatch stops here, before a pod is created, and says what permission the key lacks.
/// </remarks>
public sealed class RestrictedKeyCannotSubmitException : Exception
{
    public RestrictedKeyCannotSubmitException(string endpointId, RunPodException? innerException = null)
        : base(Sentence(endpointId), innerException)
    {
        // The base message is built before this check runs, so a blank id ends in an
        // ArgumentException, never in this type.
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        EndpointId = endpointId;
    }

    /// <summary>The endpoint the submission was offered to. The job was never created against it.</summary>
    public string EndpointId { get; }

    private static string Sentence(string endpointId) =>
        $"The restricted RunPod key cannot submit work to endpoint {endpointId}: RunPod answered 403. "
        + "Give the key Read and Write on api.runpod.ai. Nothing was submitted.";
}
