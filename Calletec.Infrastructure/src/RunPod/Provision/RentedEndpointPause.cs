/*
 * Recognises the provider's refusal of a job sent to an endpoint that was paused when its
 * emptiness duration ran out, judging by both the failure kind and the refusal text.
 */
namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// The record of an endpoint paused by an expired emptiness duration. An emptiness
/// duration running out pauses the endpoint - it sets <c>max_workers=0</c> - and a
/// submit against the paused endpoint is then refused with
/// <c>"Endpoint is paused (max_workers=0). Set max_workers > 0 to accept work."</c>.
/// </summary>
public static class RentedEndpointPause
{
    /// <summary>
    /// The sentence a refused submit against a paused endpoint carries. Mostly
    /// for the tests - nothing produces a message to compare against.
    /// </summary>
    public const string RecordedDetail =
        "Endpoint is paused (max_workers=0). Set max_workers > 0 to accept work.";

    /// <summary>
    /// True when a fault is a conflict refusing a job against an endpoint whose
    /// emptiness duration ran out. The detail is matched on either phrase of the pause
    /// sentence, ignoring case.
    /// </summary>
    public static bool Signals(RunPodException fault)
    {
        // A null fault throws ArgumentNullException rather than reading as false.
        ArgumentNullException.ThrowIfNull(fault);
        var detail = fault.Detail;
        // Needs both a Conflict failure and a non-empty detail, and either phrase alone is enough.
        // A detail holding only "MAX_WORKERS=0" matches; the pause sentence under any other
        // failure kind does not.
        return fault.Failure == RunPodFailure.Conflict && detail is { Length: > 0 }
            && (detail.Contains("is paused", StringComparison.OrdinalIgnoreCase)
                || detail.Contains("max_workers=0", StringComparison.OrdinalIgnoreCase));
    }
}
