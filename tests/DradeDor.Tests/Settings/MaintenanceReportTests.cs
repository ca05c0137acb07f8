/*
 * Tests SettingsMaintenance's verify and repair reports against a runtime where only the Training
 * component fails, with three issues. The registry and the downloader throw on every member except
 * Artifacts, which is empty, and the data root store only returns null. A passing test therefore
 * uses none of them beyond those reads. Verify produces one plain line per owner component plus
 * technical detail lines, and repair streams one line per component into an IProgress.
 */
using Calletec.Infrastructure.Models;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.Settings;

namespace DradeDor.Tests.Settings;

public sealed class MaintenanceReportTests
{
    /// <summary>The training tools miss three items; every other component is whole.</summary>
    private sealed class Runtime : IPythonRuntime
    {
        /// <summary>
        /// Resolve and ProvisionAsync throw, so a passing test also shows that verify and repair
        /// never call them.
        /// </summary>
        public ResolvedEnvironment Resolve(RuntimeComponent component) => throw new NotSupportedException();

        public Task<ProvisionResult> ProvisionAsync(RuntimeComponent component, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        /// <summary>
        /// Training fails with three ManifestInvalid issues whose details are "a", "b" and "c";
        /// every other component passes with no issues.
        /// </summary>
        public Task<VerifyResult> VerifyAsync(RuntimeComponent component, CancellationToken cancellationToken = default) =>
            Task.FromResult(component == RuntimeComponent.Training
                ? new VerifyResult(component, false,
                    [new(VerifyIssueKind.ManifestInvalid, "a"), new(VerifyIssueKind.ManifestInvalid, "b"), new(VerifyIssueKind.ManifestInvalid, "c")])
                : new VerifyResult(component, true, []));

        /// <summary>
        /// Repair reports success for every component, so the only thing the repair test checks is
        /// the lines it streams.
        /// </summary>
        public Task<ProvisionResult> RepairAsync(RuntimeComponent component, CancellationToken cancellationToken = default) =>
            Task.FromResult(new ProvisionResult(component, true, false, []));
    }

    /// <summary>
    /// Each reported string is added in order, so the collected list counts exactly the progress
    /// lines the repair sent.
    /// </summary>
    private sealed class Lines : List<string>, IProgress<string>
    {
        public void Report(string value) => Add(value);
    }

    private sealed class NoRegistry : IModelRegistry
    {
        public Calletec.Core.Training.IBaseModelProfile Profile => throw new NotSupportedException();

        public IReadOnlyList<ModelArtifactDescriptor> Artifacts => [];

        public bool TryGet(string id, out ModelArtifactDescriptor artifact) => throw new NotSupportedException();
    }

    private sealed class NoDownloads : IVerifiedDownloader
    {
        public Task<DownloadResult> DownloadAsync(ModelArtifactDescriptor artifact, string destinationPath,
            IProgress<Calletec.Infrastructure.Jobs.JobProgress>? progress = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<VerificationResult> VerifyAsync(ModelArtifactDescriptor artifact, string destinationPath,
            CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private sealed class NoRoot : IDataRootStore
    {
        public DataRootLayout? Current => null;

        public void Save(DataRootLayout layout) => throw new NotSupportedException();
    }

    [Fact]
    public async Task A_broken_component_fails_the_report_with_its_count_and_every_component_is_still_named()
    {
        // The runtime is passed as a factory, not as an instance.
        var maintenance = new SettingsMaintenance(() => new Runtime(), new NoRegistry(), new NoDownloads(), new NoRoot());

        var report = await maintenance.VerifyRuntimeAsync();

        Assert.False(report.Succeeded);
        // The 3 in the sentence is the count of Training's issues in the fake runtime.
        Assert.Contains("The training tools are not complete. 3 items are missing or out of date, and Repair will put them back.", report.Lines);
        // The whole components still get a line each, so the line count equals the number of owner
        // components, not the number of failures.
        Assert.Equal(RuntimeComponents.ForOwners.Count, report.Lines.Count);
        // Only the failing component adds technical lines: a heading, then each issue detail
        // indented four spaces.
        Assert.Equal(["Training runtime:", "    a", "    b", "    c"], report.TechnicalLines);
    }

    [Fact]
    public async Task A_full_repair_streams_a_line_for_each_component_to_the_live_output()
    {
        var maintenance = new SettingsMaintenance(() => new Runtime(), new NoRegistry(), new NoDownloads(), new NoRoot());
        var live = new Lines();

        await maintenance.RepairRuntimeAsync(live);

        Assert.Contains("Repairing the training tools.", live);
        // One streamed line per owner component, including those that were already whole.
        Assert.Equal(RuntimeComponents.ForOwners.Count, live.Count);
    }
}
