/*
 * Records for an existing network volume, whose type falls back to Unknown, and a create request
 * whose type may stay null.
 */
namespace Calletec.Infrastructure.RunPod.Model;

public sealed record RunPodNetworkVolume(
    string Id,
    string Name,
    int Size,
    string DataCenter,
    RunPodVolumeType Type = RunPodVolumeType.Unknown);

public sealed record RunPodCreateNetworkVolume(
    string Name,
    int Size,
    string DataCenter,
    RunPodVolumeType? Type = null);
