/*
 * Registers the hardware services as singletons with TryAdd, so any binding the host added earlier
 * for the same service type is kept, and a second call adds nothing. The telemetry chain shares
 * one SystemTelemetrySampler. The publishing adapter wraps that sampler together with
 * ILatestSystemTelemetry, and the paced feed reads the adapter and the same snapshot. The sampler,
 * the adapter and the render road each receive the PinnedGpuIndex delegate rather than a fixed
 * index, so they look up the chosen card each time they need it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Registers the local-GPU truth surface.
/// </summary>
public static class HardwareServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection it was given, so registrations can be chained.
    /// </summary>
    public static IServiceCollection AddCalletecHardware(this IServiceCollection services)
    {
        // A null collection throws here, before anything is registered.
        ArgumentNullException.ThrowIfNull(services);

        // The shim is shared: the sampler factory below resolves this same singleton instance.
        services.TryAddSingleton<INvidiaSmiShim, NvidiaSmiShim>();
        services.TryAddSingleton<IHardwareProbe, HardwareProbe>();
        services.TryAddSingleton<IModelStoreProbe, ModelStoreProbe>();
        // The card the user chose to run on — read (and written) so the probe, the runtime prepare,
        // and a re-detect all agree on the same explicit choice.
        services.TryAddSingleton<IGpuSelectionStore, JsonGpuSelectionStore>();

        // Registered before the sampler that writes it — the constructor takes no back-reference.
        services.TryAddSingleton<ILatestSystemTelemetry, LatestSystemTelemetry>();
        // The sampler belongs to the owning consumer: the host starts and stops its loop.
        // Hardware-role components read its snapshot and never own this loop.
        services.TryAddSingleton(sp => new SystemTelemetrySampler(sp.GetRequiredService<INvidiaSmiShim>(), PinnedGpuIndex(sp)));
        // The consumer-owned live loop, adapted to the platform feed contract: while it runs the
        // paced feed derives from it, so there is one sampling loop and one CPU baseline.
        // Derived from `ILatestSystemTelemetry` — the single sampling loop's own output — so where
        // only this binding is registered the feed still reads it and the platform holds no
        // duplicate loop.
        services.TryAddSingleton<ISystemTelemetrySampler>(sp => new PublishingSystemTelemetrySampler(
            sp.GetRequiredService<SystemTelemetrySampler>(),
            sp.GetRequiredService<ILatestSystemTelemetry>(),
            PinnedGpuIndex(sp)));
        // One feed behind the CPU/GPU rings, the paced readout and RecentReadings.
        // Reads only the live loop's snapshot — never the hardware on its own.
        services.TryAddSingleton<IHardwareReadingFeed>(sp => new PacedHardwareReadingFeed(
            sp.GetService<ISystemTelemetrySampler>(),
            sp.GetRequiredService<ILatestSystemTelemetry>(),
            sp.GetService<TimeProvider>()));

        // The lifecycle reads the pinned card, so a multi-GPU host previews the card the runtime
        // will run on — not whichever device happens to be present.
        services.TryAddSingleton<IRenderRoad>(sp => new ProbedRenderRoad(
            sp.GetService<IHardwareProbe>(),
            PinnedGpuIndex(sp)));

        return services;
    }

    // The user-pinned card: resolved at REQUEST time against the current inventory, so a choice
    // saved after the probe singletons were built still takes effect on the next snapshot.
    private static Func<int?> PinnedGpuIndex(IServiceProvider sp) => () =>
    {
        // The probe is looked up on every call of the delegate, not captured once. When no probe
        // is registered, the result is null, meaning no pinned card.
        var probe = sp.GetService<IHardwareProbe>();
        if (probe is null) return null;
        // The store is optional. Without one, a null selection is handed to Resolve, and Resolve
        // alone decides the index from the probe.
        var store = sp.GetService<IGpuSelectionStore>();
        return GpuDevicePin.Resolve(probe, store?.Selection);
    };
}
