/*
 * Registers the licensing baseline: system time, app-data paths, an Ed25519 verifier over the
 * embedded key, an in-memory licence store, the environment fingerprint, the permissive gate, and
 * a tamper-evident clock fed by every registered anchor store. Everything uses TryAdd except the
 * anchor stores. Those are added as a pair, one roaming under the app-data root and one local to
 * the machine, only when no anchor store is registered at all. LocalAnchorPath is public so
 * install tooling computes the same local file. LocalAnchorRootOverride redirects that file and is
 * read each time the local store is resolved.
 */
using System.IO;

using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Clock;
using Calletec.Core.Licensing.Ed25519;
using Calletec.Infrastructure.Journal;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// Registers the licensing engine's default, host-overridable services - the clock, the embedded-key
/// verifier, the in-memory store and the environment-identity fingerprint - without ever overriding
/// one the host has already supplied (<c>TryAdd*</c>). The permissive gate
/// (<see cref="PermissiveEntitlementGate"/>) is registered here too - overridable like the rest.
/// </summary>
/// <remarks>
/// Does NOT wire activation or ship an HTTP client.
/// </remarks>
public static class LicensingServiceCollectionExtensions
{
    internal static string? LocalAnchorRootOverride { get; set; }

    /// <summary>Registers the licensing engine's default, host-overridable services, never overriding a prior registration.</summary>
    /// <param name="services">The service collection to register into.</param>
    /// <returns>The same <paramref name="services"/> instance, for chaining.</returns>
    public static IServiceCollection AddCalletecLicensing(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<IAppDataPaths, AppDataPaths>();
        services.TryAddSingleton<IEd25519SignatureAlgorithm, BouncyCastleEd25519SignatureAlgorithm>();

        services.TryAddSingleton<ILicenceVerifier>(
            sp => LicenceVerifier.WithEmbeddedKey(sp.GetRequiredService<IEd25519SignatureAlgorithm>()));

        services.TryAddSingleton<ILicenceStore, InMemoryLicenceStore>();
        services.TryAddSingleton<IMachineFingerprint, EnvironmentMachineFingerprint>();

        // TryAdd would refuse the second registration of the same service, so the check is done by
        // hand. A host that supplies even one anchor store replaces both defaults, and the clock
        // then sees only the host's stores.
        if (services.All(d => d.ServiceType != typeof(IMonotonicTimeAnchorStore)))
        {
            services.AddSingleton<IMonotonicTimeAnchorStore>(
                sp => new JsonTimeAnchorStore(RoamingAnchorPath(sp.GetRequiredService<IAppDataPaths>())));
            services.AddSingleton<IMonotonicTimeAnchorStore>(_ => new JsonTimeAnchorStore(LocalAnchorPath()));
        }

        // GetServices returns every registered anchor store in registration order, so by default
        // the clock receives the roaming anchor followed by the local one.
        services.TryAddSingleton<ITrustedClock>(
            sp => new TamperEvidentClock(sp.GetRequiredService<TimeProvider>(), sp.GetServices<IMonotonicTimeAnchorStore>()));

        services.TryAddSingleton<IEntitlementGate, PermissiveEntitlementGate>();

        return services;
    }

    private static string RoamingAnchorPath(IAppDataPaths paths) => Path.Combine(paths.Root, "licensing", "clock-anchor.json");

    /// <summary>
    /// The per-machine floor the tamper-evident clock reads beside the roaming anchor. Exposed so
    /// an install or uninstall seeds exactly the file the runtime consults.
    /// </summary>
    public static string LocalAnchorPath() => LocalAnchorPathFor(LocalAnchorRootOverride);

    internal static string LocalAnchorPathFor(string? standInRoot)
    {
        // An empty override counts as none; an override of "/tmp/x" gives
        // /tmp/x/Calletec/licensing/clock-anchor.json.
        var root = string.IsNullOrEmpty(standInRoot)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : standInRoot!;
        // GetFolderPath returns an empty string when the folder cannot be resolved. In that case a
        // hidden folder under the user profile is used, and failing that the current directory.
        if (string.IsNullOrEmpty(root))
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            root = string.IsNullOrEmpty(profile) ? Directory.GetCurrentDirectory() : Path.Combine(profile, ".calletec-local");
        }

        return Path.Combine(root, "Calletec", "licensing", "clock-anchor.json");
    }
}
