/*
 * Registers the base model catalogue as a lazily built singleton. When no IBaseModelProfile is
 * registered yet, it also registers a head profile taken from a catalogue that is built from the
 * shipped profile types.
 */
using Calletec.Core.Training;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Infrastructure.Models;

/// <summary>Service registration for the base model catalogue.</summary>
public static class BaseModelServiceCollectionExtensions
{
    /// <summary>The shipped profiles.</summary>
    internal static readonly IReadOnlyList<Type> ShippedProfiles = [typeof(Krea2Profile)];

    /// <summary>Registers the base model catalogue, built from the shipped profiles, and the head profile.</summary>
    public static IServiceCollection AddCalletecBaseModel(this IServiceCollection services)
        => AddCalletecBaseModel(services, ShippedProfiles);

    /// <summary>
    /// Each listed type is created through ActivatorUtilities, so its constructor dependencies come
    /// from the container.
    /// </summary>
    internal static IServiceCollection AddCalletecBaseModel(
        this IServiceCollection services,
        IReadOnlyList<Type> shippedProfiles)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(shippedProfiles);
        // Only descriptors already present are seen; with any present, the catalogue wraps all
        // registered profiles and no head profile is added.
        if (services.Any(d => d.ServiceType == typeof(IBaseModelProfile)))
        {
            // An embedder that registered its own profile set must not get the shipped ones
            // added alongside it, in whatever order the registrations happened.
            services.TryAddSingleton<IBaseModelCatalogue>(sp => new BaseModelCatalogue(
                sp.GetServices<IBaseModelProfile>()));
            return services;
        }

        // TryAdd keeps an existing catalogue registration, and the profiles are created on the
        // catalogue's first resolution.
        services.TryAddSingleton<IBaseModelCatalogue>(sp => new BaseModelCatalogue(
            shippedProfiles.Select(type => (IBaseModelProfile)ActivatorUtilities.CreateInstance(sp, type))));
        // Resolving IBaseModelProfile gives the catalogue's Head, the same instance each time
        // because both are singletons.
        services.TryAddSingleton<IBaseModelProfile>(sp => sp.GetRequiredService<IBaseModelCatalogue>().Head);
        return services;
    }
}
