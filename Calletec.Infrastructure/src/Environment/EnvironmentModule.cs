/*
 * Adds a service-collection extension that registers the environment inspector as a singleton.
 */
using Calletec.Infrastructure.Processes;
using Microsoft.Extensions.DependencyInjection;

namespace Calletec.Infrastructure.Environment;

public static class EnvironmentModule
{
    extension(IServiceCollection services)
    {
        // AddHost and addProcessProvider are chained first, because the inspector's constructor
        // takes a ProcessSearch and a HostSelector from the container.
        public IServiceCollection addEnvironmentInspector()
        {
            return services
                .AddHost()
                .addProcessProvider()
                .AddSingleton<EnvironmentInspector, DefaultEnvironmentInspector>();
        }
    }
}
