/*
 * Builds the worker's full service graph through its registration extension methods and checks
 * that the job runner registry serves every job kind the pipeline descriptors declare.
 */
using Calletec.Core.Pipelines;
using Calletec.Core.Training;
using Calletec.Infrastructure;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Licensing;
using Calletec.Infrastructure.Pipeline;
using Calletec.Runtime;
using Calletec.Runtime.Resolution;
using Microsoft.Extensions.DependencyInjection;

namespace Calletec.Worker.Tests;

public sealed class WorkerCompositionTests
{
    [Fact]
    public async Task The_worker_graph_serves_every_job_kind_the_pipelines_declare()
    {
        var root = Directory.CreateTempSubdirectory("calletec-worker-graph-").FullName;
        var services = new ServiceCollection();
        // Only the app data paths and runtime options are supplied by hand, both rooted in the
        // temporary folder.
        services.AddSingleton<IAppDataPaths>(new AppDataPaths(root));
        services.AddSingleton(new RuntimeOptions { RuntimeRoot = Path.Combine(root, "runtime"), UvExecutable = "uv" });
        services.AddCalletecRuntime();
        services.AddCalletecInfrastructure();
        services.AddCalletecHardware();
        services.AddCalletecPipeline();
        services.AddCalletecSecureCloud();
        services.AddCalletecLicensingEnforcement();
        services.AddCalletecWorkerRunners();
        await using var provider = services.BuildServiceProvider();

        // Resolving the job service forces its dependencies to be built, so a missing registration
        // throws here.
        _ = provider.GetRequiredService<IJobService>();
        var registry = provider.GetRequiredService<IJobRunnerRegistry>();
        var kinds = PipelineDescriptors.All(new Krea2Profile()).SelectMany(pipeline => pipeline.JobKinds);
        // The failure message names any kind that no runner serves.
        Assert.All(kinds, kind => Assert.True(registry.TryGet(kind, out _), $"no runner serves '{kind}'"));
    }
}
