/*
 * The runners of AddCalletecWorkerRunners whose collaborators come from 006's transfer, consent,
 * outputs and model choice: photographs-hydrate and the two voice kinds. The voice runner's options
 * (TryAdd, so a host's own stand) come from the runtime's voice environment, the app data's model
 * weights folder and its likenesses folder, where the app's voice screen reads what was made.
 */
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.ModelChoice;
using Calletec.Infrastructure.OutputMark;
using Calletec.Infrastructure.Outputs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Transfer;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;
using Calletec.Worker.Hydration;
using Calletec.Worker.Render;
using Calletec.Worker.Voice;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Worker;

public static partial class WorkerRunnerServiceCollectionExtensions
{
    static partial void AddShippedSetAndVoiceRunners(IServiceCollection services)
    {
        services.TryAddTransient(sp =>
        {
            var voice = sp.GetRequiredService<IRuntimeResolver>().Resolve(RuntimeComponent.Voice);
            var paths = sp.GetRequiredService<IAppDataPaths>();
            return new VoiceRunnerOptions
            {
                PythonExecutable = voice.InterpreterPath,
                ScriptsDirectory = voice.ScriptsDirectory ?? string.Empty,
                ModelRoot = OutputMarkEnvironment.WeightsDirectory(paths),
                LikenessesRoot = Path.Combine(paths.Root, "likenesses"),
            };
        });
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
