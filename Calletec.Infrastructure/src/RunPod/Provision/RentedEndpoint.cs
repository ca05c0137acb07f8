namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>An endpoint a provisioner found or made for a role.</summary>
/// <param name="Id">The endpoint's id.</param>
/// <param name="WasCreated">True when this call created it.</param>
/// <param name="WasRestored">True when an existing endpoint had to be brought back to the plan.</param>
public sealed record RentedEndpoint(string Id, bool WasCreated = false, bool WasRestored = false);
