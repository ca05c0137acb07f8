/*
 * Registers the model store services in the container as singletons. Every registration uses
 * TryAdd, so a service type that is already registered keeps its earlier registration, and a
 * second call adds no duplicates. The base-model profile is added first because the registry
 * factory resolves it. The downloader is built by hand from the transport, free-space probe, clock
 * and throttle, and the staged component then receives that downloader.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Infrastructure.Models;

public static class ModelStoreServiceCollectionExtensions
{
    public static IServiceCollection AddCalletecModelStore(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Ensure the base-model profile is registered.
        services.AddCalletecBaseModel();

        services.TryAddSingleton<IModelRegistry>(sp =>
            ModelRegistry.For(sp.GetRequiredService<IBaseModelProfile>()));
        services.TryAddSingleton<IFreeSpaceProbe, DriveInfoFreeSpaceProbe>();
        services.TryAddSingleton<IHardlinkProbe, HardlinkProbe>();
        services.TryAddSingleton<IDownloadTransport, HttpClientDownloadTransport>();

        // Registering another TimeProvider before this call replaces the system clock, for example
        // in tests.
        services.TryAddSingleton<TimeProvider>(TimeProvider.System);
        services.TryAddSingleton<IDownloadThrottle, BandwidthThrottle>();

        services.TryAddSingleton<IVerifiedDownloader>(sp =>
        {
            var transport = sp.GetRequiredService<IDownloadTransport>();
            var probe = sp.GetRequiredService<IFreeSpaceProbe>();
            var time = sp.GetRequiredService<TimeProvider>();
            var throttle = sp.GetRequiredService<IDownloadThrottle>();
            return new VerifiedDownloader(transport, probe, time: time, throttle: throttle);
        });
        services.TryAddSingleton<ModelHydrator>();
        services.TryAddSingleton<ISceneAdapterStore, SceneAdapterStore>();
        services.TryAddSingleton<IStagedUv>(sp =>
            new StagedUv(sp.GetRequiredService<IVerifiedDownloader>()));

        return services;
    }
}
