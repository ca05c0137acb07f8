namespace Calletec.Infrastructure.RunPod;

using Model;

/// <summary>Creates, lists and deletes RunPod network volumes.</summary>
public interface IRunPodNetworkVolumeApi
{
    Task<RunPodNetworkVolume> CreateAsync(RunPodCreateNetworkVolume request, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RunPodNetworkVolume>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes by volume id and returns a bool, unlike the control API's endpoint delete, which
    /// returns nothing.
    /// </summary>
    Task<bool> DeleteAsync(string volumeId, CancellationToken cancellationToken = default);
}
