/*
 * Registers the runtime services as singletons with TryAdd, so registrations made earlier are kept
 * and repeat calls add nothing.
 */
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Provisioning;
using Calletec.Runtime.Resolution;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Runtime;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCalletecRuntime(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The default manifest and options are built right away, even when an earlier registration
        // means they get discarded.
        services.TryAddSingleton(RuntimeManifest.CreateDefault());
        services.TryAddSingleton(new RuntimeOptions());
        services.TryAddSingleton<IRuntimeResolver, RuntimeResolver>();
        services.TryAddSingleton<IEnvironmentInspector, PythonEnvironmentInspector>();
        services.TryAddSingleton<IEnvironmentRecorder, EnvironmentDigestRecorder>();
        services.TryAddSingleton<IPythonRuntime, ManagedPythonRuntime>();

        return services;
    }
}
