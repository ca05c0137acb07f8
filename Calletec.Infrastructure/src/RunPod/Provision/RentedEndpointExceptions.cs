/*
 * The ways a rented endpoint could not be had. An acquisition RunPod refused is told apart by
 * whether no card was free (conflict), RunPod was for the moment out of reach (unavailable), or it
 * said no (refused); each carries the role and RunPod's refusal. An endpoint the lifecycle itself
 * could not hand out carries the status that says why.
 */
namespace Calletec.Infrastructure.RunPod.Provision;

public abstract class RentedAcquisitionException : Exception
{
    protected RentedAcquisitionException(EndpointRole role, RunPodException fault, string opening)
        : base(fault.Fault.Stamp(opening + " " + Said(fault)), fault)
    {
        Role = role;
        Fault = fault.Fault;
    }

    public EndpointRole Role { get; }

    public RunPodFault Fault { get; }

    private static string Said(RunPodException fault)
    {
        var words = RunPodFault.WithoutWire(fault.Message).Trim();
        return words.Length > 0 ? words : fault.Describe();
    }
}

/// <summary>RunPod has no card of the asked kind free for the endpoint.</summary>
public sealed class RentedAcquisitionConflictException(EndpointRole role, RunPodException fault)
    : RentedAcquisitionException(role, fault, "RunPod has no card free for the " + role.ToString().ToLowerInvariant() + " endpoint right now.");

/// <summary>RunPod could not be reached, or asked to be left for a while.</summary>
public sealed class RentedAcquisitionUnavailableException(EndpointRole role, RunPodException fault)
    : RentedAcquisitionException(role, fault, "RunPod could not be asked for the " + role.ToString().ToLowerInvariant() + " endpoint just now.");

/// <summary>RunPod refused to make or change the endpoint.</summary>
public sealed class RentedAcquisitionRefusedException(EndpointRole role, RunPodException fault)
    : RentedAcquisitionException(role, fault, "RunPod refused the " + role.ToString().ToLowerInvariant() + " endpoint.");

/// <summary>No endpoint could be handed out; the status says why.</summary>
public sealed class RentedEndpointUnavailableException : InvalidOperationException
{
    public RentedEndpointUnavailableException(RentedEndpointStatus status, string? detail = null)
        : base(detail is { Length: > 0 } ? detail : "No rented endpoint could be had: " + status + ".")
    {
        Status = status;
        Detail = detail;
    }

    public RentedEndpointStatus Status { get; }

    public string? Detail { get; }
}
