/*
 * Builds the full infrastructure container over a temporary data folder and selects rented
 * execution. It then submits a render marked as unable to run locally. With no paid pass the
 * submission must be refused with the paid-pass reason, and no job may be recorded.
 */
using Calletec.Core.Cloud;
using Calletec.Core.Licensing;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Licensing;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace Calletec.Infrastructure.Tests;

public sealed class RentedRoadTests
{
    [Fact]
    public async Task A_render_sent_to_a_rented_card_is_refused_without_a_paid_pass_and_nothing_is_rented()
    {
        var root = Directory.CreateTempSubdirectory("calletec-rented-road-").FullName;
        var services = new ServiceCollection();
        services.AddSingleton<IAppDataPaths>(new AppDataPaths(root));
        services.AddCalletecInfrastructure();
        services.AddCalletecHardware();
        services.AddCalletecPipeline();
        services.AddCalletecLicensingEnforcement();
        // A fixed ten-minute estimate, so costing is not what stops the run.
        services.AddCalletecRentedExecution((_, _) => new RentedRunEstimate(TimeSpan.FromMinutes(10)));
        await using var provider = services.BuildServiceProvider();

        // The job API is the routing one, so the stored execution choice decides where a
        // submission goes.
        Assert.IsType<ChoiceRoutedJobApi>(provider.GetRequiredService<IJobApi>());
        provider.GetRequiredService<IRemoteExecutionChoiceStore>().Choice = RemoteExecutionChoice.OnARentedGpu;
        // LocalKey false plus a reason sends the render down the rented road.
        var render = new JobRequest("render")
        {
            Parameters = new Dictionary<string, string>
            {
                ["prompt"] = "a portrait by a lake",
                ["outDir"] = Path.Combine(root, "frames"),
                [RenderRoadParameters.LocalKey] = "false",
                [RenderRoadParameters.ReasonKey] = "this computer has no NVIDIA graphics card",
            },
        };

        var refused = await Assert.ThrowsAsync<EntitlementRefusedException>(() => provider.GetRequiredService<IJobApi>().SubmitAsync(render));

        Assert.Equal(EntitlementRefusalReason.RentedRunNeedsPaidPass, refused.Decision.Reason);
        // An empty job list shows the refusal came before any job was recorded.
        Assert.Empty(await provider.GetRequiredService<IJobApi>().ListAsync());
    }
}
