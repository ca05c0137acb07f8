/*
 * Registers the dataset pipeline in the container: default options, one shared runner set, and
 * that same runner set exposed as a job runner source before the kind-scheduling registry is
 * added. Call it before anything that needs those runners is resolved.
 */
using Calletec.Infrastructure.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Infrastructure.Pipeline;

/// <summary>
/// Registration of the dataset pipeline's live runners.
/// </summary>
public static class PipelineServiceCollectionExtensions
{
    /// <summary>
    /// Adds the dataset pipeline's runners as a job runner source, and the registry that schedules by kind.
    /// </summary>
    public static IServiceCollection AddCalletecPipeline(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd keeps any PipelineOptions the host registered earlier, so the empty defaults
        // apply only when nothing else was supplied.
        services.TryAddSingleton(new PipelineOptions());

        // The runtime and options are passed as delegates. They are resolved when the runners
        // invoke them, not when the runners are built.
        services.TryAddSingleton(sp => new DatasetPipelineRunners(
            sp.GetRequiredService<Calletec.Infrastructure.Processes.IProcessRunner>(),
            () => sp.GetRequiredService<Calletec.Runtime.IPythonRuntime>(),
            () => sp.GetRequiredService<PipelineOptions>()));

        // Plain AddSingleton, so other runner sources can sit beside this one. It forwards to the
        // same DatasetPipelineRunners instance instead of building a second one.
        services.AddSingleton<IJobRunnerSource>(sp => sp.GetRequiredService<DatasetPipelineRunners>());
        services.AddCalletecJobRunnerRegistry();

        return services;
    }
}
