namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>An acquire's outcome: the lease when the status is Ready, else why not.</summary>
public sealed record RentedEndpointAcquisition(
    RentedEndpointStatus Status,
    RentedEndpointLease? Lease,
    string? Detail = null);

/// <summary>
/// The setup check's outcome: the status, the roles whose endpoints already existed and those
/// made by the check, RunPod's words when it refused, and the role a refusal concerned.
/// </summary>
public sealed record RentedEndpointReadiness(
    RentedEndpointStatus Status,
    IReadOnlyList<EndpointRole> Existing,
    string? Detail = null,
    IReadOnlyList<EndpointRole>? Created = null,
    EndpointRole? Role = null)
{
    public bool IsReady => Status == RentedEndpointStatus.Ready;
}
