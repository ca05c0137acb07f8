/*
 * Registers, into one service collection, the view models for the studio's sections (scenes, new
 * likeness, library, retirement, activity area, settings, cloud GPU, machine, about and home)
 * together with the stores and services each one needs. Nearly every entry uses TryAdd, so a
 * registration made before this method runs takes precedence over the default here. The presence
 * checks only see descriptors already added when this runs, so any optional cloud, consent or
 * account services must be registered first. Services are built lazily on first resolution, and
 * most optional dependencies are fetched with GetService, which returns null when nothing is
 * registered.
 */
using DradeDor.Likeness;
using DradeDor.Sections.About;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.CloudRegion;
using DradeDor.Sections.Consent;
using DradeDor.Sections.Home;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.Library;
using DradeDor.Sections.Library.Voice;
using DradeDor.Sections.Machine;
using DradeDor.Sections.NewLikeness;
using DradeDor.Sections.Retirement;
using DradeDor.Sections.Scenes;
using DradeDor.Sections.Settings;
using DradeDor.Diagnostics;
using DradeDor.Wizard;
using Calletec.Core.Cloud;
using Calletec.Core.Rendering;
using Calletec.Core.Training;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Policy;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Account;
using Calletec.Infrastructure.Scenes;
using Calletec.Infrastructure.Transfer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace DradeDor.Sections;

/// <summary>The Studio UI composition: the shell's sections' services, on their own seam.</summary>
public static class SectionsServiceCollectionExtensions
{
    /// <summary>Registers the shell's sections' ViewModels and the services each consumes.</summary>
    public static IServiceCollection AddCalletecSections(this IServiceCollection services)
    {
        // A null collection throws immediately, before anything is registered.
        ArgumentNullException.ThrowIfNull(services);
        services.AddCalletecContentPolicy();

        // Like every TryAddSingleton below, this is skipped if IOutputNsfwClassifier already has a
        // descriptor, so a host can swap in its own classifier by registering it earlier.
        services.TryAddSingleton<IOutputNsfwClassifier, NullOutputNsfwClassifier>();
        services.TryAddSingleton<DradeDor.Likeness.IChosenVersionJournal, DradeDor.Likeness.JsonLinesChosenVersionJournal>();
        services.TryAddSingleton<DradeDor.Likeness.IChosenVersion, DradeDor.Likeness.ChosenVersion>();
        // Only the chosen-version dependency comes from the container; the second constructor
        // argument is always null here.
        services.TryAddSingleton<DradeDor.Likeness.ITrainedRuns>(sp => new DradeDor.Likeness.TrainedRuns(
            sp.GetRequiredService<DradeDor.Likeness.IChosenVersion>(),
            null));
        services.TryAddSingleton<ISceneGallery, SceneGallery>();
        services.TryAddSingleton<IFinishedSceneStore, JsonLinesFinishedSceneStore>();
        // Concrete types registered under themselves, so consumers resolve them by class rather
        // than by interface.
        services.TryAddSingleton<JsonLinesRenderedFrameStore>();
        services.TryAddSingleton<RenderedFrameReconciler>();

        // Each dependency is wrapped in a delegate that calls GetService, so lookups happen when
        // the grader invokes them rather than at construction, and any of them may yield null.
        services.TryAddSingleton<ISceneGrader>(sp =>
            new BackendSceneGrader(
                () => sp.GetService<Calletec.Infrastructure.Processes.IProcessRunner>(),
                () => sp.GetService<Calletec.Runtime.IPythonRuntime>(),
                () => sp.GetService<Calletec.Infrastructure.Pipeline.PipelineOptions>(),
                () => sp.GetService<Calletec.Infrastructure.OutputMark.IOutputMarkProfile>(),
                () => sp.GetService<Calletec.Infrastructure.Journal.IAppDataPaths>()));

        // Same deferred-lookup pattern as the grader, with the staged model locator as an extra
        // delegate.
        services.TryAddSingleton<ISceneCutout>(sp =>
            new BackendSceneCutout(
                () => sp.GetService<Calletec.Infrastructure.Processes.IProcessRunner>(),
                () => sp.GetService<Calletec.Runtime.IPythonRuntime>(),
                () => sp.GetService<Calletec.Infrastructure.Pipeline.PipelineOptions>(),
                () => sp.GetService<DradeDor.Wizard.IStagedModelLocator>(),
                () => sp.GetService<Calletec.Infrastructure.OutputMark.IOutputMarkProfile>(),
                () => sp.GetService<Calletec.Infrastructure.Journal.IAppDataPaths>()));
        services.TryAddSingleton<ScenesViewModel>();

        services.TryAddSingleton<IUploadAgreementStore, FileUploadAgreementStore>();

        // The catalogue is added only if IPicturedConsentStore was registered before this call;
        // otherwise IModelConsentCatalogue stays unregistered unless the host adds it.
        if (services.Any(d => d.ServiceType == typeof(IPicturedConsentStore)))
        {
            services.TryAddSingleton<IModelConsentCatalogue, StoredModelConsentCatalogue>();
        }
        // The shipper is looked up through a delegate, so a missing ITrainingSetShipper surfaces
        // as null only when the screen asks for it.
        services.TryAddSingleton<ICloudAgeScreen>(
            sp => new ShippingCloudAgeScreen(
                () => sp.GetService<ITrainingSetShipper>()));
        services.TryAddSingleton<NewLikenessViewModel>();

        // IChosenVersion and IUiDispatcher are required and throw on resolution if absent; the
        // identity store and trained runs may be null.
        services.TryAddSingleton<Library.ILikenessLibrary>(
            sp => new ChosenVersionLikenessLibrary(
                sp.GetRequiredService<IChosenVersion>(),
                sp.GetService<ILikenessIdentityStore>(),
                sp.GetRequiredService<DradeDor.Navigation.IUiDispatcher>(),
                sp.GetService<ITrainedRuns>()));
        // Every dependency here uses GetService, so the registry can be built with any of them
        // missing.
        services.TryAddSingleton<ILikenessRegistry>(sp => new LikenessRegistry(
            sp.GetService<ILikenessIdentityStore>(),
            sp.GetService<IChosenVersion>(),
            sp.GetService<DradeDor.Ceremony.Passage.IPassageRecordStore>(),
            sp.GetService<Calletec.Core.Cloud.ICalletecCloudJobJournal>(),
            sp.GetService<IWizardProjectDraft>(),
            sp.GetService<ILikenessVoiceStates>()));
        services.AddCalletecVoice();
        // The no-op router is only the fallback; an ILibraryRouter registered earlier replaces it.
        services.TryAddSingleton<ILibraryRouter, NoOpLibraryRouter>();
        services.TryAddSingleton<LibraryViewModel>();

        services.TryAddSingleton<IRetirementJournal, JsonLinesRetirementJournal>();
        services.TryAddSingleton<IRetirementService, VerifiedRetirementService>();
        // The system clock is registered as an instance unless another TimeProvider, such as a
        // test clock, was added first.
        services.TryAddSingleton<TimeProvider>(TimeProvider.System);
        services.TryAddSingleton<RetirementViewModelFactory>();
        // Launch housekeeping: records past their retention hold, and voices that should be gone.
        services.AddHostedService<RecordRetentionAtLaunchHost>();

        services.TryAddSingleton<Navigation.IWorkInProgress, Navigation.WorkInProgress>();
        services.TryAddSingleton<Navigation.ActivityAreaViewModel>();

        services.TryAddSingleton<ISettingsStore, JsonSettingsStore>();
        services.TryAddSingleton<ReadingModeSettings>();
        services.TryAddSingleton<ReadingModeViewModel>();
        services.TryAddSingleton<IDirectorySizeProbe, RecursiveDirectorySizeProbe>();
        // With IAppDataPaths available the choice is persisted as JSON under it; without it an
        // unanswered store is used, so the service is always resolvable.
        services.TryAddSingleton<IComputeIntentStore>(sp =>
            sp.GetService<Calletec.Infrastructure.Journal.IAppDataPaths>() is { } archive
                ? new JsonComputeIntentStore(archive)
                : new UnansweredComputeIntentStore());
        // ActivatorUtilities passes the compute intent store explicitly and fills the remaining
        // constructor parameters from the container.
        services.TryAddSingleton<ISettingsMaintenance>(
            sp => ActivatorUtilities.CreateInstance<SettingsMaintenance>(sp, sp.GetRequiredService<IComputeIntentStore>()));
        // Consumers can take the delegate and defer resolving maintenance until they call it;
        // every call returns the same singleton.
        services.TryAddSingleton<Func<ISettingsMaintenance>>(
            sp => () => sp.GetRequiredService<ISettingsMaintenance>());
        services.TryAddSingleton<IDiskReclaim, FileSystemDiskReclaim>();
        services.TryAddSingleton<ISupersededModels, FileSystemSupersededModels>();
        services.TryAddSingleton<IModelFetchPreview>(sp => new ModelFetchPreview(
            sp.GetService<IModelRegistry>(),
            sp.GetRequiredService<IDataRootStore>(),
            sp.GetService<IComputeIntentStore>()));
        // RentedEndpointSetup exists only when the endpoint lifecycle was registered beforehand;
        // CloudGpuViewModel then receives null for it through GetService.
        if (services.Any(
                d => d.ServiceType == typeof(Calletec.Infrastructure.RunPod.Provision.IRentedEndpointLifecycle)))
        {
            services.TryAddSingleton<RentedEndpointSetup>();
        }
        services.TryAddSingleton<SettingsViewModel>();

        services.TryAddSingleton<RentedCardPlacementReading>();
        // RunPodCredit is registered only when the account API already is, so its required lookup
        // of that API runs only when the API has a descriptor.
        if (services.Any(d => d.ServiceType == typeof(IRunPodAccountApi)))
        {
            services.TryAddSingleton<RunPodCredit>(
                sp => new RunPodCredit(
                    sp.GetRequiredService<IRunPodAccountApi>(),
                    sp.GetService<Calletec.Infrastructure.RunPod.IProviderKeyStore>(),
                    sp.GetService<DradeDor.Licensing.ILinkLauncher>(),
                    sp.GetService<DradeDor.Navigation.IUiDispatcher>(),
                    sp.GetService<TimeProvider>()));
        }
        // Both dependencies are optional, so the source is always registered even without a home
        // region reader.
        services.TryAddSingleton<CloudHomeRegionSource>(
            sp => new CloudHomeRegionSource(
                sp.GetService<Calletec.Infrastructure.Cloud.ICalletecCloudHomeRegionReader>(),
                sp.GetService<DradeDor.Navigation.IUiDispatcher>()));
        // Arguments are positional and must follow the constructor's order exactly, including the
        // literal false between the job starter and the train lane store. Only
        // ReadingModeViewModel is required; every other argument may be null, including the
        // optional RentedEndpointSetup and RunPodCredit above.
        services.TryAddSingleton<CloudGpuViewModel>(
            sp => new CloudGpuViewModel(
                sp.GetRequiredService<ReadingModeViewModel>(),
                sp.GetService<Calletec.Infrastructure.RunPod.IProviderKeyStore>(),
                sp.GetService<DradeDor.Licensing.ILinkLauncher>(),
                sp.GetService<RentedEndpointSetup>(),
                sp.GetService<Calletec.Infrastructure.RunPod.ICloudStorageChoiceStore>(),
                sp.GetService<Calletec.Infrastructure.RunPod.IGpuCatalogueFeed>(),
                sp.GetService<IWizardProjectDraft>(),
                sp.GetService<Calletec.Infrastructure.RunPod.IRentedGpuChoiceStore>(),
                sp.GetService<Navigation.IRunState>(),
                sp.GetService<DradeDor.Navigation.IUiDispatcher>(),
                sp.GetService<Calletec.Infrastructure.RunPod.IDataCenterCatalogueFeed>(),
                sp.GetService<RentedCardPlacementReading>(),
                sp.GetService<Calletec.Infrastructure.RunPod.IRentedRunStores>(),
                sp.GetService<Calletec.Infrastructure.RunPod.IRentedRunStoreOwnership>(),
                sp.GetService<Calletec.Infrastructure.RunPod.IS3ApiPresence>(),
                sp.GetService<Calletec.Infrastructure.RunPod.IRunPlaceChoiceStore>(),
                sp.GetService<Calletec.Infrastructure.RunPod.IRenderSessionSettingsStore>(),
                sp.GetService<Calletec.Infrastructure.RunPod.IRenderSessionStore>(),
                sp.GetService<Calletec.Infrastructure.RunPod.StandingStoreSwitch>(),
                sp.GetService<TimeProvider>(),
                sp.GetService<Calletec.Infrastructure.Cloud.ICloudGpuProviderChoiceStore>(),
                sp.GetService<DradeDor.Controls.INoticeBox>(),
                sp.GetService<RunPodCredit>(),
                sp.GetService<Calletec.Core.Cloud.ICalletecCloudTierCatalog>(),
                sp.GetService<Calletec.Core.Cloud.ICalletecCloudCapabilityCatalog>(),
                sp.GetService<Calletec.Core.Cloud.ICalletecCloudOptInStore>(),
                sp.GetService<Calletec.Core.Cloud.ICalletecTrainingSetupChoice>(),
                sp.GetService<Calletec.Core.Cloud.ICalletecCloudTierSelectionStore>(),
                sp.GetService<Calletec.Core.Cloud.ICalletecCloudAllowance>(),
                sp.GetService<Calletec.Core.Cloud.ICalletecCloudJobStarter>(),
                false,
                sp.GetService<Calletec.Core.Cloud.ICalletecCloudTrainLaneStore>(),
                sp.GetService<Calletec.Core.Cloud.ICalletecCloudTrainLaneQuoter>(),
                sp.GetService<Calletec.Infrastructure.Cloud.ICalletecCloudSession>(),
                sp.GetService<Diagnostics.ITechnicalRecord>(),
                sp.GetService<Calletec.Core.Cloud.ICalletecCloudCreditCheckout>(),
                sp.GetService<Calletec.Core.Cloud.ICalletecCloudStartFailureLog>(),
                sp.GetService<CloudHomeRegionSource>(),
                sp.GetService<Calletec.Core.Cloud.ICalletecCloudJobJournal>()));

        // Built by hand because several inputs are derived from other services rather than
        // resolved directly.
        services.TryAddSingleton<MachineViewModel>(sp =>
        {
            var sampler = sp.GetService<ISystemTelemetrySampler>();
            var jobs = sp.GetService<IJobService>();
            // Falls back to the system clock if no TimeProvider resolves, even though one is
            // normally registered above.
            var time = sp.GetService<TimeProvider>() ?? TimeProvider.System;
            var dispatcher = sp.GetRequiredService<DradeDor.Navigation.IUiDispatcher>();
            var smi = sp.GetService<INvidiaSmiShim>();
            // Card inventory exists only when an nvidia-smi shim is registered; otherwise the view
            // model gets null.
            var cards = smi is not null ? new NvidiaSmiCardInventory(smi) : null;
            var host = new HostMachineInventory();
            var baseModel = sp.GetService<IBaseModelProfile>();
            // The keyed "worker" job service is looked up on every delegate call, yielding null
            // while no keyed registration exists.
            Func<IJobService?> workerJobs = () => sp.GetKeyedService<IJobService>("worker");
            var workInProgress = sp.GetService<Navigation.IWorkInProgress>();
            var gpuSelection = sp.GetService<IGpuSelectionStore>();
            var dataRoot = sp.GetService<IDataRootStore>();
            WorkDriveInventory? workDrive = null;
            // The work drive inventory needs all three of data root, app data paths and free space
            // probe; if any is missing it stays null.
            if (dataRoot is not null
                && sp.GetService<Calletec.Infrastructure.Journal.IAppDataPaths>() is { } paths
                && sp.GetService<IFreeSpaceProbe>() is { } freeSpace)
            {
                workDrive = new WorkDriveInventory(dataRoot, paths, freeSpace);
            }
            return new MachineViewModel(
                sampler,
                jobs,
                time,
                dispatcher,
                cards,
                host,
                baseModel,
                workerJobs,
                workInProgress,
                gpuSelection,
                workDrive,
                sp.GetService<IComputeIntentStore>(),
                sp.GetService<IModelRegistry>(),
                sp.GetService<DradeDor.FirstRun.IModelPresence>(),
                sp.GetService<Func<Calletec.Runtime.Resolution.IRuntimeResolver>>(),
                sp.GetService<IPhotographToolsInstall>());
        });

        services.TryAddSingleton<ILicenceTextSource, EmbeddedLicenceTextSource>();
        services.TryAddSingleton<AboutViewModel>();

        // The logger is created only when a logger factory is registered, with the category
        // "RunsClassified"; the second argument is always null.
        services.TryAddSingleton<RunsClassified>(sp => new RunsClassified(
            sp.GetService<ILoggerFactory>()?.CreateLogger(nameof(RunsClassified)),
            null));
        // The dispatcher and RunsClassified are required, and RunsClassified is always registered
        // just above.
        services.TryAddSingleton<IWaitingOnReturn>(sp => new WaitingOnReturnReader(
            sp.GetRequiredService<DradeDor.Navigation.IUiDispatcher>(),
            sp.GetService<IWizardProjectDraft>(),
            sp.GetService<IChosenVersion>(),
            sp.GetService<DradeDor.Ceremony.Passage.IPassageRecordStore>(),
            sp.GetService<ILikenessIdentityStore>(),
            sp.GetRequiredService<RunsClassified>(),
            sp.GetService<Navigation.IRunState>()));
        services.TryAddSingleton<HomeViewModel>();

        // Returns the same collection so calls can be chained.
        return services;
    }
}
