/*
 * Models a data centre as an immutable record and derives from its list of volume types whether it
 * can host network volumes.
 */
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// A RunPod data centre, together with the network volume types it offers.
/// </summary>
/// <param name="Id">The data centre id, e.g. <c>"EU-SE-1"</c>, <c>"US-TX-3"</c>.</param>
/// <param name="Name">A human readable name, e.g. <c>"SE-1"</c>, <c>"US-TX-3"</c>.</param>
/// <param name="Region">The broader region the data centre belongs to, e.g. <c>"EU"</c>.</param>
/// <param name="GlobalNetwork">Whether the data centre is connected to RunPod's global network.</param>
/// <param name="NetworkVolumeTypes">The network volume types the data centre can host.</param>
public sealed record RunPodDataCenter(
    string Id,
    string Name,
    string Region,
    bool GlobalNetwork,
    IReadOnlyList<string> NetworkVolumeTypes)
{
    /// <summary>
    /// Only an empty list makes this false. The list must not be null, or reading Count throws.
    /// </summary>
    public bool SupportsNetworkVolumes => NetworkVolumeTypes.Count > 0;
}
