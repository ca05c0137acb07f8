/*
 * Hostinger's side of the GPU catalogue. Hostinger rents servers, not hourly GPU pools, so a
 * connected account reads as a catalogue with no pools (the server named for the work is the
 * card); an account not connected reads as not connected.
 */
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Hostinger;

public sealed class HostingerGpuCatalogueFeed : IGpuCatalogueFeed
{
    private readonly IHostingerCredentialStore _credentials;
    private readonly TimeProvider _clock;

    public HostingerGpuCatalogueFeed(IHostingerCredentialStore credentials, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        _credentials = credentials;
        _clock = clock ?? TimeProvider.System;
    }

    public Task<GpuCatalogueResult> ReadAsync(IReadOnlyList<string>? excludedTypes = null, CancellationToken cancellationToken = default)
        => Task.FromResult(_credentials.GetApiToken().HasValue
            ? GpuCatalogueResult.Ready(new GpuCatalogueReading(_clock.GetUtcNow(), []))
            : GpuCatalogueResult.AccountNotConnected());
}
