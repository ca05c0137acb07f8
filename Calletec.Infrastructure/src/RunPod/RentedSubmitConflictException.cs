/*
 * Reports that RunPod took no job on an endpoint because it had no card free, keeping RunPod's
 * own fault as the inner exception so a screen can tell a supply shortage from other conflicts.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// A submission to a rented endpoint was turned away because RunPod had no card to run it on.
/// </summary>
public sealed class RentedSubmitConflictException : Exception
{
    public RentedSubmitConflictException(string endpointId, RunPodException innerException)
        : base($"RunPod has no card free for endpoint {endpointId} right now. Nothing was submitted.", innerException)
    {
        EndpointId = endpointId;
    }

    /// <summary>The endpoint the submission was offered to.</summary>
    public string EndpointId { get; }
}
