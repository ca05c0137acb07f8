/*
 * The account's network volumes over the control plane: create, list and delete. Creating is sent
 * once (a second create would be a second billed volume); listing goes through the transport's
 * retry; deleting a volume RunPod no longer has answers false.
 */
using System.Text.Json;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

public sealed class RunPodNetworkVolumeClient : IRunPodNetworkVolumeApi, IDisposable
{
    private readonly HttpClient _client;
    private readonly bool _ownsClient;
    private readonly RunPodTransport _transport;

    public RunPodNetworkVolumeClient(Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null)
        : this(new HttpClient { BaseAddress = RunPodControlClient.BaseAddress, Timeout = TimeSpan.FromSeconds(60) }, key, true, retry)
    {
    }

    public RunPodNetworkVolumeClient(HttpClient client, Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null)
        : this(client, key, false, retry)
    {
    }

    private RunPodNetworkVolumeClient(HttpClient client, Func<RunPodApiKey> key, bool ownsClient, RunPodRetryPolicy? retry)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(key);
        client.BaseAddress ??= RunPodControlClient.BaseAddress;
        _client = client;
        _ownsClient = ownsClient;
        _transport = new RunPodTransport(client, key, retry);
    }

    public async Task<RunPodNetworkVolume> CreateAsync(RunPodCreateNetworkVolume request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var json = JsonSerializer.Serialize(request, RunPodJsonContext.Default.RunPodCreateNetworkVolume);
        var response = await _transport.SendOnceAsync(HttpMethod.Post, "networkvolumes", json, synchronous: false, cancellationToken)
            .ConfigureAwait(false);
        return RunPodJson.Read<RunPodNetworkVolume>(response, "the created volume");
    }

    public async Task<IReadOnlyList<RunPodNetworkVolume>> ListAsync(CancellationToken cancellationToken = default)
    {
        var json = await _transport.GetAsync("networkvolumes", cancellationToken).ConfigureAwait(false);
        return RunPodJson.Read<RunPodNetworkVolumeListWire>(json, "the volumes").NetworkVolumes ?? Array.Empty<RunPodNetworkVolume>();
    }

    public async Task<bool> DeleteAsync(string volumeId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeId);
        try
        {
            await _transport.SendOnceAsync(
                HttpMethod.Delete, "networkvolumes/" + Uri.EscapeDataString(volumeId), null, synchronous: false, cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (RunPodException gone) when (gone.Failure == RunPodFailure.NotFound)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (_ownsClient)
            _client.Dispose();
    }
}
