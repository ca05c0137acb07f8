/*
 * Drives HardwareCertificationStep with fake probes that report chosen GPUs and a fixed disk and
 * memory. The step is initialised and entered, and its certify task is awaited before the rows,
 * the overall tier and the selected card are read. A probe whose task the test completes itself
 * shows that entering twice during a check does not duplicate rows. JsonGpuSelectionStore over a
 * TempProfile holds the card selection.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;
using DradeDor.Navigation;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Tests.Start;

namespace DradeDor.Tests.Onboarding;

/// <summary>The machine check: its rows judge the probed machine, and the chosen card is kept.</summary>
public sealed class HardwareCertificationStepTests
{
    private sealed class App(string directory) : IAppInstallLocation
    {
        public string AppDirectory => directory;
    }

    private sealed class Probe(params GpuInfo[] gpus) : IHardwareProbe
    {
        public Task<HardwareSnapshot> ProbeAsync(string workPath, CancellationToken cancellationToken = default) => ProbeGpusAsync(cancellationToken);

        /// <summary>
        /// NvidiaSmiAvailable is true only when at least one GPU is given. The disk and memory
        /// figures are fixed, so only the cards vary between tests.
        /// </summary>
        public Task<HardwareSnapshot> ProbeGpusAsync(CancellationToken cancellationToken = default) => Task.FromResult(new HardwareSnapshot
        {
            Gpus = gpus,
            NvidiaSmiAvailable = gpus.Length > 0,
            DiskPath = "/",
            DiskFreeGb = 500,
            DiskTotalGb = 1000,
            TotalRamMb = 65_536,
        });
    }

    /// <summary>
    /// Both probe calls return the one task passed in, so the check stays pending until the test
    /// completes it.
    /// </summary>
    private sealed class HeldProbe(Task<HardwareSnapshot> reading) : IHardwareProbe
    {
        public Task<HardwareSnapshot> ProbeAsync(string workPath, CancellationToken cancellationToken = default) => reading;

        public Task<HardwareSnapshot> ProbeGpusAsync(CancellationToken cancellationToken = default) => reading;
    }

    /// <summary>
    /// Brings the step through Initialize and a forward Enter, then waits for certification so rows
    /// and tier are final.
    /// </summary>
    private static async Task<HardwareCertificationStep> CertifiedAsync(TempProfile profile, params GpuInfo[] gpus)
    {
        var step = new HardwareCertificationStep(
            new Probe(gpus), new JsonGpuSelectionStore(profile), new App(Path.Combine(profile.Root, "app")),
            new Krea2Profile(), new InlineUiDispatcher(), machineCanHostCuda: true);
        step.Initialize();
        step.Enter(WizardDirection.Forward);
        await step.CertifyTask!;
        return step;
    }

    [Fact]
    public async Task A_large_card_passes_and_a_small_one_fails_the_check()
    {
        using var large = new TempProfile();
        var passing = await CertifiedAsync(large, new GpuInfo("Large", 24_576, 0, 24_576, ComputeCapability: 8.9, DriverVersion: "580.00"));
        using var small = new TempProfile();
        var failing = await CertifiedAsync(small, new GpuInfo("Small", 2_048, 0, 2_048, ComputeCapability: 6.1, DriverVersion: "580.00"));

        Assert.NotEqual(ResourceTier.Fail, passing.Overall);
        // The small card fails overall, and at least one of its rows shows the failing tier.
        Assert.Equal(ResourceTier.Fail, failing.Overall);
        Assert.Contains(failing.Rows, row => row.Tier == ResourceTier.Fail);
    }

    [Fact]
    public async Task The_chosen_card_is_kept_in_the_selection_store()
    {
        using var profile = new TempProfile();
        var step = await CertifiedAsync(profile,
            new GpuInfo("First", 24_576, 0, 24_576, Index: 0, ComputeCapability: 8.9, DriverVersion: "580.00"),
            new GpuInfo("Second", 16_384, 0, 16_384, Index: 1, ComputeCapability: 8.9, DriverVersion: "580.00"));

        var second = step.Cards.Single(card => card.Name == "Second");
        // Selecting a card saves it immediately. A fresh store then reads back index 1 without any
        // confirm step.
        second.IsSelected = true;

        Assert.Equal(1, new JsonGpuSelectionStore(profile).Selection?.Index);
    }

    [Fact]
    public async Task Entering_again_while_the_check_runs_lists_each_row_once()
    {
        var large = new GpuInfo("Large", 24_576, 0, 24_576, ComputeCapability: 8.9, DriverVersion: "580.00");
        using var once = new TempProfile();
        // Counts the rows from one uninterrupted check to compare with the re-entered check below.
        int rows = (await CertifiedAsync(once, large)).Rows.Count;
        using var profile = new TempProfile();
        var reading = new TaskCompletionSource<HardwareSnapshot>();
        var step = new HardwareCertificationStep(
            new HeldProbe(reading.Task), new JsonGpuSelectionStore(profile), new App(Path.Combine(profile.Root, "app")),
            new Krea2Profile(), new InlineUiDispatcher(), machineCanHostCuda: true);

        step.Enter(WizardDirection.Forward);
        var first = step.CertifyTask!;
        // The second Enter happens before the probe has answered, so two certify runs overlap.
        step.Enter(WizardDirection.Forward);
        reading.SetResult(await new Probe(large).ProbeGpusAsync());
        // Both runs are awaited, so rows from either would already be counted.
        await Task.WhenAll(first, step.CertifyTask!);

        Assert.Equal(rows, step.Rows.Count);
    }
}
