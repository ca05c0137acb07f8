/*
 * Registers the job runtime so that one JobRuntime singleton serves as the queue, the catalog, the
 * snapshot event source and the hosted background service.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Calletec.Infrastructure.Jobs;

public static class JobModule
{
    public static IServiceCollection addJobs(this IServiceCollection services, JobOptions? options = null)
    {
        // Passing null keeps the defaults of four concurrent jobs and a capacity of 128.
        options ??= new JobOptions();

        // The caller's two values are copied onto the JobOptions instance that the options system
        // builds.
        services.AddOptions<JobOptions>().Configure(option =>
        {
            option.MaximumConcurrentJobs = options.MaximumConcurrentJobs;
            option.QueueCapacity = options.QueueCapacity;
        });

        services.AddSingleton<JobRuntime>();

        // Each interface resolves through the shared JobRuntime, so every caller reaches the same
        // instance.
        services.AddSingleton<IJobQueue>(_ => _.GetRequiredService<JobRuntime>().Queue);
        services.AddSingleton<IJobCatalog>(_ => _.GetRequiredService<JobRuntime>().Catalog);
        services.AddSingleton<IJobSnapshots>(_ => _.GetRequiredService<JobRuntime>().Snapshots);

        // The factory form makes the host run that same singleton instead of constructing a second
        // runtime.
        services.AddHostedService(_ => _.GetRequiredService<JobRuntime>());
        return services;
    }
}
