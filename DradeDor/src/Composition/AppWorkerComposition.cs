using System.IO;
using DradeDor.Ceremony.Passage;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Wizard;
using Calletec.Core.Licensing;
using Calletec.Core.Training;
using Calletec.Core.Rendering;
using Calletec.Infrastructure;
using Calletec.Worker;
using Calletec.Worker.Client;
using Calletec.Worker.Hosting;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.ModelChoice;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transfer;
using Calletec.Infrastructure.Transport;
using Calletec.Worker.Render;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;
using Calletec.Worker.Training;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DradeDor.Composition;

public static class AppWorkerComposition
{
    private const string BackendDirEnvVar = "CALLETEC_BACKEND_DIR";
    private const string WorkerLockEnvVar = "CALLETEC_WORKER_LOCK";
    private const string AccelerateEnvVar = "CALLETEC_ACCELERATE";
    private const string TrainPythonEnvVar = "CALLETEC_TRAIN_PYTHON";
    private const string MusubiRootEnvVar = "CALLETEC_MUSUBI_ROOT";
    private const string RawModelEnvVar = "CALLETEC_RAW_MODEL";
    private const string VaeEnvVar = "CALLETEC_VAE";
    private const string TextEncoderEnvVar = "CALLETEC_TEXT_ENCODER";
    private const string RenderPythonEnvVar = "CALLETEC_RENDER_PYTHON";

    private const string RenderScriptEnvVar = "CALLETEC_RENDER_SCRIPT";
    private const string GenerateScriptEnvVar = "CALLETEC_GENERATE_SCRIPT";
    private const string TurboDitEnvVar = "CALLETEC_TURBO_DIT";
    private const string RenderGuidanceEnvVar = "CALLETEC_RENDER_GUIDANCE";
    private const string RenderNegativeEnvVar = "CALLETEC_RENDER_NEGATIVE";

    /// <summary>
    /// The worker side of the app, installed in the app's own composition root. The
    /// option registrations are replaced in place and the singletons are try-adds, so a
    /// second installation does not register them twice.
    /// </summary>
    public static IServiceCollection AddDradeDorWorker(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A second installation REPLACES the options rather than adding alongside them:
        // the passage resolves one WorkerHostOptions, and a second registration would make
        // resolving it ambiguous.
        services.RemoveAll<WorkerHostOptions>();

        // One follower per process, resolved once: a fresh one per resolution would forget the
        // in-use worker between calls.
        services.TryAddSingleton<WorkerLockFollower>(
            sp => new WorkerLockFollower(() => ResolveWorkerLockPathFromStore(sp.GetRequiredService<IDataRootStore>())));
        services.TryAddSingleton<IWorkerHostOptionsSource>(sp => sp.GetRequiredService<WorkerLockFollower>());

        services.AddTransient<WorkerHostOptions>(sp =>
            sp.GetRequiredService<IWorkerHostOptionsSource>().Reach());
        services.TryAddSingleton<IWorkerLauncher>(_ =>
            ProcessWorkerLauncher.ForCurrentProcess()
            ?? throw new InvalidOperationException("Cannot resolve the current process path to launch a worker."));

        // An application's own type-registered copy of the passage is REPLACED, the same
        // rule the options follow.
        var launchOrAttachRegistration = services.FirstOrDefault(d =>
            d.ServiceType == typeof(IWorkerLaunchOrAttach) &&
            d.ImplementationType == typeof(WorkerLaunchOrAttach));
        if (launchOrAttachRegistration is not null)
        {
            services.Remove(launchOrAttachRegistration);
        }

        services.TryAddSingleton<IWorkerLaunchOrAttach>(sp =>
        {
            var options = sp.GetRequiredService<IWorkerHostOptionsSource>();
            var launcher = sp.GetRequiredService<IWorkerLauncher>();

            var journal = sp.GetRequiredService<IJobJournal>();
            var gate = sp.GetService<IEntitlementGate>() ?? new PermissiveEntitlementGate();
            // The remote shipper, the remote choice, the render road and the run state are
            // optional: each is passed as whatever the container holds, or null.
            return new WorkerLaunchOrAttach(
                options,
                launcher,
                journal,
                gate,
                WorkerLaunchOrAttach.DefaultConnectTimeout,
                WorkerLaunchOrAttach.DefaultAdvertisedProbeTimeout,
                sp.GetService<ITrainingSetShipper>(),
                sp.GetService<IRemoteExecutionChoiceStore>(),
                sp.GetService<IRenderRoad>(),
                sp.GetService<DradeDor.Navigation.IRunState>(),
                sp.GetService<DradeDor.Navigation.IRunAsked>());
        });

        // The launcher guard names the worker THIS install will launch -- the current
        // worker lock -- read on each call, so a folder change reaches it too.
        services.TryAddSingleton<IWorkerStopper>(sp =>
            new CurrentLockWorkerStopper(() => sp.GetRequiredService<WorkerHostOptions>().LockPath));

        // The base model catalogue and its collaborators.
        services.AddCalletecBaseModel();

        RemoveAll<TrainingRunnerOptions>(services);
        services.AddTransient<TrainingRunnerOptions>(BuildTrainingRunnerOptions);

        // The readiness gate reads the training options fresh per check, without
        // pinning the card.
        services.TryAddSingleton<ITrainingReadiness>(sp => new TrainingReadiness(
            () => BuildTrainingRunnerOptions(sp, pinTheCard: false),
            sp.GetService<IRenderReadiness>()));
        RemoveAll<RenderRunnerOptions>(services);
        services.AddTransient<RenderRunnerOptions>(BuildRenderRunnerOptions);

        // Resolved fresh per use, so every path an image job reads follows the
        // current data root.
        RemoveAll<PipelineOptions>(services);
        services.AddTransient<PipelineOptions>(BuildPipelineOptions);

        // Keyed "worker": a job service backed by the worker. The factory resolves no
        // options snapshot: it names the CURRENT lock on each call.
        services.AddKeyedSingleton<Calletec.Infrastructure.Jobs.IJobService>(
            "worker",
            (sp, _) => new WorkerBackedJobService(
                () => sp.GetRequiredService<WorkerHostOptions>().LockPath,
                WorkerLaunchOrAttach.DefaultConnectTimeout));

        return services;
    }

    private static void RemoveAll<T>(IServiceCollection services) => services.RemoveAll<T>();

    /// <summary>
    /// The worker lock path a host resolves by --lock, the CALLETEC_WORKER_LOCK
    /// environment variable, or the data root's default:
    /// <c>&lt;data root&gt;\worker.lock</c>.
    /// </summary>
    public static string ResolveWorkerLockPath(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        var fromArgs = ValueAfter(args, "--lock");
        if (fromArgs is { Length: > 0 })
        {
            return Path.GetFullPath(fromArgs);
        }

        return ResolveWorkerLockPathFromStore(
            new JsonDataRootStore(new AppDataPaths()));
    }

    /// <summary>
    /// The worker lock path a running process resolves: CALLETEC_WORKER_LOCK when set and
    /// otherwise the data root's default, read FRESH from the store.
    /// </summary>
    private static string ResolveWorkerLockPathFromStore(IDataRootStore store)
    {
        ArgumentNullException.ThrowIfNull(store);

        var fromEnv = Environment.GetEnvironmentVariable(WorkerLockEnvVar);
        return fromEnv is { Length: > 0 }
            ? Path.GetFullPath(fromEnv)
            : Path.Combine(DataRoot(store), "worker.lock");
    }

    private static TrainingRunnerOptions BuildTrainingRunnerOptions(IServiceProvider sp)
        => BuildTrainingRunnerOptions(sp, pinTheCard: true);

    private static TrainingRunnerOptions BuildTrainingRunnerOptions(IServiceProvider sp, bool pinTheCard)
    {
        var resolver = sp.GetRequiredService<IRuntimeResolver>();
        var staged = sp.GetRequiredService<IStagedModelLocator>();
        var trainPython = resolver.Resolve(RuntimeComponent.Training).InterpreterPath;

        var runtimeRoot = ResolveRuntimeRoot(sp);

        var options = new TrainingRunnerOptions
        {
            Models = sp.GetRequiredService<IBaseModelCatalogue>(),
            ModelChoice = sp.GetService<IModelChoiceService>(),

            AccelerateExecutable = EnvOrNull(AccelerateEnvVar),

            // Training runs in its OWN environment, named by the resolved interpreter.
            // The override env var wins.
            TrainingPythonExecutable = EnvOr(TrainPythonEnvVar, trainPython),
        };

        // `MusubiRoot` -> the trainer checkout located under the runtime root, unless
        // the override env var is set.
        options.MusubiRoot = EnvOr(MusubiRootEnvVar,
            TrainerSource.DirectoryFor(runtimeRoot) ?? string.Empty);

        // The staged weights, unless overridden. Unset and unstaged -> empty paths.
        options.RawModelPath = EnvOr(RawModelEnvVar, staged.PathIfStaged("dit-raw") ?? string.Empty);
        options.VaePath = EnvOr(VaeEnvVar, staged.PathIfStaged("vae") ?? string.Empty);
        options.TextEncoderPath = EnvOr(TextEncoderEnvVar, staged.PathIfStaged("text-encoder-bf16") ?? string.Empty);

        // Pin the card only when asked to and when a hardware probe is present.
        var hardwareProbe = pinTheCard ? sp.GetService<IHardwareProbe>() : null;
        options.CudaDevice = hardwareProbe is null
            ? null
            : GpuDevicePin.Resolve(hardwareProbe, sp.GetService<IGpuSelectionStore>()?.Selection);
        return options;
    }

    private static RenderRunnerOptions BuildRenderRunnerOptions(IServiceProvider sp)
    {
        var staged = sp.GetRequiredService<IStagedModelLocator>();
        var resolver = sp.GetRequiredService<IRuntimeResolver>();

        var pythonExe = resolver.Resolve(RuntimeComponent.Inference).InterpreterPath;
        var scriptsDir = resolver.Resolve(RuntimeComponent.Inference).ScriptsDirectory;

        var hardwareProbe = sp.GetService<IHardwareProbe>();

        // Pin the card by the stored selection; null on a host without a probe.
        int? cudaDevice = hardwareProbe is null
            ? null
            : GpuDevicePin.Resolve(hardwareProbe, sp.GetService<IGpuSelectionStore>()?.Selection);

        return new RenderRunnerOptions
        {
            Models = sp.GetRequiredService<Calletec.Core.Training.IBaseModelCatalogue>(),
            ModelChoice = sp.GetService<IModelChoiceService>(),

            Settings = RenderSettingsFromEnvironment(),
            InferencePythonExecutable = EnvOr(RenderPythonEnvVar, pythonExe),
            RenderScript = EnvOr(RenderScriptEnvVar,
                ResolveRenderScript(RepoRoot(), scriptsDir)),
            GenerateScript = EnvOrNull(GenerateScriptEnvVar) ?? string.Empty,
            MusubiRoot = EnvOr(MusubiRootEnvVar,
                TrainerSource.DirectoryIfPresent(ResolveRuntimeRoot(sp),
                    PinnedTrainerRevision(),
                    TrainerSource.InstalledPackageDirectory(
                        resolver.Resolve(RuntimeComponent.Training),
                        RuntimeManifest.CreateDefault().PythonVersion)) ?? string.Empty),
            DitPath = EnvOr(TurboDitEnvVar,
                staged.PathIfStaged("dit-turbo-bf16") ?? string.Empty),
            VaePath = EnvOr(VaeEnvVar, staged.PathIfStaged("vae") ?? string.Empty),
            TextEncoderPath = EnvOr(TextEncoderEnvVar, staged.PathIfStaged("text-encoder-bf16") ?? string.Empty),
            ModelsRoot = sp.GetService<IDataRootStore>()?.Current?.ModelsRoot ?? string.Empty,
            CudaDevice = cudaDevice,

            BlocksToSwap = Calletec.Infrastructure.Hardware.RenderBlockSwapPin.Resolve(
                hardwareProbe,
                cudaDevice),
        };
    }

    /// <summary>
    /// The guidance/negative environment overrides as a typed
    /// <see cref="RenderSettings"/>.
    /// </summary>
    private static RenderSettings RenderSettingsFromEnvironment()
        => new RenderSettings().WithOverrides(
            EnvOr(RenderGuidanceEnvVar, string.Empty),
            EnvOr(RenderNegativeEnvVar, string.Empty),
            RenderGuidanceEnvVar);

    private static PipelineOptions BuildPipelineOptions(IServiceProvider sp)
    {
        var backendScripts = sp.GetService<IRuntimeResolver>()
            ?.Resolve(RuntimeComponent.Backend).ScriptsDirectory;
        var staged = sp.GetService<IStagedModelLocator>();

        // In the checkout, python/backend; otherwise the staged runtime-pack scripts
        // directory. CALLETEC_BACKEND_DIR wins.
        var envBackendDir = Environment.GetEnvironmentVariable(BackendDirEnvVar);
        var options = new PipelineOptions
        {
            BackendDirectory = envBackendDir is { Length: > 0 }
                ? Path.GetFullPath(envBackendDir)
                : ResolveBackendDirectory(RepoRoot(), backendScripts),

            // Identity and age evidence models, when staged.
            FaceEmbedderModelPath = staged?.PathIfStaged("face-embedder-sface"),
            AgeModelPath = staged?.PathIfStaged("age-estimator-mivolo-v2"),

            // The masking assets: text detector, person segmenter and inpainter; each
            // null when not staged.
            TextModelPath = staged?.PathIfStaged("text-detector-ppocrv3"),
            PersonModelPath = staged?.PathIfStaged("person-segmenter-mediapipe"),
            InpaintModelPath = staged?.PathIfStaged("inpainter-migan"),
        };
        return options;
    }

    private static string DataRoot(IDataRootStore store) =>
        store.Current?.Root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calletec");

    /// <summary>
    /// The runtime root: the host's <see cref="RuntimeOptions.RuntimeRoot"/> override when
    /// set, otherwise two levels above the resolved training environment directory.
    /// </summary>
    private static string ResolveRuntimeRoot(IServiceProvider sp)
    {
        ArgumentNullException.ThrowIfNull(sp);

        var options = sp.GetService<RuntimeOptions>();
        if (options?.RuntimeRoot is { Length: > 0 } pinned)
        {
            return pinned;
        }

        return Path.GetFullPath(
            Path.Combine(
                sp.GetRequiredService<IRuntimeResolver>()
                    .Resolve(RuntimeComponent.Training).EnvironmentDirectory,
                "..", ".."));
    }

    /// <summary>
    /// The PINNED trainer revision, read from the default manifest alone. Null on an
    /// unpinned manifest.
    /// </summary>
    private static string? PinnedTrainerRevision()
    {
        var manifest = RuntimeManifest.CreateDefault();
        foreach (var package in manifest.GetComponent(RuntimeComponent.Training).Packages)
        {
            if (package.IsDirect && !string.IsNullOrWhiteSpace(package.SourceRevision))
            {
                return package.SourceRevision;
            }
        }

        return null;
    }

    private static string EnvOr(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return value is { Length: > 0 } ? value : fallback;
    }

    private static string? EnvOrNull(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return value is { Length: > 0 } ? value : null;
    }

    /// <summary>
    /// The checkout root: walking up from the app's base directory first, then from the
    /// current directory, in a Debug build; the base directory otherwise.
    /// </summary>
    private static string RepoRoot()
        => LocateCheckout(AppContext.BaseDirectory, WorkingFolderOrNull() ?? AppContext.BaseDirectory, DebugBuild);

    private static string? WorkingFolderOrNull()
    {
        // An IOException/UnauthorizedAccessException falls back to the base walk alone.
        try
        {
            return Directory.GetCurrentDirectory();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// True iff the running image is a Debug build.
    /// </summary>
    internal static bool DebugBuild =>
#if DEBUG
        true;
#else
        false;
#endif

    /// <summary>
    /// <see cref="RepoRoot"/>'s walk, parameterized on the launch folder and the image
    /// configuration. Without <paramref name="walkForCheckout"/> the base directory is
    /// returned as it is; otherwise the first ancestor of either folder that holds a
    /// <c>python</c> directory, else the base directory.
    /// </summary>
    internal static string LocateCheckout(string baseDirectory, string currentDirectory, bool walkForCheckout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
        if (!walkForCheckout)
        {
            return baseDirectory;
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(currentDirectory);

        foreach (var origin in new[] { baseDirectory, currentDirectory })
        {
            for (var dir = new DirectoryInfo(origin); dir != null; dir = dir.Parent)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "python")))
                {
                    return dir.FullName;
                }
            }
        }

        return baseDirectory;
    }

    /// <summary>
    /// The backend: the checkout's python/backend directory when one is present
    /// (development), else the staged runtime pack's scripts directory (installed),
    /// which <see cref="BackendScripts"/> ensures before this returns.
    /// </summary>
    public static string ResolveBackendDirectory(string checkoutRoot, string? stagedDirectory)
    {
        var repo = Path.Combine(checkoutRoot, "python", "backend");
        if (Directory.Exists(repo))
        {
            return repo;
        }

        if (stagedDirectory is { Length: > 0 })
        {
            BackendScripts.Ensure(RuntimeComponent.Backend, stagedDirectory);
            return stagedDirectory;
        }

        return repo;
    }

    /// <summary>
    /// The renderer: the checkout's python/inference/render.py when one is present
    /// (development), else render.py in the staged runtime pack's scripts directory
    /// (installed), which <see cref="BackendScripts"/> ensures before this returns.
    /// </summary>
    public static string ResolveRenderScript(string checkoutRoot, string? stagedDirectory)
    {
        var repo = Path.Combine(checkoutRoot, "python", "inference", "render.py");
        if (File.Exists(repo))
        {
            return repo;
        }

        if (stagedDirectory is { Length: > 0 })
        {
            BackendScripts.Ensure(RuntimeComponent.Inference, stagedDirectory);
            return Path.Combine(stagedDirectory, "render.py");
        }

        return repo;
    }

    /// <summary>
    /// Every environment variable this host honours.
    /// </summary>
    internal static IReadOnlyList<string> HonouredEnvironmentNames { get; } =
        [BackendDirEnvVar, WorkerLockEnvVar, AccelerateEnvVar, TrainPythonEnvVar, MusubiRootEnvVar,
            RawModelEnvVar, VaeEnvVar, TextEncoderEnvVar, RenderPythonEnvVar, RenderScriptEnvVar,
            GenerateScriptEnvVar, TurboDitEnvVar, RenderGuidanceEnvVar, RenderNegativeEnvVar];

    private static string? ValueAfter(string[] args, string flag)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], flag, StringComparison.Ordinal))
            {
                return args[i + 1];
            }
        }

        return null;
    }

    /// <summary>
    /// Follows the worker lock this process uses: the worker a launch finds serving is the
    /// one it keeps, and a worker left behind in an older folder is asked to retire before
    /// new work goes to the current folder's worker.
    /// </summary>
    internal sealed class WorkerLockFollower : IWorkerHostOptionsSource
    {
        private readonly Func<string> _current;
        private readonly Lock _gate = new();

        /// <summary>
        /// The worker lock this PROCESS last used.
        /// </summary>
        private string? _inUse;

        public WorkerLockFollower(Func<string> current)
        {
            ArgumentNullException.ThrowIfNull(current);
            _current = current;
        }

        /// <summary>
        /// The worker this data root currently reaches, with no ask and no retirement: the
        /// remembered worker while it is alive, else the current one.
        /// </summary>
        public WorkerHostOptions Reach() => OptionsFor(ReachPath(_current()));

        /// <summary>
        /// The worker new work goes to: the current one, after asking a worker still in use
        /// from another folder to retire.
        /// </summary>
        public async Task<WorkerHostOptions> ForNewWorkAsync(CancellationToken cancellationToken)
        {
            var current = _current();
            var reach = ReachPath(current);
            if (string.Equals(reach, current, StringComparison.Ordinal))
            {
                return OptionsFor(current);
            }

            var retirement = await WorkerClient.AskIdleWorkerToRetireAsync(
                    reach,
                    WorkerClient.AskBound,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!retirement.Retired)
            {
                // An unanswered ask is reported while the old worker still stands.
                RefuseOrStandAside(reach, retirement.Why);
            }

            Leave(reach, current);
            return OptionsFor(current);
        }

        /// <summary>
        /// Throws the refusal an unanswered ask should report, or returns when the old
        /// worker is the process's own or no longer usable.
        /// </summary>
        private static void RefuseOrStandAside(string reach, WorkerReach why)
        {
            if (why == WorkerReach.Own || Usable(WorkerClient.TryReadInfo(reach)) is not { } info)
            {
                return;
            }

            WorkerClient.ThrowIfRefused(why, info.Pid);

            if (why == WorkerReach.Update)
            {
                throw new WorkerInPreviousFolderException(reach);
            }

            throw new WorkerNotServingException(info, WorkerClient.AskBound);
        }

        private void Leave(string reach, string current)
        {
            using var leaving = _gate.EnterScope();
            if (string.Equals(_inUse, reach, StringComparison.Ordinal))
            {
                _inUse = current;
            }
        }

        private string ReachPath(string current)
        {
            using var leaving = _gate.EnterScope();
            if (_inUse is { } held && !string.Equals(held, current, StringComparison.Ordinal) && Alive(held))
            {
                return held;
            }

            return _inUse = current;
        }

        private static bool Alive(string lockPath) => Usable(WorkerClient.TryReadInfo(lockPath)) is not null;

        private static WorkerInfo? Usable(WorkerInfo? info)
            => info is null || string.IsNullOrWhiteSpace(info.PipeName) || WorkerClient.HasOutlivedItsWorker(info)
                ? null
                : info;

        private static WorkerHostOptions OptionsFor(string lockPath) => new()
        {
            PipeName = JobRpc.PipeNameFor(lockPath),
            LockPath = lockPath,
        };
    }

    /// <summary>
    /// A stopper whose target follows the process's CURRENT worker lock rather than the
    /// one current when it was constructed. Creates a <see cref="ProcessWorkerStopper"/>
    /// per call, never cached.
    /// </summary>
    internal sealed class CurrentLockWorkerStopper : IWorkerStopper
    {
        private readonly Func<string> _lockPath;

        public CurrentLockWorkerStopper(Func<string> lockPath) => _lockPath = lockPath;

        internal string LockPath => _lockPath();

        public Task<WorkerStopOutcome> StopAsync(
            int expectedPid,
            CancellationToken cancellationToken = default)
            => new ProcessWorkerStopper(_lockPath()).StopAsync(expectedPid, cancellationToken);
    }
}
