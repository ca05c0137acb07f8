/*
 * Installs the registry as one shared instance whose runner sources are resolved from the
 * container on first use.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Infrastructure.Jobs;

/// <summary>
/// 用在 <c>IServiceCollection</c> 上的 <see cref="IJobRunnerRegistry"/> 注册扩展。
/// </summary>
public static class JobRunnerRegistryServiceCollectionExtensions
{
    /// <summary>
    /// 注册 <see cref="IJobRunnerRegistry"/> 为单例，实现为 <see cref="JobRunnerRegistry"/>。
    /// 首次访问时自动合并所有已注册的 <see cref="Pipeline.IJobRunnerSource"/>。
    /// </summary>
    /// <param name="services">DI 容器。</param>
    /// <returns>原 <paramref name="services"/>，以便链式调用。</returns>
    public static IServiceCollection AddCalletecJobRunnerRegistry(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // TryAdd keeps any earlier IJobRunnerRegistry registration, so repeat calls add nothing;
        // resolving sources inside the lambda also picks up sources registered after this call.
        services.TryAddSingleton<IJobRunnerRegistry>(sp => new JobRunnerRegistry(
            () => sp.GetServices<Pipeline.IJobRunnerSource>()));
        return services;
    }
}
