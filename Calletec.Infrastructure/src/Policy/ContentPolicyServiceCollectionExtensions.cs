/*
 * Registers the prompt content filter the scenes screen before a render is asked for. TryAdd, so a
 * host or a test that registered its own filter keeps it.
 */
using Calletec.Core.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Infrastructure.Policy;

public static class ContentPolicyServiceCollectionExtensions
{
    public static IServiceCollection AddCalletecContentPolicy(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<IContentFilter, TermContentFilter>();
        return services;
    }
}
