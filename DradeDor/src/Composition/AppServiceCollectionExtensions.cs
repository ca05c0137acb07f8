/*
 * Builds the app's dependency-injection graph in one pass: shell windows and view models, run and
 * activity state, photo import and folder browsing with a bounded thumbnail cache, wizard steps,
 * ceremony sections, country signals, cloud notices, licensing, updates and offline model choice.
 * Almost every registration uses TryAdd, so anything registered before this call wins and a second
 * call adds no duplicates, except the plain Add registrations. The model-choice slice shares one
 * GpuMemoryReading between the synchronous eligibility answer and the scheduler's awaited check.
 * That reading caches a single probe task and replaces it only after a failure has aged past
 * RetryAfter.
 */
using Avalonia;
using DradeDor.Ceremony.Passage;
using DradeDor.Controls;
using DradeDor.Diagnostics;
using DradeDor.Launching;
using DradeDor.Motion;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;
using DradeDor.Wizard.Steps;
using DradeDor.Licensing;
using DradeDor.Navigation;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.ModelChoice;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Notifications;
using Calletec.Infrastructure.Cloud;
using DradeDor.Sections;
using DradeDor.Sections.Settings;
using DradeDor.Sections.Work;
using DradeDor.Update;
using DradeDor.Viewer;
using DradeDor.Views;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.OutputMark;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace DradeDor.Composition;

/// <summary>
/// Builds the shell's service graph.
/// </summary>
public static partial class AppServiceCollectionExtensions
{
    /// <summary>
    /// Entry point for the shell's registrations; returns the same collection so calls can be
    /// chained.
    /// </summary>
    public static IServiceCollection AddDradeDor(this IServiceCollection services)
    {
        // Fails fast on a null collection before any registration is attempted.
        ArgumentNullException.ThrowIfNull(services);

        // Feel settings before anything that triggers motion: MotionSettings resolves at
        // AppMotion construction, so the saved UI style must already be applied by then.
        services.TryAddSingleton<IMotionSettings>(_ => MotionSettingsFactory.Create());
        services.TryAddSingleton<Calletec.Infrastructure.Hostinger.IHostingerOAuthUrlLauncher, HostingerOAuthUrlLauncher>();
        // AppMotion reads the current Avalonia application's resources when first resolved, so it
        // must be resolved after the application exists.
        services.TryAddSingleton<IAppMotion>(sp => AppMotion.FromResources(Avalonia.Application.Current, sp.GetRequiredService<IMotionSettings>()));
        services.TryAddSingleton<AppExit>();
        // The delegate resolves AppExit only when a relaunch actually runs, not when AppRelaunch
        // is built.
        services.TryAddSingleton<IAppRelaunch>(sp => new AppRelaunch(
            () => sp.GetRequiredService<AppExit>().Exit()));

        // Close-window prompt: the choice maps onto the same shutdowns everything else uses.
        services.TryAddSingleton(sp => new WindowCloseAsk(
            sp.GetRequiredService<IWorkInProgress>(),
            sp.GetRequiredService<INoticeBox>(),
            sp.GetService<TimeProvider>(),
            settleCap: null,
            runs: sp.GetService<IRunState>()));
        // The view model, busy state and window are singletons, so every consumer shares one main
        // window and its state.
        services.TryAddSingleton<MainWindowViewModel>();
        services.TryAddSingleton<DradeDor.Navigation.ShellBusy>();
        services.TryAddSingleton<MainWindow>();

        services.TryAddSingleton<WorkShellFactory>(CreateWorkShellFactory);
        // Train again on the passage takes the cloud's path, through the new-likeness screen, when
        // Calletec Cloud is where that screen trains.
        services.TryAddSingleton<ICalletecCloudTrainAgain>(sp => new DradeDor.Sections.NewLikeness.NewLikenessCloudTrainAgain(
            () => sp.GetService<DradeDor.Sections.NewLikeness.NewLikenessViewModel>(),
            () => sp.GetService<DradeDor.Sections.CloudGpu.CloudGpuViewModel>(),
            sp.GetRequiredService<ICalletecCloudJobStarter>(),
            sp.GetService<ICalletecCloudJobJournal>(),
            watch => sp.GetRequiredService<WorkShellFactory>().FollowCloudTrainWatch(watch)));
        services.TryAddSingleton<RootShellViewModel>(CreateRootShellViewModel);

        // Shell status, activity and run state.
        services.TryAddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();
        services.TryAddSingleton<StatusAreaViewModel>();
        // Job activity view models are transient: each resolution gets a fresh instance, unlike
        // the singleton areas around them.
        services.TryAddTransient<JobActivityViewModel>();
        services.TryAddSingleton<IWorkInProgress, WorkInProgress>();
        services.TryAddSingleton<ActivityAreaViewModel>();
        // The factory resolves IRunInFlight once; the IRunState registration below forwards to
        // that same singleton rather than creating a second one.
        services.TryAddSingleton<IRunInFlight>(CreateRunInFlight);
        // The run state is the same instance as the run in flight.
        services.TryAddSingleton<IRunState>(sp => sp.GetRequiredService<IRunInFlight>());
        services.TryAddSingleton<IRunAsked, RunAsked>();

        // Shared controls and diagnostics.
        services.TryAddSingleton<IImageViewer, ImageViewer>();
        services.TryAddSingleton<INoticeBox, NoticeBox>();
        services.TryAddSingleton<ITechnicalRecord, TechnicalRecord>();
        services.TryAddSingleton<ITextClipboard, TopLevelTextClipboard>();
        services.TryAddSingleton<IStartupLog, StartupLog>();

        // Onboarding, the ceremony arc and acquisition.
        services.AddCalletecOnboarding();
        services.AddSingleton<HardwareCertificationStep>();
        services.AddCalletecCeremonyArc();
        services.AddCalletecAcquisition();
        services.TryAddSingleton<ICalletecTrainingSetupChoice, MachineSetupTrainingSetupChoice>();

        // Work wizard.
        services.AddCalletecWizard();
        services.TryAddSingleton<IStagedModelLocator, StagedModelLocator>();

        // Wizard project staging (the WPF main window's import/crop actions, ported).
        services.TryAddSingleton<IProjectImportService, JobProjectImportService>();
        services.TryAddSingleton<ICropCopyService, JobCropCopyService>();
        services.TryAddSingleton<IPhotographIntake, PhotographIntake>();
        services.TryAddSingleton<IPhotographClipboard, PhotographClipboard>();
        services.TryAddSingleton<IPhotographFetch, PhotographFetch>();
        services.TryAddSingleton<IDroppedFilePromise>(_ => DroppedFilePromiseFactory.Create());
        services.TryAddSingleton<IPhotographPicker, AvaloniaPhotographPicker>();
        // The screens that ask whether the runtime is here (New likeness, Settings, Machine) take the resolver as a delegate.
        services.TryAddSingleton<Func<Calletec.Runtime.Resolution.IRuntimeResolver>>(sp => () => sp.GetRequiredService<Calletec.Runtime.Resolution.IRuntimeResolver>());

        // Folder browsing for the wizard project step (EPIC 14.0): enumerate and page the
        // selected folder's photographs, show thumbnails.
        services.TryAddSingleton<IFolderBrowseSource, FileSystemFolderBrowseSource>();
        // Each dependency is wrapped in a delegate, so the reader looks it up when used; if no
        // data root is current, the projects root it gets is null.
        services.TryAddSingleton<IPhotographReader>(sp => new BackendPhotographReader(
            () => sp.GetService<IProcessRunner>(),
            () => sp.GetService<IPythonRuntime>(),
            () => sp.GetService<PipelineOptions>(),
            () => sp.GetService<IDataRootStore>()?.Current?.ProjectsRoot));
        // Bounded so the browsing view never holds every decoded photograph in the process
        // at once (256 MiB, 1024 thumbnails).
        services.TryAddSingleton<IThumbnailLoader>(sp =>
            new CachingThumbnailLoader(new BitmapThumbnailLoader(
                sp.GetRequiredService<IFolderBrowseSource>(),
                sp.GetRequiredService<IPhotographReader>()), 256L * 1024 * 1024, 1024));
        // Full-size images skip the caching decorator used for thumbnails, so each load goes
        // straight to the bitmap loader.
        services.TryAddSingleton<IOriginalImageLoader>(sp => new BitmapOriginalImageLoader(
            sp.GetRequiredService<IFolderBrowseSource>(),
            sp.GetRequiredService<IPhotographReader>()));
        services.TryAddSingleton<FolderPreviewViewModel>();

        // Wizard steps use Add, not TryAdd, so all four are kept; resolving
        // IEnumerable<IMainWizardStep> yields them in registration order: project, validate,
        // caption, train settings.
        services.AddSingleton<IMainWizardStep, ProjectStep>();
        services.AddSingleton<IDatasetFixService, DatasetFixService>();
        services.AddSingleton<IDatasetPreparer, DatasetPreparer>();
        services.AddSingleton<IMainWizardStep, ValidateStep>();
        services.AddSingleton<IMainWizardStep, CaptionStep>();
        services.AddSingleton<IMainWizardStep, TrainSettingsStep>();

        // Ceremony passage and the sections.
        services.TryAddSingleton<ITurboPrefetch, NoOpTurboPrefetch>();
        services.TryAddSingleton<IRenderModelArrival, RenderModelArrivalProbe>();
        services.AddCalletecCeremonyPassage();
        services.AddCalletecSections();

        // Country signals for the output mark: no payment card country here; the connection
        // country comes from the cloud when its options are configured.
        services.TryAddSingleton<IPaymentCardCountry, NoPaymentCardCountry>();
        // The factory runs once on first resolution; whether cloud options are registered at that
        // moment fixes the connection-country source for the process.
        services.TryAddSingleton<IConnectionCountry>(sp =>
        {
            var options = sp.GetService<CalletecSecureCloudOptions>();
            if (options is null)
            {
                return new NoConnectionCountry();
            }
            return new CalletecCloudConnectionCountry(options);
        });
        services.TryAddSingleton<DeclaredCountryChoice>();
        // Optional services are fetched with GetService and passed as null when absent; only the
        // UI dispatcher is required.
        services.TryAddSingleton<CalletecCloudAnswerAvailability>(sp =>
            CalletecCloudAnswerAvailability.FromCatalog(
                sp.GetService<ICalletecCloudTierCatalog>(),
                sp.GetRequiredService<IUiDispatcher>(),
                sp.GetService<ICalletecCloudSession>(),
                sp.GetService<ITechnicalRecord>(),
                sp.GetService<INoticeBox>()));

        // Cloud notices: none without cloud options, e-mail notifications none without settings.
        services.TryAddSingleton<ICalletecCloudNotifier>(sp =>
        {
            var options = sp.GetService<CalletecSecureCloudOptions>();
            return options is null ? null! : new CalletecCloudNotifier(options);
        });
        services.TryAddSingleton<EmailNotifications>(sp =>
        {
            var settings = sp.GetService<ISettingsStore>();
            return settings is null
                ? null!
                : new EmailNotifications(
                    settings,
                    sp.GetService<ICalletecCloudNotifier>(),
                    sp.GetService<ICalletecCloudSession>(),
                    sp.GetService<DownloadManagerStep>(),
                    sp.GetService<IUiDispatcher>());
        });
        // TryAddEnumerable adds PreparingStep to the onboarding steps only if that same
        // implementation is not already registered for IOnboardingStep.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IOnboardingStep, PreparingStep>());

        // Public cloud licensing (EPIC 4.16 stage two).
        services.AddCalletecLicensingApp();

        services.AddCalletecUpdate();

        // Offline model choice: the model answers, downloads, memory fit and license
        // decisions the Work wizard renders once per recipe.
        AddDradeDorModelChoice(services);

        // Returns the caller's collection after all registrations.
        return services;
    }

    /// <summary>
    /// The offline model-choice slice with its App providers: the data-root layout, the
    /// selected GPU's total memory, the metered-connection reading and the model improvements
    /// scheduler.
    /// </summary>
    internal static IServiceCollection AddDradeDorModelChoice(this IServiceCollection services)
    {
        // The shared model-choice parts are added first, so any of the TryAdd registrations below
        // that they already cover are skipped.
        services.AddCalletecModelChoiceParts();

        // The App's memory source: the selected GPU's total (hardware probe), read
        // synchronously by the host's eligibility call. A user override of selection wins. A
        // reading that cannot be reached now is retried after a bounded backoff.
        services.TryAddSingleton(sp => new GpuMemoryReading(
            sp.GetService<IHardwareProbe>(), sp.GetService<IGpuSelectionStore>()));
        // GpuVramMb is given the Read method itself, not a value, so each options instance reads
        // the current GPU memory whenever it asks rather than a snapshot from construction time.
        services.TryAddSingleton<IModelChoiceService>(sp =>
        {
            // The user's storage arrangement shapes every answer: state and recipes under the
            // current data root, or under the default install layout.
            return new DataRootModelChoice(
                state: () => sp.GetService<IDataRootStore>()?.Current,
                defaultRoot: AppDataPaths.DefaultRoot,
                createAt: (state, recipes) => ModelChoiceServiceCollectionExtensions.CreateService(sp, new ModelChoiceOptions
                {
                    StateDirectory = state,
                    RecipesRoot = recipes,
                    GpuVramMb = sp.GetRequiredService<GpuMemoryReading>().Read,
                }));
        });

        // The metered-connection reading and the model improvements scheduler, hosted unless
        // this process is the worker.
        services.TryAddSingleton<IMeteredConnection, WindowsMeteredConnection>();
        // The scheduler's update path is wired only when an UpdateCoordinator is registered;
        // without one, both the download route and the can-update check are null.
        services.TryAddSingleton(sp => new ModelImprovements(
                // Resolve the service on each pass instead of capturing it: prefetch
                // then skips while no data root is chosen.
                service: () =>
                {
                    var store = sp.GetService<IDataRootStore>();
                    return store?.Current is null
                        ? null
                        : sp.GetService<IModelChoiceService>();
                },
                dispatcher: sp.GetRequiredService<IUiDispatcher>(),
                freeSpace: sp.GetService<IFreeSpaceProbe>() ?? new DriveInfoFreeSpaceProbe(),
                metered: sp.GetRequiredService<IMeteredConnection>(),
                runState: sp.GetService<IRunState>(),
                work: sp.GetService<IWorkInProgress>(),
                updateCalletec: sp.GetService<DradeDor.Update.UpdateCoordinator>() is { } updates
                    ? ModelImprovements.Through(updates)
                    : null,
                gpuMemory: sp.GetRequiredService<GpuMemoryReading>().ReadAsync,
                canUpdateHere: sp.GetService<DradeDor.Update.UpdateCoordinator>() is { } coordinator
                    ? () => CanUpdateHere(coordinator)
                    : null));
        // The comparison is ordinal and case-sensitive: only the exact value "calletec.worker"
        // suppresses the hosted scheduler, and an unset variable leaves it hosted.
        if (!string.Equals(Environment.GetEnvironmentVariable("CALLETEC_TELEMETRY_SERVICE"),
                "calletec.worker", StringComparison.Ordinal))
        {
            services.AddHostedService<ModelImprovementsHost>();
        }

        // Returns the collection so the caller can keep chaining.
        return services;
    }

    /// <summary>Whether this instance can own an update transaction.</summary>
    private static bool CanUpdateHere(DradeDor.Update.UpdateCoordinator updates)
    {
        // Only InvalidOperationException from IsSupported is treated as "cannot update here"; any
        // other exception still propagates to the scheduler.
        try
        {
            return updates.IsSupported;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Starts the model improvements scheduler with the shell.</summary>
    private sealed class ModelImprovementsHost(ModelImprovements improvements) : IHostedService
    {
        /// <summary>
        /// Start is called synchronously and a completed task returned, so host startup does not
        /// wait on any scheduling work.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            improvements.Start();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stopping disposes the scheduler outright; the host does not resolve it again afterwards.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            improvements.Dispose();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The total memory (MB) of the GPU the offline worker will select, read by the App's own
    /// hardware probe: the first reading is kicked off in the background because the
    /// probe is asynchronous while eligibility calls are synchronous — until it completes the
    /// reading is unknown. The persisted GPU selection, when it carries a total, answers
    /// without a probe. Kick-off and retry run under a lock.
    /// </summary>
    internal sealed class GpuMemoryReading(IHardwareProbe? probe, IGpuSelectionStore? selection,
        TimeProvider? clock = null)
    {
        /// <summary>
        /// The deadline one probe attempt runs under.
        /// </summary>
        public static readonly TimeSpan Bound = TimeSpan.FromSeconds(30);

        /// <summary>
        /// How soon a failed reading is retried. Every wizard open polls this reading, so
        /// without it one failure cached a null for the whole install.
        /// </summary>
        public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);

        private readonly IHardwareProbe? _probe = probe;
        private readonly IGpuSelectionStore? _selection = selection;
        /// <summary>
        /// The clock is injectable so the RetryAfter window can be driven in tests; it defaults to
        /// system time.
        /// </summary>
        private readonly TimeProvider _clock = clock ?? TimeProvider.System;
        /// <summary>
        /// One gate guards both the cached task and the failure time, which the probe's own failure
        /// path also writes.
        /// </summary>
        private readonly Lock _gate = new();

        /// <summary>One probe's outcome: the memory reading, and whether the probe failed.</summary>
        private sealed record Probed(int? Mb, bool Failed);

        /// <summary>The reading task; null until the first Read, then swapped if a failure ages out.</summary>
        private Task<Probed>? _read;

        /// <summary>When the current reading failed; retried once RetryAfter has passed.</summary>
        private DateTimeOffset _failedAt;

        /// <summary>The total memory (MB) of the GPU the worker will select; null while the
        /// probe runs or when this host cannot power it. Never waits on the probe —
        /// ReadAsync is the awaited form.</summary>
        public int? Read()
        {
            // A saved selection with a positive total answers at once; a missing selection, or a
            // total of zero or less, falls through to the probe.
            var selected = _selection?.Selection;
            if (selected is { TotalMb: > 0 } chosen)
            {
                return chosen.TotalMb;
            }

            // Starts the probe if none is cached, but only a finished task yields a number; a
            // running probe reads as null until a later call.
            var read = Probe();
            // Read never blocks: it returns a number only when the cached task has already
            // completed successfully, otherwise null.
            return read.IsCompletedSuccessfully ? read.Result.Mb : null;
        }

        /// <summary>The awaited reading: same cache as Read, so a recheck does not start a
        /// second probe.</summary>
        public async Task<int?> ReadAsync()
        {
            // Same shortcut as Read, so an awaiting caller with a saved total never triggers a
            // probe.
            var selected = _selection?.Selection;
            if (selected is { TotalMb: > 0 } chosen)
            {
                return chosen.TotalMb;
            }

            // Awaits the same cached task that Read uses, so concurrent readers share one probe
            // instead of starting their own.
            return (await Probe().ConfigureAwait(false)).Mb;
        }

        private Task<Probed> Probe()
        {
            // The check and the swap happen under the lock, so two callers cannot both drop a
            // failed task and start two probes.
            lock (_gate)
            {
                // A failed reading ages out so the next use retries the probe — one hiccup
                // must not leave memory-gated recipes answering "GPU memory unknown" for
                // the whole install.
                if (_read is { IsCompletedSuccessfully: true, Result.Failed: true }
                    && _clock.GetUtcNow() - _failedAt >= RetryAfter)
                {
                    _read = null;
                }
                // Without a probe the cached result is a completed non-failure with no memory, so
                // it never ages out and stays null for the life of the instance.
                return _read ??= _probe is null
                    ? Task.FromResult(new Probed(null, false))
                    // Probe on a background task with its own deadline: a caller with UI
                    // affinity must never wait on the probe — the first reading arrives on a
                    // later call instead.
                    : Task.Run(async () =>
                    {
                        try
                        {
                            // Each attempt gets its own 30-second token; the source is disposed
                            // when the attempt ends, whether it succeeds or fails.
                            using var cancel = new CancellationTokenSource(Bound);
                            var snapshot = await _probe.ProbeGpusAsync(cancel.Token).ConfigureAwait(false);
                            // With several GPUs the largest TotalMb is reported: for GPUs of 8192
                            // and 24576 MB the reading is 24576. No GPUs gives a null that counts
                            // as a success and is never retried.
                            return new Probed(snapshot.Gpus.Count == 0
                                ? null
                                : snapshot.Gpus.Max(g => g.TotalMb), false);
                        }
                        catch (Exception)
                        {
                            // The failure time is written under the gate before the task
                            // completes. For example, a failure at 10:00 is reused at 10:03, and
                            // the first call at or after 10:05 starts a new probe.
                            lock (_gate)
                            {
                                _failedAt = _clock.GetUtcNow();
                            }
                            // Exceptions are caught and turned into a failed result, so the task
                            // completes successfully and Read reports null instead of throwing.
                            return new Probed(null, true);
                        }
                    });
            }
        }
    }
}
