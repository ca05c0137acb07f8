/*
 * The runners of AddCalletecWorkerRunners whose collaborators come from 006's transfer, consent,
 * outputs and model choice: photographs-hydrate and the two voice kinds.
 */
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.ModelChoice;
using Calletec.Infrastructure.Outputs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Transfer;
using Calletec.Worker.Hydration;
using Calletec.Worker.Render;
using Calletec.Worker.Voice;
using Microsoft.Extensions.DependencyInjection;

namespace Calletec.Worker;

public static partial class WorkerRunnerServiceCollectionExtensions
{
    static partial void AddShippedSetAndVoiceRunners(IServiceCollection services)
    {
        services.AddSingleton<IJobRunnerSource>(sp => new PhotographHydrationJobRunner(
            () => sp.GetRequiredService<IAssetTransport>(),
            () => sp.GetRequiredService<ModelHydrationRunnerOptions>()));
        services.AddSingleton<IJobRunnerSource>(sp => new VoiceJobRunner(
            sp.GetRequiredService<IProcessRunner>(),
            () => sp.GetRequiredService<VoiceRunnerOptions>(),
            sp.GetRequiredService<IGpuLease>(),
            sp.GetService<IPicturedConsentStore>(),
            sp.GetService<JsonLinesProducedOutputStore>(),
            sp.GetService<ICudaDevicePresence>(),
            sp.GetService<IJobProcessRegistry>(),
            sp.GetService<TimeProvider>(),
            sp.GetService<IModelChoiceService>()));
    }
}
