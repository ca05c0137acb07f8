/*
 * Builds the service graph the app starts with, rooted in a fresh temporary folder, and drives one
 * job end to end through the resolved IJobApi. An echo runner reports a single progress step that
 * carries its parameter. The test polls until the job ends, then checks the job list, the content
 * filter and the default cloud provider id.
 */
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Licensing;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Policy;
using Calletec.Infrastructure.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace Calletec.Infrastructure.Tests;

public sealed class CompositionTests
{
    [Fact]
    public async Task The_start_graph_serves_jobs_through_the_local_job_api_and_its_sqlite_journal()
    {
        // Each run gets its own data root, so the journal under it starts empty.
        var root = Directory.CreateTempSubdirectory("calletec-composition-").FullName;
        var services = new ServiceCollection();
        services.AddSingleton<IAppDataPaths>(new AppDataPaths(root));
        // The infrastructure part of the app's composition root, in its order.
        services.AddCalletecInfrastructure();
        services.AddCalletecHardware();
        services.AddCalletecPipeline();
        services.AddCalletecSecureCloud();
        services.AddCalletecLicensingEnforcement();
        services.AddCalletecContentPolicy();
        await using var provider = services.BuildServiceProvider();

        var api = provider.GetRequiredService<IJobApi>();
        Assert.IsType<LocalJobApi>(api);
        // The runner goes into the container's registry before any submission, and the job kind
        // "echo" selects it.
        provider.GetRequiredService<IJobRunnerRegistry>().Register("echo", (request, context, token) =>
        {
            context.Report(new JobProgress { Phase = "echo", Step = 1, TotalSteps = 1, Percent = 100, Message = request.Parameters["say"] });
            return Task.CompletedTask;
        });

        var id = await api.SubmitAsync(new JobRequest("echo") { Parameters = new Dictionary<string, string> { ["say"] = "hello" } });
        JobSnapshot? end = null;
        // Polls up to 200 times at 25 ms, about five seconds, while there is no snapshot yet or
        // its state is not terminal.
        for (var i = 0; i < 200 && end?.State.IsTerminal() != true; i++)
        {
            end = await api.GetStatusAsync(id);
            await Task.Delay(25);
        }

        Assert.Equal(JobState.Succeeded, end?.State);
        Assert.Equal("hello", end?.Progress?.Message);
        Assert.Contains(await api.ListAsync(), job => job.Id == id);
        // The policy added by AddCalletecContentPolicy refuses this prompt.
        Assert.False(provider.GetRequiredService<IContentFilter>().Screen("a nude portrait").Allowed);
        // The rented screens' collaborators resolve through the provider choice (RunPod unless Hostinger is chosen).
        Assert.Equal("runpod", provider.GetRequiredService<ICloudProvider>().Id);
        Assert.NotNull(provider.GetRequiredService<Calletec.Infrastructure.RunPod.StandingStoreSwitch>());
    }
}
