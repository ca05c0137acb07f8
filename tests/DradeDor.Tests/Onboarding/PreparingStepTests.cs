/*
 * Exercises PreparingStep, the setup screen that combines the hardware check, data root, tools
 * install and model download steps. It runs them on a background RunTask that should end at
 * PreparingStage.Ready and leave a marker in the profile. Stubs stand in for the machine: ample
 * free space, one GPU, a folder picker with a fixed answer, and tools installers that succeed or
 * fail on demand. The tests cover a full run that downloads a checked file from a local HTTP
 * server, a second start that skips the step, a time-left estimate under a hand-driven clock, a
 * retry after a tools failure, and a switch to another folder when the default data root cannot be
 * made.
 */
using System.Net;
using System.Security.Cryptography;
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using DradeDor.FirstRun;
using DradeDor.Navigation;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.Settings;
using DradeDor.Tests.Start;

namespace DradeDor.Tests.Onboarding;

/// <summary>The setup screen walks its stages to Ready and leaves the marker a second start reads.</summary>
public sealed class PreparingStepTests
{
    /// <summary>
    /// Reports a fixed 500 GB free on a single volume root for any path, so free-space checks never
    /// hold the run here.
    /// </summary>
    private sealed class Room : IFreeSpaceProbe
    {
        public long? GetAvailableFreeBytes(string path) => 500_000_000_000;

        public string? GetVolumeRoot(string path) => "/";
    }

    /// <summary>
    /// Fixes the app's install directory. The default data root is placed in its parent folder, so
    /// app/bin gives app/CalletecWork, and the refused-root test relies on this.
    /// </summary>
    private sealed class App(string directory) : IAppInstallLocation
    {
        public string AppDirectory => directory;
    }

    /// <summary>
    /// Answers every request with the same folder, or null when none was given.
    /// </summary>
    private sealed class Picker(string? folder = null) : IFolderPicker
    {
        public Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken = default) => Task.FromResult(folder);
    }

    /// <summary>A machine with one 24 GB card.</summary>
    private sealed class Probe : IHardwareProbe
    {
        /// <summary>
        /// The full probe ignores the work path and returns the same one-card snapshot as the GPU
        /// probe.
        /// </summary>
        public Task<HardwareSnapshot> ProbeAsync(string workPath, CancellationToken cancellationToken = default) => ProbeGpusAsync(cancellationToken);

        public Task<HardwareSnapshot> ProbeGpusAsync(CancellationToken cancellationToken = default) => Task.FromResult(new HardwareSnapshot
        {
            Gpus = [new GpuInfo("Card", 24_576, 0, 24_576, ComputeCapability: 8.9, DriverVersion: "580.00")],
            NvidiaSmiAvailable = true,
            DiskPath = "/",
            DiskFreeGb = 500,
            DiskTotalGb = 1000,
            TotalRamMb = 65_536,
        });
    }

    /// <summary>Tools already in: the install and its check both answer yes.</summary>
    private sealed class ToolsIn : IRuntimeInstaller
    {
        public Task<RuntimeInstallResult> InstallAsync(IProgress<JobProgress> progress, CancellationToken cancellationToken) =>
            Task.FromResult(new RuntimeInstallResult(true, null));

        public Task<bool> VerifyInstalledAsync(CancellationToken cancellationToken) => Task.FromResult(true);
    }

    /// <summary>Tools that fail to install until the cause is removed.</summary>
    private sealed class ToolsFailFirst : IRuntimeInstaller
    {
        /// <summary>
        /// The test sets this to let the next install and its check succeed.
        /// </summary>
        public bool CauseRemoved { get; set; }

        /// <summary>
        /// Counts install attempts, so the retry test can see that the tools were installed a
        /// second time.
        /// </summary>
        public int Installs { get; private set; }

        /// <summary>
        /// Success and the later check both follow CauseRemoved. A failure carries a message the
        /// screen can show.
        /// </summary>
        public Task<RuntimeInstallResult> InstallAsync(IProgress<JobProgress> progress, CancellationToken cancellationToken)
        {
            Installs++;
            return Task.FromResult(new RuntimeInstallResult(CauseRemoved, CauseRemoved ? null : "Python 3.11 where 3.12 is needed."));
        }

        public Task<bool> VerifyInstalledAsync(CancellationToken cancellationToken) => Task.FromResult(CauseRemoved);
    }

    /// <summary>
    /// Model registry over the artifacts it is given. Only the first test passes one; the others
    /// pass none, so their download stage has no model to fetch.
    /// </summary>
    private sealed class Registry(params ModelArtifactDescriptor[] artifacts) : IModelRegistry
    {
        public IBaseModelProfile Profile { get; } = new Krea2Profile();

        public IReadOnlyList<ModelArtifactDescriptor> Artifacts => artifacts;

        public bool TryGet(string id, out ModelArtifactDescriptor artifact)
        {
            // FirstOrDefault yields null when no id matches, and that null is what makes TryGet
            // return false.
            artifact = artifacts.FirstOrDefault(a => a.Id == id)!;
            return artifact is not null;
        }
    }

    [Fact]
    public async Task Setup_walks_to_ready_writes_its_marker_and_a_second_start_skips_it()
    {
        using var profile = new TempProfile();
        // A random 32 KB body. Its length and SHA-256 become the artifact's expected values, so a
        // verified download must reproduce these exact bytes.
        var body = RandomNumberGenerator.GetBytes(32 * 1024);
        using var listener = new HttpListener();
        // A port picked at random from a high range. If the port is already in use, Start throws
        // and the test fails.
        int port = Random.Shared.Next(20_000, 60_000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Background server that answers every request with the same body. GetContextAsync throws
        // once the listener stops, and the catch then ends the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Setting ContentLength64 before writing sends a fixed-length response instead of
                // a chunked one.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        // A required artifact whose length and hash come from the body, so the downloader's checks
        // pass only on an intact transfer.
        var artifact = new ModelArtifactDescriptor
        {
            Id = "face-embedder-sface",
            FileName = "model.bin",
            Description = "A checked model file.",
            Component = "backend",
            Required = true,
            ExpectedLength = body.Length,
            ExpectedSha256 = Convert.ToHexStringLower(SHA256.HashData(body)),
            Url = new Uri($"http://127.0.0.1:{port}/model.bin"),
        };

        var dispatcher = new InlineUiDispatcher();
        var app = new App(Path.Combine(profile.Root, "app", "bin"));
        var store = new JsonDataRootStore(profile);
        var intent = new JsonComputeIntentStore(profile);
        // No answer is stored: the machine check answers where training runs.

        using var transport = new HttpClientDownloadTransport();
        var hardware = new HardwareCertificationStep(new Probe(), new JsonGpuSelectionStore(profile), app, new Krea2Profile(), dispatcher, machineCanHostCuda: true);
        var dataRoot = new DataRootStep(new Picker(), store, new Room(), new HardlinkProbe(), app);
        var runtime = new RuntimeInstallStep(new ToolsIn(), profile, new JobActivityViewModel(), dispatcher, TimeProvider.System);
        var downloads = new DownloadManagerStep(
            new Registry(artifact), new VerifiedDownloader(transport, new Room()), new Room(), store,
            new FileSystemDownloadStagingProbe(), profile, dispatcher, TimeProvider.System,
            new BandwidthThrottle(TimeProvider.System), new JsonSettingsStore(profile),
            computeIntent: intent, machineCanHostCuda: true);
        // The four sub-steps are built once. The second PreparingStep at the end reuses them, so
        // its skip depends on the marker in the profile.
        var setup = new PreparingStep(hardware, dataRoot, runtime, downloads, profile, dispatcher, TimeProvider.System);

        // Before Enter nothing has run: the step is not skipped and Next is blocked.
        setup.Initialize();
        Assert.False(setup.ShouldSkip());
        Assert.False(setup.Validate().CanAdvance);
        // Enter starts the run. RunTask is awaited with a limit, so a stuck stage fails the test
        // instead of hanging it.
        setup.Enter(WizardDirection.Forward);
        await setup.RunTask!.WaitAsync(TimeSpan.FromSeconds(30));

        // Failure is passed as the assertion message, so a failed run reports why.
        Assert.True(setup.IsPrepared, setup.Failure);
        Assert.Equal(PreparingStage.Ready, setup.Stage);
        Assert.True(setup.Validate().CanAdvance);
        Assert.True(FirstRunMarkers.Exists(profile, FirstRunMarkers.PreparingReady));
        // The file lands in the models folder of the data root the run stored, byte for byte.
        Assert.Equal(body, File.ReadAllBytes(Path.Combine(store.Current!.ModelsRoot, "model.bin")));
        // The machine check reported on this machine's card.
        Assert.NotEmpty(hardware.Rows);
        // Stopping the listener ends the server loop; the skip check below needs no network.
        listener.Stop();

        // A fresh step on the same profile finds the PreparingReady marker and asks to be skipped.
        var again = new PreparingStep(hardware, dataRoot, runtime, downloads, profile, dispatcher, TimeProvider.System);
        Assert.True(again.ShouldSkip());
    }

    /// <summary>A clock that moves only when told.</summary>
    private sealed class StillClock : TimeProvider
    {
        /// <summary>
        /// Ticks move only through Advance, and both timestamps and UtcNow are derived from them.
        /// </summary>
        private long _ticks;

        /// <summary>
        /// The frequency equals TimeSpan ticks per second, so a timestamp difference reads directly
        /// as elapsed time.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;

        public override long GetTimestamp() => _ticks;

        /// <summary>
        /// A fixed start plus the advanced ticks, so wall time and timestamps move together.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => new DateTimeOffset(2026, 12, 18, 20, 0, 0, TimeSpan.Zero).AddTicks(_ticks);

        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;

        public void Advance(TimeSpan by) => _ticks += by.Ticks;
    }

    [Fact]
    public async Task A_transfer_so_slow_its_end_falls_past_the_calendar_still_reads_as_a_clock()
    {
        using var profile = new TempProfile();
        var clock = new StillClock();
        var dispatcher = new InlineUiDispatcher();
        var app = new App(Path.Combine(profile.Root, "app", "bin"));
        var store = new JsonDataRootStore(profile);
        var intent = new JsonComputeIntentStore(profile);
        // Unlike the first test, a compute intent is stored before the run starts.
        intent.Save(ComputeIntent.ThisMachine);
        using var transport = new HttpClientDownloadTransport();
        var hardware = new HardwareCertificationStep(new Probe(), new JsonGpuSelectionStore(profile), app, new Krea2Profile(), dispatcher, machineCanHostCuda: true);
        var dataRoot = new DataRootStep(new Picker(), store, new Room(), new HardlinkProbe(), app);
        var runtime = new RuntimeInstallStep(new ToolsIn(), profile, new JobActivityViewModel(), dispatcher, clock);
        // Empty registry, so the run has no model to fetch and the estimate below is driven by
        // hand.
        var downloads = new DownloadManagerStep(
            new Registry(), new VerifiedDownloader(transport, new Room()), new Room(), store,
            new FileSystemDownloadStagingProbe(), profile, dispatcher, clock,
            new BandwidthThrottle(clock), new JsonSettingsStore(profile),
            computeIntent: intent, machineCanHostCuda: true);
        var setup = new PreparingStep(hardware, dataRoot, runtime, downloads, profile, dispatcher, clock);
        setup.Initialize();
        setup.Enter(WizardDirection.Forward);
        await setup.RunTask!.WaitAsync(TimeSpan.FromSeconds(30));

        // One byte of a 26 GB part in eleven days: about 800 million years left.
        long done = 0;
        // Alongside supplies the part that the estimate is computed from. The lambda reads done,
        // so changing done later changes what the next reading sees.
        setup.Downloads.Alongside = () => new DownloadTimeLeftPart("dit", done, 26_000_000_000, Arriving: true, SetupWaits: true);
        // The first reading is taken at zero bytes, before the clock moves.
        setup.Downloads.EstimateTimeLeft();
        // One million seconds is a little over eleven days. With one byte done at that rate, the
        // projected end of 26 GB lies far beyond DateTimeOffset's last year, 9999.
        clock.Advance(TimeSpan.FromSeconds(1_000_000));
        done = 1;

        // Begin reads that estimate. Record.Exception captures any throw, so the assertion can
        // report it.
        var fault = Record.Exception(() => setup.Progress.Begin());

        Assert.Null(fault);
    }

    /// <summary>
    /// Builds a PreparingStep with the given tools and picker, an empty registry and a stored
    /// compute intent. It is already initialized, so a test only needs to call Enter.
    /// </summary>
    private static PreparingStep SetupOn(TempProfile profile, IRuntimeInstaller tools, IFolderPicker picker)
    {
        var dispatcher = new InlineUiDispatcher();
        var app = new App(Path.Combine(profile.Root, "app", "bin"));
        var store = new JsonDataRootStore(profile);
        var intent = new JsonComputeIntentStore(profile);
        intent.Save(ComputeIntent.ThisMachine);
        var transport = new HttpClientDownloadTransport();
        var hardware = new HardwareCertificationStep(new Probe(), new JsonGpuSelectionStore(profile), app, new Krea2Profile(), dispatcher, machineCanHostCuda: true);
        var dataRoot = new DataRootStep(picker, store, new Room(), new HardlinkProbe(), app);
        var runtime = new RuntimeInstallStep(tools, profile, new JobActivityViewModel(), dispatcher, TimeProvider.System);
        var downloads = new DownloadManagerStep(
            new Registry(), new VerifiedDownloader(transport, new Room()), new Room(), store,
            new FileSystemDownloadStagingProbe(), profile, dispatcher, TimeProvider.System,
            new BandwidthThrottle(TimeProvider.System), new JsonSettingsStore(profile),
            computeIntent: intent, machineCanHostCuda: true);
        var setup = new PreparingStep(hardware, dataRoot, runtime, downloads, profile, dispatcher, TimeProvider.System);
        setup.Initialize();
        return setup;
    }

    [Fact]
    public async Task Try_again_after_a_tools_failure_installs_the_tools_again_and_carries_on_to_ready()
    {
        using var profile = new TempProfile();
        var tools = new ToolsFailFirst();
        var setup = SetupOn(profile, tools, new Picker());
        setup.Enter(WizardDirection.Forward);
        await setup.RunTask!.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(setup.HasFailure);
        Assert.True(setup.Progress.ShowsStop);

        tools.CauseRemoved = true;
        // Retry starts a new run and replaces RunTask, so the await below waits for the second
        // pass.
        setup.RetryCommand.Execute(null);
        await setup.RunTask!.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.True(setup.IsPrepared, setup.Failure);
        Assert.Equal(PreparingStage.Ready, setup.Stage);
        // Two installs: the failed one and the one after the retry.
        Assert.Equal(2, tools.Installs);
    }

    [Fact]
    public async Task A_refused_data_root_offers_another_folder_and_setup_goes_on_there()
    {
        using var profile = new TempProfile();
        // The default root beside the app cannot be made: a file stands where its folder goes.
        Directory.CreateDirectory(Path.Combine(profile.Root, "app"));
        File.WriteAllText(Path.Combine(profile.Root, "app", "CalletecWork"), "in the way");
        // The picker returns this existing empty folder. An empty folder is used as the root
        // itself, not given a subfolder.
        var chosen = Directory.CreateDirectory(Path.Combine(profile.Root, "Elsewhere")).FullName;
        var setup = SetupOn(profile, new ToolsIn(), new Picker(chosen));
        setup.Enter(WizardDirection.Forward);
        await setup.RunTask!.WaitAsync(TimeSpan.FromSeconds(30));
        // After the failure, the screen offers another folder instead of finishing.
        Assert.True(setup.OffersAnotherFolder, setup.Failure);

        // Choosing a folder starts a new run, awaited through the replaced RunTask.
        await setup.ChooseAnotherFolderCommand.ExecuteAsync(null);
        await setup.RunTask!.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.True(setup.IsPrepared, setup.Failure);
        // A fresh store reads the chosen folder back from disk.
        Assert.Equal(chosen, new JsonDataRootStore(profile).Current!.Root);
    }
}
