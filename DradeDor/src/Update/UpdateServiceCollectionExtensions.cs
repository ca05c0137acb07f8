/*
 * Registers the update path: the feed options from the environment, the release-index feed and
 * gate, and the coordinator the app and the model improvements use.
 */
using DradeDor.Controls;
using DradeDor.Navigation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DradeDor.Update;

public static class UpdateServiceCollectionExtensions
{
    public static IServiceCollection AddCalletecUpdate(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton(_ => UpdateFeedOptions.FromEnvironment());
        services.TryAddSingleton<IReleaseIndexFeed, HttpReleaseIndexFeed>();
        services.TryAddSingleton<IReleaseIndexGate, ReleaseIndexGate>();
        services.TryAddSingleton(sp => new UpdateCoordinator(
            sp.GetRequiredService<UpdateFeedOptions>(),
            sp.GetRequiredService<IReleaseIndexGate>(),
            sp.GetService<INoticeBox>(),
            sp.GetService<IUiDispatcher>()));
        return services;
    }
}
