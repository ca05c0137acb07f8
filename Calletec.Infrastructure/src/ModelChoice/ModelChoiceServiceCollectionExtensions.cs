/*
 * Wires the default-model manager into dependency injection, and builds one without a host for the
 * CLI. Both paths validate the same options and end in the same private Create, so the service
 * always gets the embedded trusted keys, the shipped recipes and the trimmed app version. Every
 * registration uses TryAdd, so anything a host registered earlier wins. A catalogue source is
 * registered only when an address is configured, and the service then accepts a null source.
 */
using Calletec.Core;
using Calletec.Core.Licensing.Ed25519;
using Calletec.Core.ModelChoice;
using Calletec.Core.Training;
using Calletec.Infrastructure.Models;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Infrastructure.ModelChoice;

/// <summary>
/// Registrations for the optional default-model manager: the catalogue reader, the recipe
/// installer, the opt-in state and the service that keeps them together. The host that
/// constructs it pins the maintainer key through <c>EmbeddedModelCatalogueKey</c>.
/// </summary>
public static class ModelChoiceServiceCollectionExtensions
{
    public static IServiceCollection AddCalletecModelChoice(
        this IServiceCollection services, Action<ModelChoiceOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        // configure runs once, at registration; the factory lambdas below capture this same
        // options object and read it when each singleton is first resolved.
        var options = new ModelChoiceOptions();
        configure(options);
        Validate(options);

        AddCalletecModelChoiceParts(services);

        if (options.CatalogueAddress is { } address)
            services.TryAddSingleton<IModelCatalogueSource>(_ => new HttpModelCatalogueSource(address));

        services.TryAddSingleton<IModelChoiceStateStore>(
            _ => new JsonModelChoiceStateStore(options.StateDirectory));
        services.TryAddSingleton<IModelRecipeInstaller>(
            sp => new ModelRecipeInstaller(sp.GetRequiredService<IVerifiedDownloader>(), options.RecipesRoot));
        // GetService rather than GetRequiredService: with no address configured and no source
        // registered elsewhere, the source is absent and reaches the service as null.
        services.TryAddSingleton<IModelChoiceService>(
            sp => Create(sp, options, sp.GetService<IModelCatalogueSource>(),
                sp.GetRequiredService<IModelChoiceStateStore>(), sp.GetRequiredService<IModelRecipeInstaller>()));

        return services;
    }

    /// <summary>
    /// The parts the service keeps together, registered on their own: the loopback server
    /// depends on them without pinning a catalogue address.
    /// </summary>
    public static IServiceCollection AddCalletecModelChoiceParts(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddCalletecModelStore();
        services.TryAddSingleton<IEd25519SignatureAlgorithm, BouncyCastleEd25519SignatureAlgorithm>();
        services.TryAddSingleton(ShippedModelChoice.Families());
        return services;
    }

    /// <summary>
    /// Builds a service without a host, so the CLI manages one exactly as the app does.
    /// </summary>
    public static ModelChoiceService CreateService(IServiceProvider services, ModelChoiceOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);
        Validate(options);
        // Prefers a source already registered, then one built from the address, else null. The
        // store and installer are new instances, not the container's singletons, so a read-only
        // flag set on one store is not seen by the other.
        return Create(
            services,
            options,
            services.GetService<IModelCatalogueSource>() ??
                (options.CatalogueAddress is { } address ? new HttpModelCatalogueSource(address) : null),
            new JsonModelChoiceStateStore(options.StateDirectory),
            new ModelRecipeInstaller(services.GetRequiredService<IVerifiedDownloader>(), options.RecipesRoot));
    }

    private static void Validate(ModelChoiceOptions options)
    {
        // A blank path would make the recipe installer refuse later; naming the problem at
        // registration is kinder.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.StateDirectory, nameof(options));
        ArgumentException.ThrowIfNullOrWhiteSpace(options.RecipesRoot, nameof(options));
    }

    private static ModelChoiceService Create(
        IServiceProvider sp, ModelChoiceOptions options,
        IModelCatalogueSource? source, IModelChoiceStateStore store, IModelRecipeInstaller installer) =>
        new(
            source,
            store,
            installer,
            sp.GetRequiredService<ModelFamilies>(),
            ShippedModelChoice.Recipes(sp.GetRequiredService<IBaseModelProfile>()),
            EmbeddedModelCatalogueKey.TrustedPublicKeys,
            sp.GetRequiredService<IEd25519SignatureAlgorithm>(),
            AppVersion(ProductInfo.Version),
            options.GpuVramMb);

    /// <summary>
    /// The running version reduced to what a catalogue's minimum-version fields compare with:
    /// the core numbers, nothing an informational suffix adds.
    /// </summary>
    public static Version AppVersion(string? informationalVersion)
    {
        // Example: "1.4.2-beta+abc" is cut at the '-' to "1.4.2" and parses as 1.4.2, and
        // "2.0+sha" becomes 2.0. Null, empty, or anything Version cannot parse, such as a bare
        // "3", falls back to 0.0.0.
        var value = informationalVersion ?? string.Empty;
        var cut = value.IndexOfAny(['-', '+']);
        if (cut >= 0)
            value = value[..cut];
        return Version.TryParse(value, out var version) ? version : new Version(0, 0, 0);
    }
}
