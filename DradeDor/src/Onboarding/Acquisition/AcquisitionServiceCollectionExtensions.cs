/*
 * Registers the acquisition onboarding services in one call: interface singletons, factory-built
 * presence checks, and the three setup steps. The TryAdd registrations keep any earlier
 * registration of the same service. The factory registrations and the steps are always added, and
 * with Microsoft.Extensions.DependencyInjection the last one added is what a single resolve
 * returns. Each factory runs on first resolve and pulls its dependencies at that point.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using DradeDor.FirstRun;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.Runtime;
using Calletec.Infrastructure.Pipeline;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;

namespace DradeDor.Onboarding.Acquisition;

public static class AcquisitionServiceCollectionExtensions
{
    public static IServiceCollection AddCalletecAcquisition(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.TryAddSingleton<IFolderPicker, AvaloniaFolderPicker>();
        services.TryAddSingleton<IAppInstallLocation, AppContextInstallLocation>();
        services.TryAddSingleton<IDataRootStore, JsonDataRootStore>();
        services.TryAddSingleton<IDownloadStagingProbe, FileSystemDownloadStagingProbe>();
        // The installer takes the runtime as a factory, so it is built here: the runtime, the staged
        // uv, the runtime folder under the chosen data root, and the components the intent needs.
        services.TryAddSingleton<IRuntimeInstaller>(sp => new PythonRuntimeInstaller(
            () => sp.GetRequiredService<IPythonRuntime>(),
            sp.GetRequiredService<IAppDataPaths>(),
            sp.GetService<IStagedUv>(),
            () => sp.GetService<IDataRootStore>()?.Current?.RuntimeRoot,
            RuntimeComponentsOnFile(sp),
            sp.GetService<TimeProvider>(),
            sp.GetService<IFreeSpaceProbe>()));
        // Registered as singletons, so the scope is shared between the surface
        // and the install and announces on Changed.
        services.TryAddSingleton<PhotographToolsInstallScope>();
        services.TryAddSingleton<IPhotographToolsInstall, PhotographToolsInstall>();
        services.TryAddSingleton<IModelsLocation, ModelsLocation>();
        services.TryAddSingleton<IDataRootLocation, DataRootLocation>();
        services.TryAddSingleton<IComputeIntentStore, JsonComputeIntentStore>();
        // IHardlinkProbe and IModelRegistry are not added by this method; GetRequiredService
        // throws on first resolve when nothing else has registered them.
        services.AddSingleton<IDataRootPresence>(sp => new StoreDataRootPresence(
            sp.GetRequiredService<IDataRootStore>(),
            sp.GetRequiredService<IHardlinkProbe>(),
            sp.GetRequiredService<IAppInstallLocation>()));
        // The components func reads the intent store and the install scope again on every call.
        // Without a store the intent falls back to CpuOnly, and without a scope
        // OnlyPhotographTools counts as false.
        services.AddSingleton<IRuntimePresence>(sp => new RuntimeInstallPresence(
            sp.GetRequiredService<IComputeIntentStore>(),
            sp.GetRequiredService<IRuntimeInstaller>(),
            () => TargetPlatform.Detect().Host,
            RuntimeComponentsOnFile(sp)));
        // PipelineOptions is looked up through GetService inside a lambda, each time the lambda
        // runs, so it may be absent and yield null.
        services.AddSingleton<IVendoredArtifacts>(sp => new VendoredArtifacts(
            () => sp.GetService<PipelineOptions>()));
        // With CALLETEC_MODEL_MIRROR_URL set, the registry's addresses point at the mirror on this
        // machine (stubs/model-server); the files' lengths and digests stay as published.
        if (MirroredModelRegistry.FromEnvironment() is { } mirror)
        {
            services.Replace(ServiceDescriptor.Singleton<IModelRegistry>(sp => new MirroredModelRegistry(
                ModelRegistry.For(sp.GetRequiredService<Calletec.Core.Training.IBaseModelProfile>()), mirror)));
        }
        services.AddSingleton<IModelPresence>(sp => new ComputeIntentModelPresence(
            sp.GetRequiredService<IComputeIntentStore>(),
            sp.GetRequiredService<IModelRegistry>(),
            sp.GetRequiredService<IDataRootStore>()));
        // As singletons, the steps keep their state for the container's whole lifetime.
        services.AddSingleton<DataRootStep>();
        services.AddSingleton<RuntimeInstallStep>();
        services.AddSingleton<DownloadManagerStep>();
        return services;
    }

    /// <summary>
    /// The engine set the recorded intent means, for the card's waiting row:
    /// computed as one read per call from the application's own stores and the
    /// host's capability, so neither the app nor the manager keeps a mutable
    /// number.
    /// </summary>
    internal static Func<IReadOnlyList<RuntimeComponent>> RuntimeComponentsOnFile(IServiceProvider services) =>
        () => RuntimeComponentsHere.For(
            services.GetService<IComputeIntentStore>()?.Current ?? ComputeIntent.Unanswered,
            LocalGpuPlatform.CanHostCuda,
            services.GetService<PhotographToolsInstallScope>()?.OnlyPhotographTools ?? false);
}
