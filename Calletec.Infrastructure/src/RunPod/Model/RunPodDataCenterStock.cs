namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>One data centre's stock of a GPU type, as the catalogue reports it.</summary>
/// <param name="Id">The data centre's id, e.g. <c>"EU-RO-1"</c>.</param>
/// <param name="Name">The data centre's display name.</param>
/// <param name="Availability">How much of the type the data centre has free.</param>
public sealed record RunPodDataCenterStock(
    string Id,
    string Name,
    RunPodAvailability Availability);
