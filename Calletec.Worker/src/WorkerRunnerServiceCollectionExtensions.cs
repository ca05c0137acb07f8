/*
 * Registers every job runner the worker serves besides the dataset pipeline's: training, render,
 * sittings, both hydrations and voice, with the one GPU lease they share, the CUDA presence
 * reading, the duplicate-face check and the output mark. Options are resolved per job, so a
 * runner whose options the host does not register fails only its own jobs. CALLETEC_CUDA_PRESENT
 * (1 or 0) declares the CUDA answer for a machine whose device nodes can't be read.
 */
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime;
using Calletec.Worker.Hydration;
using Calletec.Worker.Render;
using Calletec.Worker.Sittings;
using Calletec.Worker.Training;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calletec.Worker;

public static partial class WorkerRunnerServiceCollectionExtensions
{
    public const string CudaPresentVariable = "CALLETEC_CUDA_PRESENT";

    public static IServiceCollection AddCalletecWorkerRunners(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.TryAddSingleton<IGpuLease, GpuLease>();
        services.TryAddSingleton<ICudaDevicePresence>(_ => CudaPresenceFromSetting(Environment.GetEnvironmentVariable(CudaPresentVariable)));
        services.TryAddSingleton<IDuplicateFaceCheck>(sp => new BackendDuplicateFaceCheck(
            sp.GetRequiredService<IProcessRunner>(),
            () => sp.GetRequiredService<IPythonRuntime>(),
            () => sp.GetRequiredService<PipelineOptions>()));
        services.TryAddSingleton<IIdentityScorer>(sp => new BackendIdentityScorer(
            sp.GetRequiredService<IProcessRunner>(),
            () => sp.GetRequiredService<IPythonRuntime>(),
            () => sp.GetRequiredService<PipelineOptions>()));
        services.TryAddSingleton(sp => new BackendOutputMark(
            sp.GetRequiredService<IProcessRunner>(),
            () => sp.GetRequiredService<IPythonRuntime>(),
            () => sp.GetRequiredService<PipelineOptions>()));
        services.TryAddSingleton(sp => new ModelHydrationRunnerOptions
        {
            ModelsRootForJob = () => sp.GetRequiredService<RenderRunnerOptions>().ModelsRoot,
        });

        services.AddSingleton<IJobRunnerSource>(sp => new TrainingPipelineRunner(
            sp.GetRequiredService<IProcessRunner>(),
            () => sp.GetRequiredService<TrainingRunnerOptions>(),
            sp.GetRequiredService<IGpuLease>(),
            sp.GetService<ICudaDevicePresence>(),
            sp.GetService<IJobProcessRegistry>(),
            () => sp.GetRequiredService<ModelHydrationRunnerOptions>()));
        services.AddSingleton<IJobRunnerSource>(sp => new RenderJobRunner(
            sp.GetRequiredService<IProcessRunner>(),
            () => sp.GetRequiredService<RenderRunnerOptions>(),
            sp.GetRequiredService<IGpuLease>(),
            null,
            sp.GetService<ICudaDevicePresence>(),
            sp.GetService<IDuplicateFaceCheck>(),
            sp.GetRequiredService<BackendOutputMark>().Seal,
            sp.GetService<IJobProcessRegistry>(),
            sp.GetService<IIdentityScorer>(),
            sp.GetService<Calletec.Infrastructure.Consent.IPicturedConsentStore>(),
            sp.GetService<Calletec.Infrastructure.Scenes.JsonLinesRenderedFrameStore>()));
        services.AddSingleton<IJobRunnerSource>(sp => new SittingsRunJobRunner(
            sp.GetRequiredService<IProcessRunner>(),
            () => sp.GetRequiredService<RenderRunnerOptions>(),
            sp.GetRequiredService<IGpuLease>(),
            null,
            sp.GetService<ICudaDevicePresence>(),
            sp.GetService<IDuplicateFaceCheck>(),
            sp.GetRequiredService<BackendOutputMark>().Seal,
            sp.GetService<IJobProcessRegistry>()));
        services.AddSingleton<IJobRunnerSource>(sp => new ModelHydrationJobRunner(
            () => sp.GetRequiredService<ModelHydrator>(),
            () => sp.GetRequiredService<ModelHydrationRunnerOptions>()));
        AddShippedSetAndVoiceRunners(services);
        AddAgeScreen(services);
        return services;
    }

    /// <summary>The photographs-hydrate and voice runners (WorkerRunnerServiceCollectionExtensions.Voice.cs).</summary>
    static partial void AddShippedSetAndVoiceRunners(IServiceCollection services);

    /// <summary>The CUDA reading a setting declares: 1 present, 0 absent, anything else read from the machine.</summary>
    public static ICudaDevicePresence CudaPresenceFromSetting(string? setting) => setting?.Trim() switch
    {
        "1" => CudaDevicePresence.Known(CudaDeviceAnswer.Present),
        "0" => CudaDevicePresence.Known(CudaDeviceAnswer.Absent),
        _ => new CudaDevicePresence(),
    };
}
