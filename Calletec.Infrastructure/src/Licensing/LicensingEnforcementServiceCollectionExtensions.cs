/*
 * Replaces the permissive licensing defaults with the enforcing set: a licence entitlement gate, a
 * JSON file store under the app-data root, a platform-specific machine fingerprint, the
 * own-machine free tier, and an activation client configured from the environment. Order matters.
 * Exact default registrations are removed first, then the real services are added with TryAdd.
 * Only after that does AddCalletecLicensing run, so its TryAdd calls find these slots filled and
 * add only what is still missing, such as the clock, the verifier and the anchor stores.
 */
using System.IO;

using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Clock;
using Calletec.Infrastructure.Journal;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Infrastructure.Licensing;

/// <summary>Registers the real, enforcing licensing stack into an application's service collection.</summary>
public static class LicensingEnforcementServiceCollectionExtensions
{
    /// <summary>
    /// Overlays the real, enforcing entitlement gate onto the service collection, swapping the
    /// engine's own placeholders for the host's concrete implementations, then applies
    /// <c>AddCalletecLicensing</c> for everything else.
    /// </summary>
    /// <param name="services">The service collection to configure.</param>
    /// <returns>The service collection, to support chaining.</returns>
    public static IServiceCollection AddCalletecLicensingEnforcement(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd keeps a host-supplied IAppDataPaths; both the licence store and the Linux
        // fingerprint root their files in whichever instance wins.
        services.TryAddSingleton<IAppDataPaths, AppDataPaths>();

        // The placeholders AddCalletecLicensing may already have seeded are removed, so the real
        // gate, its persistence, and its fingerprint take their place.
        RemoveDefault<IEntitlementGate, PermissiveEntitlementGate>(services);
        RemoveDefault<ILicenceStore, InMemoryLicenceStore>(services);
        RemoveDefault<IMachineFingerprint, EnvironmentMachineFingerprint>(services);

        // The removals above leave this slot empty unless the host registered its own gate, in
        // which case TryAdd keeps the host's.
        services.TryAddSingleton<IEntitlementGate, LicenceEntitlementGate>();

        // Own-machine free tier: the same fingerprint that scopes the constraint here is the free
        // tier's comparand, so every unactivated install is entitled from first run.
        services.TryAddSingleton(OwnMachineFreeTier.On);
        services.TryAddSingleton<ILicenceStore>(sp => new JsonLicenceStore(
            LicencePath(sp.GetRequiredService<IAppDataPaths>())));

        // On platforms other than Windows and Linux nothing is added here, so the
        // EnvironmentMachineFingerprint default from AddCalletecLicensing fills the slot.
        if (OperatingSystem.IsWindows())
        {
            services.TryAddSingleton<IMachineFingerprint, WindowsMachineFingerprint>();
        }
        else if (OperatingSystem.IsLinux())
        {
            services.TryAddSingleton<IMachineFingerprint>(
                sp => new LinuxMachineFingerprint(sp.GetRequiredService<IAppDataPaths>()));
        }

        // The enforcing verify and the Verify & Activate action share one client:
        // an empty BaseUrl leaves activation unconfigured, otherwise activation goes to Keygen.
        services.TryAddSingleton(KeygenActivationOptions.FromEnvironment());
        // The verifier and clock are resolved only when the client itself is first built, which is
        // why they can be registered by the AddCalletecLicensing call further down.
        services.TryAddSingleton<IKeygenActivation>(sp => new KeygenActivationClient(
            sp.GetRequiredService<KeygenActivationOptions>(),
            sp.GetRequiredService<ILicenceVerifier>(),
            sp.GetRequiredService<ITrustedClock>()));

        // AddCalletecLicensing afterwards so its own TryAdd placeholders do not preempt the above.
        services.AddCalletecLicensing();

        return services;
    }

    // Removes a default registered by AddCalletecLicensing ONLY when it is still that exact
    // implementation; an unconditional RemoveAll would silently tear down a store/gate the host
    // had already layered on top.
    private static void RemoveDefault<TService, TDefault>(IServiceCollection services)
    {
        // Walking backwards keeps RemoveAt from shifting indices not yet visited, and every
        // matching descriptor is removed, not just the first. IsKeyedService is tested before
        // ImplementationType, so keyed descriptors are skipped. Factory or instance registrations
        // have no ImplementationType and are never removed.
        for (var index = services.Count - 1; index >= 0; index--)
        {
            var descriptor = services[index];
            if (descriptor.ServiceType == typeof(TService) &&
                !descriptor.IsKeyedService &&
                descriptor.ImplementationType == typeof(TDefault))
            {
                services.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// The same fixed path under the app-data root on every run; it shares the licensing folder
    /// with the roaming clock anchor and the Linux bind file.
    /// </summary>
    private static string LicencePath(IAppDataPaths paths) =>
        Path.Combine(paths.Root, "licensing", "licence.json");
}
