/*
 * Checks, repairs and stages what the app needs on disk: the bundled Python tool environments and
 * the model files. A tool repair first runs a free-space preflight through RefusedForRoom, then
 * stages the uv install tool, then asks the runtime to repair each component. The last failed uv
 * step becomes both a plain line and a technical record. Live standing flows through
 * InstallerLiveProgress, FilteredProgress and PhotographToolsPublishedProgress. A model check
 * verifies each artifact through the downloader, weighs the result against its staging receipt,
 * tallies artifacts into named groups and writes one sentence per group. Every pass returns a
 * MaintenanceReport whose plain lines and TechnicalLines are built side by side, and Report
 * mirrors each technical line to an optional live sink.
 */
using System.Security.Cryptography;
using DradeDor.Composition;
using DradeDor.Onboarding.Acquisition;
using Calletec.Core.Rendering.Adapters;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.Runtime;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Provisioning;
using Calletec.Runtime.Resolution;

namespace DradeDor.Sections.Settings;

public sealed partial class SettingsMaintenance : ISettingsMaintenance
{
    internal const long PreflightMarginBytes = 1_000_000_000L;

    /// <summary>The folder, beside the models, that a replaced model is kept in.</summary>
    internal const string SupersededFolderName = SupersededStore.FolderName;

    /// <summary>What the status beside the spinner says while a component is repaired.</summary>
    public const string RepairingStatus = "Repairing.";

    /// <summary>
    /// The uv version asked of the stager on every repair; it is also named in the technical line
    /// when staging fails.
    /// </summary>
    private const string UvVersion = "0.9.7";

    /// <summary>
    /// Called afresh at the start of each pass rather than cached, so each operation sees whatever
    /// runtime the factory hands out at that moment.
    /// </summary>
    private readonly Func<IPythonRuntime> _runtime;
    private readonly IModelRegistry _models;
    private readonly IVerifiedDownloader _downloader;
    private readonly IDataRootStore _dataRoot;
    /// <summary>
    /// Optional. When it is null, the free-space preflight is skipped entirely and repairs go
    /// straight to staging and the installer.
    /// </summary>
    private readonly IFreeSpaceProbe? _freeSpace;
    private readonly TimeProvider _clock;
    /// <summary>
    /// When null, every artifact counts as staged on this computer, so no base weight is ever
    /// skipped.
    /// </summary>
    private readonly IComputeIntentStore? _intent;
    /// <summary>
    /// Only consulted for verify-only artifacts. When it is null or gives no path, those artifacts
    /// are looked for under the models root like any other.
    /// </summary>
    private readonly IVendoredArtifacts? _vendored;
    /// <summary>
    /// When set, a photograph tools repair also hands each standing to it and finishes it when the
    /// repair ends.
    /// </summary>
    private readonly IPhotographToolsInstall? _photographTools;
    /// <summary>
    /// When null, staging is skipped and counted as succeeded, so failure lines speak of starting
    /// the install tool rather than downloading it.
    /// </summary>
    private readonly IStagedUv? _stagedUv;
    /// <summary>
    /// Appended to both tool-not-started failure lines, whether the tool could not be downloaded or
    /// could not be started.
    /// </summary>
    internal const string ToolNotStartedNextStep = "Check the internet connection and that nothing on this computer blocked it, then try again.";

    /// <summary>Said by a repair that finds no runtime to repair.</summary>
    private const string NotSetUpForRepair = "The tools could not be repaired, because they are not set up yet.";

    /// <summary>The runtime is read where the work is done rather than when this is built.</summary>
    public SettingsMaintenance(Func<IPythonRuntime?> runtime,
                               IModelRegistry models,
                               IVerifiedDownloader downloader,
                               IDataRootStore dataRoot,
                               IFreeSpaceProbe? freeSpace = null,
                               TimeProvider? clock = null,
                               IComputeIntentStore? intent = null,
                               IVendoredArtifacts? vendored = null,
                               IPhotographToolsInstall? photographTools = null,
                               IStagedUv? stagedUv = null)
    {
        // Only these four collaborators are required. Every other dependency is optional and
        // switches off one feature when it is null.
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(downloader);
        ArgumentNullException.ThrowIfNull(dataRoot);

        _runtime = runtime;
        _models = models;
        _downloader = downloader;
        _dataRoot = dataRoot;
        _freeSpace = freeSpace;
        // Defaults to the system clock. A supplied provider drives receipt timestamps, the install
        // start time and the measurement loop's delay.
        _clock = clock ?? TimeProvider.System;
        _intent = intent;
        _vendored = vendored;
        _photographTools = photographTools;
        _stagedUv = stagedUv;
    }

    /// <summary>
    /// Takes a single runtime rather than a factory and wraps it with Fixed, so every pass sees
    /// that same instance.
    /// </summary>
    internal SettingsMaintenance(IPythonRuntime runtime,
                               IModelRegistry models,
                               IVerifiedDownloader downloader,
                               IDataRootStore dataRoot,
                               IFreeSpaceProbe? freeSpace = null,
                               TimeProvider? clock = null,
                               IComputeIntentStore? intent = null,
                               IVendoredArtifacts? vendored = null,
                               IPhotographToolsInstall? photographTools = null,
                               IStagedUv? stagedUv = null)
        : this(Fixed(runtime), models, downloader, dataRoot, freeSpace, clock, intent, vendored, photographTools, stagedUv)
    {
    }

    /// <summary>True unless the chosen compute keeps no base weights on this computer
    /// and the artifact is one of them; also true when nothing says what was chosen.</summary>
    private bool StagesOnThisComputer(ModelArtifactDescriptor artifact)
        => _intent is null || !WhatThisChoiceBrings.For(_models, _intent.Current, true).KeepsNoBaseWeights
           || !BaseWeights.Is(artifact);

    private static Func<IPythonRuntime?> Fixed(IPythonRuntime runtime)
    {
        // Rejected here so the factory returned below never yields null.
        ArgumentNullException.ThrowIfNull(runtime);
        return () => runtime;
    }

    /// <summary>
    ///     Whether each shipped runtime sits on disk, and whether its environment's
    ///     recorded contents still match what the lock pins, so a broken install
    ///     is named rather than discovered when the user tries to render or train.
    /// </summary>
    public async Task<MaintenanceReport> VerifyRuntimeAsync(CancellationToken cancellationToken = default)
    {
        // lines carries the plain wording for the page. technical collects per-issue detail for
        // the log and only grows for components that failed.
        List<string> lines = [];
        List<string> technical = [];
        bool succeeded = true;
        // Read once for the whole pass, so every component is checked against the same runtime.
        var runtime = _runtime();
        if (runtime is null)
        {
            return new MaintenanceReport(false, ["The tools could not be checked, because they are not set up yet."]);
        }

        // Components are checked in ForOwners order, and the plain lines follow that order with
        // one line per component.
        foreach (RuntimeComponent component in RuntimeComponents.ForOwners)
        {
            VerifyResult result = await runtime.VerifyAsync(component, cancellationToken)
                .ConfigureAwait(false);
            string tools = Describe(component);

            // A valid result counts as success even when it is out of date; only the wording
            // changes, asking for another Verify once the download finishes.
            if (result.IsValid)
            {
                lines.Add(result.IsOutOfDate
                    ? $"The {tools} are usable, but assets a recorded user needs are missing. Run Verify again once the download has finished."
                    : $"The {tools} are in place.");
                continue;
            }

            // Any invalid component marks the whole report failed, but the loop carries on so
            // every component is still reported.
            succeeded = false;
            int problems = result.Issues.Count;
            // The count picks the wording. One issue gives "One item ... put it back"; three give
            // "3 items ... put them back".
            lines.Add(problems == 1
                ? $"The {tools} are not complete. One item is missing or out of date, and Repair will put it back."
                : $"The {tools} are not complete. {problems} items are missing or out of date, and Repair will put them back.");

            // The technical block is a header naming the component, followed by each issue message
            // indented four spaces.
            technical.Add($"{component} runtime:");
            foreach (VerifyIssue issue in result.Issues)
            {
                technical.Add($"    {issue.Message}");
            }
        }

        return new MaintenanceReport(succeeded, lines) { TechnicalLines = technical };
    }

    /// <summary>
    /// Verifies every component in full and returns only those whose result is flagged out of date,
    /// in ForOwners order. An invalid component that is not also flagged out of date is not
    /// included, and an empty list means nothing was flagged.
    /// </summary>
    public async Task<IReadOnlyList<RuntimeComponent>> OutOfDateToolsAsync(
        CancellationToken cancellationToken = default)
    {
        var runtime = _runtime();
        List<RuntimeComponent> outOfDate = [];
        foreach (RuntimeComponent component in RuntimeComponents.ForOwners)
        {
            if ((await runtime.VerifyAsync(component, cancellationToken).ConfigureAwait(false)).IsOutOfDate)
            {
                outOfDate.Add(component);
            }
        }

        return outOfDate;
    }

    /// <summary>
    ///     Repairs each shipped runtime in turn. A runtime this machine provides
    ///     itself has nothing to repair.
    /// </summary>
    public Task<MaintenanceReport> RepairRuntimeAsync(CancellationToken cancellationToken = default)
        => RepairRuntimeAsync(liveOutput: null, technicalOutput: null, cancellationToken);

    /// <summary>
    /// Each shorter overload fills its missing sinks with null and ends in the four-sink
    /// RepairRuntimeAsync.
    /// </summary>
    public Task<MaintenanceReport> RepairRuntimeAsync(
        IProgress<string>? liveOutput,
        CancellationToken cancellationToken = default)
        => RepairRuntimeAsync(liveOutput, technicalOutput: null, cancellationToken);

    public Task<MaintenanceReport> RepairRuntimeAsync(
        IProgress<string>? liveOutput, IProgress<string>? technicalOutput,
        CancellationToken cancellationToken = default)
        => RepairRuntimeAsync(liveOutput, technicalOutput, detail: null, cancellationToken);

    /// <param name="technicalOutput">Where every line of the installer's output
    ///     goes, for the machine's log.</param>
    /// <param name="detail">Where each component's title, status and share of the
    ///     whole pass are reported, so the label beside Settings' spinner can carry them.</param>
    public async Task<MaintenanceReport> RepairRuntimeAsync(
        IProgress<string>? liveOutput, IProgress<string>? technicalOutput, IProgress<MaintenanceLiveProgress>? detail,
        CancellationToken cancellationToken = default)
    {
        List<string> lines = [];
        List<string> technical = [];
        bool succeeded = true;
        // Materialised once, so the count used for progress shares matches the components actually
        // repaired.
        var components = RuntimeComponents.ForOwners.ToArray();
        int index = 0;
        if (_runtime() is null)
        {
            return new MaintenanceReport(false, [NotSetUpForRepair]);
        }

        // Room first, once for the whole pass, so a drive that cannot take the set is
        // said up front rather than found part of the way through the first component.
        var refusal = RefusedForRoom(components, "tools", firstInstall: false, lines, technicalOutput, technical);
        // A refusal ends the pass before uv is staged or any component is touched. Its report
        // carries only the refusal line and the technical lines gathered so far.
        if (refusal is not null)
        {
            return refusal;
        }

        // Stages uv first, so a machine whose copy is missing is not left running one
        // nothing put there.
        bool uvStaged = await StageUvAsync(technicalOutput, technical, cancellationToken).ConfigureAwait(false);

        // Only read once the preflight has passed and uv staging has been attempted.
        var runtime = _runtime();
        foreach (RuntimeComponent component in components)
        {
            // index is 1-based inside the loop. With three components, the start shares are 0,
            // 33.3 and 66.7 percent and the end shares are 33.3, 66.7 and 100.
            index++;
            string tools = Describe(component);
            string title = CapitaliseTools(tools);

            double completed = 100.0 * (index - 1) / components.Length;
            // The size slot is null here, so the full pass shows shares of the whole rather than
            // download figures.
            detail?.Report(new RuntimeRepairLive(title, RepairingStatus, completed, null, null));
            liveOutput?.Report($"Repairing the {tools}.");

            // BuildInstallerOutput gives the installer a filtered technical sink, or none when
            // technicalOutput is null. This path runs no live download measurement.
            ProvisionResult result = await runtime.RepairAsync(
                component,
                BuildInstallerOutput(technicalOutput),
                cancellationToken).ConfigureAwait(false);

            if (result.Succeeded)
            {
                // A DevMode success means the machine supplies the component itself and nothing
                // was installed.
                lines.Add(result.DevMode
                    ? $"The {tools} are provided by this machine, so there was nothing to repair."
                    : $"The {tools} are ready.");
            }
            else
            {
                succeeded = false;
                // When staging failed, a tool-not-started failure reads as "could not download its
                // install tool" rather than "could not start".
                string line = RepairDidNotFinishLine(tools, result, uvStaged: uvStaged);
                lines.Add(line);
                // The plain line goes into lines. The step, exit code, file and reason go into
                // technical and to the live sink.
                RecordRepairFailure(component, result, technicalOutput, technical);
            }

            // The closing status repeats the line the report carries, so the spinner label and the
            // final report agree.
            detail?.Report(new RuntimeRepairLive(title,
                result.Succeeded ? $"The {tools} are ready." : RepairDidNotFinishLine(tools, result, uvStaged: uvStaged),
                100.0 * index / components.Length, null, null));
        }

        return new MaintenanceReport(succeeded, lines) { TechnicalLines = technical };
    }

    /// <summary>
    /// Same as the fuller overload, with keepOlder passed as false.
    /// </summary>
    public Task<MaintenanceReport> RepairNamedGapAsync(NamedToolsGap gap, IProgress<string>? liveOutput,
        IProgress<string>? technicalOutput, IProgress<MaintenanceLiveProgress>? detail,
       CancellationToken cancellationToken = default)
        => RepairNamedGapAsync(gap, liveOutput, technicalOutput, detail, false, cancellationToken);

    public async Task<MaintenanceReport> RepairNamedGapAsync(NamedToolsGap gap, IProgress<string>? liveOutput,
        IProgress<string>? technicalOutput, IProgress<MaintenanceLiveProgress>? detail, bool keepOlder,
        CancellationToken cancellationToken = default)
    {
        // The gap's kind picks the path. Stamp-only drift is re-verified with stamp
        // reconciliation, a missing model goes to the named model fetch along with keepOlder, and
        // every other kind repairs the one named component.
        return gap.Kind switch
        {
            NamedToolsGapKind.StampOnlyDigestDrift =>
                await ReconcileStampOnlyAsync(gap, liveOutput, technicalOutput, detail, cancellationToken).ConfigureAwait(false),

            NamedToolsGapKind.MissingModel =>
                await FetchNamedModelAsync(gap, liveOutput, technicalOutput, detail, keepOlder, cancellationToken).ConfigureAwait(false),

            _ =>
                await RepairSingleComponentAsync(gap, liveOutput, technicalOutput, detail, cancellationToken).ConfigureAwait(false),
        };
    }

    /// <summary>
    /// Runs no room check and stages no uv. It asks the runtime to verify with stamp reconciliation
    /// and turns the result into a single ready or still-incomplete line.
    /// </summary>
    private async Task<MaintenanceReport> ReconcileStampOnlyAsync(
        NamedToolsGap gap,
        IProgress<string>? liveOutput,
        IProgress<string>? technicalOutput,
        IProgress<MaintenanceLiveProgress>? detail,
        CancellationToken cancellationToken)
    {
        string tools = Describe(gap.Component);
        string title = CapitaliseTools(tools);
        string running = RunningCopyForStampReconciliation(gap.Component);

        // Progress moves from 0 straight to 100, with no shares in between.
        detail?.Report(new RuntimeRepairLive(title, running, 0, null, null));
        liveOutput?.Report(running);

        var runtime = _runtime();
        if (runtime is null)
        {
            return new MaintenanceReport(false, [NotSetUpForRepair]);
        }
        // Issues are echoed to technicalOutput whether or not the reconciliation left the
        // component valid.
        VerifyResult result = await runtime.VerifyWithStampReconciliationAsync(gap.Component, cancellationToken).ConfigureAwait(false);

        technicalOutput?.Report($"{gap.Component} runtime: stamp reconciliation requested.");
        foreach (VerifyIssue issue in result.Issues)
        {
            technicalOutput?.Report($"    {issue.Message}");
        }

        detail?.Report(new RuntimeRepairLive(title,
            result.IsValid ? $"The {tools} are ready." : $"The {tools} are still not complete.",
            100.0, null, null));

        // The report carries one plain line and no TechnicalLines, because the issue detail has
        // already gone to technicalOutput.
        return result.IsValid
            ? new MaintenanceReport(true, [$"The {tools} are ready."])
            : new MaintenanceReport(false, [$"The {tools} are still not complete."]);
    }

    /// <summary>
    /// Repairs or first-installs one component: a preflight for that component alone, then uv
    /// staging, then the installer, while a measurement loop reports download growth. The
    /// photograph tools' install watch is finished in the finally block whatever the outcome.
    /// </summary>
    private async Task<MaintenanceReport> RepairSingleComponentAsync(
        NamedToolsGap gap,
        IProgress<string>? liveOutput,
        IProgress<string>? technicalOutput,
        IProgress<MaintenanceLiveProgress>? detail,
        CancellationToken cancellationToken)
    {
        string tools = Describe(gap.Component);
        bool firstInstall = gap.IsFirstInstall;
        // firstInstall switches both the title and the running wording from repairing to
        // installing.
        string title = RuntimeInstallLive.Title(firstInstall, tools);
        string running = RuntimeInstallLive.RunningCopy(tools, firstInstall);

        // Only the photograph tools get an expected byte count and a size text. For every other
        // component, expectedBytes is 0 and sizeText ends up null.
        long expectedBytes = gap.Component == RuntimeComponent.Backend ? RuntimeComponentsHere.BytesFor([gap.Component]) : 0;
        string? sizeText = gap.Component == RuntimeComponent.Backend
            ? PhotographToolsSize.About
            : (expectedBytes > 0 ? ByteSize.About(expectedBytes) : null);

        // The photograph tools' standing is also handed to their own install watch,
        // which is finished however the repair ends.
        IProgress<MaintenanceLiveProgress>? detailSink = detail;
        if (gap.Component == RuntimeComponent.Backend && _photographTools is not null)
        {
            // The wrapper is made even when detail is null, so the watch still hears each standing
            // when no page is listening.
            detailSink = new PhotographToolsPublishedProgress(detail, _photographTools);
        }

        detailSink?.Report(new RuntimeRepairLive(title, running, 0, sizeText, null));
        liveOutput?.Report(running);

        // measuring accumulates what the uv output lines say. InstallerLiveProgress feeds it each
        // line under its lock.
        var measuring = new UvInstallProgress();
        // The start time and remainingThen go to RuntimeInstallLive.From on every report, along
        // with the current time and the bytes measured so far.
        DateTimeOffset started = _clock.GetUtcNow();
        long remainingThen = expectedBytes;

        // Null when both sinks are null. The runtime then gets no output sink and no measurement
        // loop runs.
        InstallerLiveProgress? installer = TeeInstallerOutput(
            technicalOutput,
            detailSink,
            title,
            tools,
            firstInstall,
            measuring,
            expectedBytes,
            started,
            remainingThen,
            sizeText);

        // Holds only this call's technical lines. On success they are not attached to the report.
        List<string> technical = [];
        try
        {
            if (_runtime() is null)
            {
                return new MaintenanceReport(false, [NotSetUpForRepair]);
            }
            // Room first, for this component alone, so the installer does not run out part-way.
            List<string> said = [];
            // A room-unknown warning lands in said and is appended after the outcome line of
            // whichever report this call returns.
            var refusalSingle = RefusedForRoom([gap.Component], tools, firstInstall, said, technicalOutput, technical);
            if (refusalSingle is not null)
            {
                // The refusal line closes the live standing at 100, so the spinner label shows why
                // nothing ran.
                detailSink?.Report(new RuntimeRepairLive(title, refusalSingle.Lines[0], 100, null, null));
                return refusalSingle;
            }

            // Stages uv first, as the full repair does.
            bool uvStaged = await StageUvAsync(technicalOutput, technical, cancellationToken).ConfigureAwait(false);

            var runtime = _runtime();
            ProvisionResult result;
            // A separate source stops the measurement loop when the repair returns or throws,
            // without cancelling the caller's token.
            using (var reading = new CancellationTokenSource())
            {
                // With no installer sink, metering is an already-completed task, so the finally
                // block can await it unconditionally.
                Task metering = installer?.MeasureAsync(ToolsDownloadMeasure.For(runtime, gap.Component), reading.Token) ?? Task.CompletedTask;
                try
                {
                    result = await runtime.RepairAsync(
                        gap.Component,
                        installer,
                        cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Cancel comes before the await because the loop only ends on cancellation.
                    // MeasureAsync swallows its own OperationCanceledException, so this await does
                    // not throw.
                    await reading.CancelAsync().ConfigureAwait(false);
                    await metering.ConfigureAwait(false);
                }
            }

            if (result.Succeeded)
            {
                detailSink?.Report(new RuntimeRepairLive(title, $"The {tools} are ready.", 100, null, null));
                // Any room-unknown line follows the ready line.
                return new MaintenanceReport(true, [$"The {tools} are ready.", .. said]);
            }

            RecordRepairFailure(gap.Component, result, technicalOutput, technical);
            // Passes firstInstall, so a failed first install reads "Installing ..." rather than
            // "Repairing ...".
            string line = RepairDidNotFinishLine(tools, result, firstInstall, uvStaged);
            detailSink?.Report(new RuntimeRepairLive(title, line, 100, null, null));

            return new MaintenanceReport(false, [line, .. said])
            {
                TechnicalLines = technical
            };
        }
        finally
        {
            // Runs on success, failure, refusal and exception alike, so the photograph watch is
            // not left open by any of these exits.
            if (gap.Component == RuntimeComponent.Backend)
            {
                _photographTools?.Finish();
            }
        }
    }

    /// <summary>
    /// Sorts what sits at the artifact's path. It is None when absent. Without a receipt holding a
    /// digest, or without a measured length, it is Damaged if too short and Unrecorded otherwise.
    /// It is Damaged when the length differs from the receipt. Otherwise the digest decides between
    /// Older and Damaged.
    /// </summary>
    private static async Task<ModelOnDisk> ReadWhatIsThereAsync(
        string modelsRoot, ModelArtifactDescriptor artifact, VerificationResult result, CancellationToken cancellationToken)
    {
        string path = Path.Combine(modelsRoot, artifact.FileName);
        if (!result.Exists || !File.Exists(path))
        {
            return ModelOnDisk.None;
        }

        // A null receipt and a receipt with an empty digest are handled alike.
        StagedModelReceipt? receipt = StagedModelReceipt.TryRead(modelsRoot, artifact.FileName);
        if (receipt is not { Sha256.Length: > 0 } || result.ActualLength is not { } measured)
        {
            // Example: a 50-byte file where 4,000 bytes are expected is under 500 and so counts as
            // Damaged. With no expected length the threshold is 1 byte, so only an empty file
            // counts, and a null measured length never does.
            return TooShortToBeAModel(artifact, result.ActualLength) ? ModelOnDisk.Damaged : ModelOnDisk.Unrecorded;
        }

        // A length mismatch settles the question without hashing a file that may run to gigabytes.
        if (measured != receipt.Length)
        {
            return ModelOnDisk.Damaged;
        }

        // The verifier's digest is reused when it gave one; the file is hashed here only when it
        // did not. An unreadable file gives null and so reads as Unrecorded.
        string? digest = result.ActualSha256 ?? await DigestAsync(path, cancellationToken).ConfigureAwait(false);
        return digest is null
            ? ModelOnDisk.Unrecorded
            : string.Equals(digest, receipt.Sha256, StringComparison.OrdinalIgnoreCase) ? ModelOnDisk.Older : ModelOnDisk.Damaged;
    }

    /// <summary>True when the file is under an eighth of the expected size, too short
    /// to be a model at all, so it is treated as damaged rather than as an unrecorded
    /// model.</summary>
    private static bool TooShortToBeAModel(ModelArtifactDescriptor artifact, long? measured)
        => measured is { } length && length < Math.Max(1L, artifact.ExpectedLength / 8L);

    /// <summary>The file read in small pieces so a weight of a few gigabytes is never
    /// one allocation. Null only when it could not be read, which the caller reads as
    /// something there it could not establish the contents of.</summary>
    private static async Task<string?> DigestAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // A 1 MiB buffer with a sequential-scan hint streams the file. FileShare.Read lets
            // other readers keep it open while it is hashed.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);

            return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures map to null. Cancellation and any other exception
            // propagate to the caller.
            return null;
        }
    }

    /// <summary>
    /// The technical line for a model that was kept rather than replaced.
    /// </summary>
    private static string KeptOlderLine(ModelArtifactDescriptor artifact, ModelOnDisk onDisk)
        => onDisk == ModelOnDisk.Older
            ? $"{artifact.FileName}: older than this version expects, and kept, because the pass does not include keeping the models current."
            : $"{artifact.FileName}: does not match this version and no staging receipt says what it is, so it may be an older model; kept, because the pass does not include keeping the models current.";

    /// <summary>
    /// ok is true only when a model was actually moved into the superseded folder. refusal is
    /// non-null when the replacement must not go ahead. None and Damaged both give (false, null),
    /// meaning there is nothing worth keeping and the fetch may overwrite.
    /// </summary>
    private static (bool ok, string? refusal) SetAside(
        string modelsRoot, ModelArtifactDescriptor artifact, ModelGroup group, ModelOnDisk onDisk,
        IProgress<string>? technicalOutput, List<string> technical)
    {
        switch (onDisk)
        {
            case ModelOnDisk.None:
                return (false, null);

            case ModelOnDisk.Damaged:
                Report(technicalOutput, technical, $"{artifact.FileName}: does not match its staging receipt, so it is replaced and not kept.");

                return (false, null);
        }

        // Reached only for Older or Unrecorded files, which are worth keeping before a
        // replacement.
        switch (SupersededStore.MoveAside(modelsRoot, artifact.FileName))
        {
            // An occupied slot is not written over. The model kept earlier wins, and this fetch is
            // refused.
            case MoveAsideOutcome.AlreadyKept:
                Report(technicalOutput, technical, $"{artifact.FileName}: a previous model is already kept in {SupersededFolderName}, so nothing was replaced.");
                return (false, $"Calletec is already keeping the models that were here before, and it will not write over them. Remove them or put them back from this screen, then fetch again.");

            case MoveAsideOutcome.Failed:
                Report(technicalOutput, technical, $"{artifact.FileName}: could not be moved aside.");
                return (false, $"Calletec could not set {group.Subject} aside, so nothing was replaced.");

            default:
                Report(technicalOutput, technical, $"{artifact.FileName}: kept in {SupersededFolderName} before the replacement.");

                return (true, null);
        }
    }

    /// <summary>The old one goes back when the new one could not be established as intact,
    /// which is the whole reason it was kept rather than removed.</summary>
    private static bool PutBackAfterFailure(string modelsRoot, string fileName, bool stopped, IProgress<string>? technicalOutput, List<string> technical)
    {
        // The return tells the caller whether the previous model is back in place. Either way, a
        // technical line records what happened.
        bool recovered = SupersededStore.PutBack(modelsRoot, fileName);
        // stopped only chooses the wording; both cases attempt the same put-back.
        string why = stopped ? "the fetch stopped" : "the fetch did not finish";
        Report(technicalOutput, technical, recovered
            ? $"{fileName}: {why}, and the previous model was put back."
            : $"{fileName}: {why}, and the previous model could not be put back from {SupersededFolderName}.");

        return recovered;
    }

    /// <summary>
    /// Null when there is no technical sink, so the installer gets no sink at all rather than a
    /// filter over nothing.
    /// </summary>
    private static FilteredProgress? BuildInstallerOutput(IProgress<string>? technicalOutput)
        => technicalOutput is null ? null : new FilteredProgress(technicalOutput);

    private InstallerLiveProgress? TeeInstallerOutput(IProgress<string>? technicalOutput, IProgress<MaintenanceLiveProgress>? detail,
                                                      string title, string tools, bool firstInstall, UvInstallProgress uv,
                                                      long expectedBytes, DateTimeOffset started, long remainingThen, string? sizeText)
    {
        // With neither sink there is nothing to tee to, so the runtime receives null and
        // MeasureAsync is never started.
        if (technicalOutput is null && detail is null)
        {
            return null;
        }

        return new InstallerLiveProgress(BuildInstallerOutput(technicalOutput), detail, title, tools, firstInstall, uv,
                                         expectedBytes, started, remainingThen, sizeText, _clock);
    }

    /// <summary>
    /// Builds the user's line from the failed uv step. With no failed step it is a bare "did not
    /// finish"; otherwise the classified cause picks a sentence that names the stage.
    /// </summary>
    internal static string RepairDidNotFinishLine(string tools, ProvisionResult result, bool firstInstall = false, bool uvStaged = true)
    {
        string verb = firstInstall ? "Installing" : "Repairing";
        // The last failed step is the one described; earlier failures are not mentioned.
        UvStepResult? failed = result.Steps.LastOrDefault(step => !step.Result.Succeeded);
        if (failed is null)
        {
            return $"{verb} the {tools} did not finish.";
        }

        // stage names the failed step's purpose in plain words for the sentences below.
        string stage = DescribeRepairStep(failed.Purpose);
        string? file = UvFailureReason.PreparationFile(failed.Result.StandardError);

        // Example: FileNotWritable with no file read from stderr fails its guard, matches no other
        // arm and falls to the default, giving "did not finish at the package step" for an
        // InstallPackages step.
        return UvFailureReason.Classify(failed.Result.ExitCode, failed.Result.StandardError, failed.Result.StandardOutput) switch
        {
            UvFailureCause.StorageUnwritable when file is { Length: > 0 } => $"{verb} the {tools} did not finish: Calletec could not write {file}.",
            UvFailureCause.StorageFull => $"{verb} the {tools} did not finish: the drive ran out of room during {stage}.",
            UvFailureCause.StorageUnwritable => $"{verb} the {tools} did not finish: the drive would not take the write during {stage}. It may be full.",
            UvFailureCause.Network => $"{verb} the {tools} did not finish: Calletec could not reach the internet during {stage}.",
            UvFailureCause.ToolStopped => $"{verb} the {tools} did not finish: the install tool was stopped during {stage}.",
            UvFailureCause.ToolNotStarted when !uvStaged => $"{verb} the {tools} did not finish: Calletec could not download its install tool. {ToolNotStartedNextStep}",
            UvFailureCause.ToolNotStarted => $"{verb} the {tools} did not finish: Calletec could not start its install tool. {ToolNotStartedNextStep}",
            _ => $"{verb} the {tools} did not finish at {stage}.",
        };
    }

    /// <summary>
    /// Returns a failed report only when the drive is known to be too small. A missing probe, or
    /// free space that cannot be read, lets the install go ahead; the latter also adds a plain
    /// warning line to lines.
    /// </summary>
    private MaintenanceReport? RefusedForRoom(IReadOnlyList<RuntimeComponent> components, string tools, bool firstInstall,
                                              List<string> lines, IProgress<string>? technicalOutput, List<string> technical)
    {
        if (_freeSpace is null)
        {
            return null;
        }

        // Free space is read for the runtime root derived from the current data root.
        string runtimeRoot = AppRuntimeComposition.RuntimeRootFor(_dataRoot);
        long need = ToolsRoomNeeded(_runtime(), components);
        if (_freeSpace.GetAvailableFreeBytes(runtimeRoot) is not { } free)
        {
            lines.Add(ToolsRoomUnknownLine(tools));
            Report(technicalOutput, technical, "tools preflight: free space could not be read, so the install proceeds.");
            return null;
        }

        // Invariant culture keeps the byte counts in the same grouped form, such as 1,234,567,
        // whatever the machine's locale.
        Report(technicalOutput, technical, string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"tools preflight: {need:N0} bytes needed under {runtimeRoot}, {free:N0} free."));
        // Equality passes, so exactly enough free bytes is not refused.
        if (free >= need)
        {
            return null;
        }

        // Example: a need of 3 GB with 2 GB free gives a line asking to free about 1 GB. The
        // shortfall is positive because this point is only reached when free is below need.
        string line = NotEnoughRoomForToolsLine(tools, need, free, firstInstall, _freeSpace.GetVolumeRoot(runtimeRoot));
        // The refusal carries the technical lines gathered so far, including the preflight line.
        return new MaintenanceReport(false, [line]) { TechnicalLines = technical };
    }

    /// <summary>
    /// The room still to find: the install size of every component not in dev mode, minus what
    /// their existing environment folders already hold, floored at zero.
    /// </summary>
    internal static long ToolsRoomNeeded(IPythonRuntime runtime, IReadOnlyList<RuntimeComponent> components)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(components);

        List<RuntimeComponent> toInstall = [];
        long alreadyThere = 0L;
        foreach (RuntimeComponent component in components)
        {
            ResolvedEnvironment? environment;
            try
            {
                // Any exception from Resolve is treated as no environment, so the component counts
                // as a full install with nothing already there.
                environment = runtime.Resolve(component);
            }
            catch (Exception)
            {
                environment = null;
            }

            // Dev-mode components are left out, because the machine provides them and nothing is
            // installed.
            if (environment is null || !environment.IsDevMode)
            {
                toInstall.Add(component);
                if (environment is not null)
                {
                    // Bytes already in the environment folder count against the need.
                    alreadyThere += PythonRuntimeInstaller.DirectoryBytes(environment.EnvironmentDirectory);
                }
            }
        }

        // Example: 5 GB to install with 2 GB already there needs 3 GB. With 6 GB already there it
        // needs 0, not a negative. With every component in dev mode it is 0.
        return toInstall.Count == 0 ? 0L : Math.Max(0L, ToolsInstallBytes(toInstall) - alreadyThere);
    }

    internal static long ToolsInstallBytes(IReadOnlyList<RuntimeComponent> components)
    {
        ArgumentNullException.ThrowIfNull(components);

        // Takes the larger of the built-in per-component sizes and the manifest's declared room,
        // so either source can only raise the estimate.
        var manifest = RuntimeManifest.CreateDefault();
        long declared = components.Sum(component => manifest.GetComponent(component).RoomBytes);
        return Math.Max(RuntimeComponentsHere.BytesFor(components), declared);
    }

    internal static string NotEnoughRoomForToolsLine(string tools, long need, long free, bool firstInstall, string? drive)
    {
        // A blank volume root falls back to "the drive".
        string where = string.IsNullOrWhiteSpace(drive) ? "the drive" : "the drive at " + drive;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{(firstInstall ? "Installing" : "Repairing")} the {tools} needs about {ByteSize.Describe(need)} free, and {where} has {ByteSize.Describe(free)}. Free up about {ByteSize.Describe(need - free)} there, then try again.");
    }

    internal static string ToolsRoomUnknownLine(string tools)
        => $"Calletec could not read how much space the drive has free, so it did not check there is room for the {tools} first.";

    /// <summary>
    /// Ensures uv at UvVersion is staged under the runtime root. A false result is reported but
    /// does not stop the repair; it only changes the failure wording.
    /// </summary>
    private async Task<bool> StageUvAsync(IProgress<string>? technicalOutput, List<string> technical, CancellationToken cancellationToken)
    {
        if (_stagedUv is null)
        {
            return true;
        }

        string root = AppRuntimeComposition.RuntimeRootFor(_dataRoot);
        // No live output is passed, so only the outcome line is recorded.
        string? staged = await _stagedUv.EnsureAsync(root, UvVersion, (IProgress<string>?)null, cancellationToken).ConfigureAwait(false);
        Report(technicalOutput, technical, staged is null
            ? $"install tool: could not stage uv {UvVersion} under {root}."
            : "install tool: " + staged);

        return staged is not null;
    }

    /// <summary>
    /// Any purpose not listed reads as "the install".
    /// </summary>
    private static string DescribeRepairStep(UvStepPurpose purpose) => purpose switch
    {
        UvStepPurpose.PythonInstall => "the Python install",
        UvStepPurpose.CreateVenv => "the environment step",
        UvStepPurpose.InstallTorch => "the GPU package step",
        UvStepPurpose.InstallPackages => "the package step",
        UvStepPurpose.RecordDigest => "recording the stamp",
        UvStepPurpose.ConfirmRecordedEnv => "checking what was installed",
        UvStepPurpose.PlaceTrainerSource => "placing the trainer files",
        _ => "the install",
    };

    /// <summary>
    /// Writes the technical counterpart of RepairDidNotFinishLine: the step purpose and exit code,
    /// then the unwritable file and the extracted reason when present, each indented.
    /// </summary>
    private static void RecordRepairFailure(RuntimeComponent component, ProvisionResult result, IProgress<string>? technicalOutput, List<string> technical)
    {
        UvStepResult? failed = result.Steps.LastOrDefault(step => !step.Result.Succeeded);
        if (failed is null)
        {
            Report(technicalOutput, technical, $"{component} repair: did not finish.");
            return;
        }

        Report(technicalOutput, technical, string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{component} repair: failed at {failed.Purpose} (exit {failed.Result.ExitCode})."));

        // The file and reason lines are skipped when nothing could be drawn from the step's
        // output.
        string? file = UvFailureReason.PreparationFile(failed.Result.StandardError);
        if (file is { Length: > 0 })
        {
            Report(technicalOutput, technical, "    file: " + file);
        }

        string? reason = UvFailureReason.From(failed.Result.StandardError, failed.Result.StandardOutput);
        if (!string.IsNullOrWhiteSpace(reason))
        {
            Report(technicalOutput, technical, "    " + reason);
        }
    }

    /// <summary>
    /// Verify-only artifacts are checked where the vendored artifacts place them. Everything else,
    /// and any verify-only artifact with no vendored path, sits at the models root under its file
    /// name.
    /// </summary>
    private string DestinationFor(ModelArtifactDescriptor artifact, string modelsRoot)
    {
        if (artifact.VerifyOnly && _vendored?.PathFor(artifact) is { Length: > 0 } vendored)
        {
            return vendored;
        }

        return Path.Combine(modelsRoot, artifact.FileName);
    }

    /// <summary>
    /// Vendored files get no receipt check. An invalid result maps straight through StateOf, so a
    /// vendored file is never reported as older.
    /// </summary>
    private static ModelGroupState ClassifyVendored(ModelArtifactDescriptor artifact, VerificationResult result, List<string> technical)
    {
        technical.Add($"{artifact.FileName}: {Describe(result.State)}.");

        return result.IsValid ? ModelGroupState.InPlace : StateOf(result.State);
    }

    /// <summary>
    /// The all-present sentence only follows when there was at least one group, no model went
    /// unrecorded and no group has anything wrong.
    /// </summary>
    private static void AppendModelSummary(List<string> lines, List<ModelGroup> order, Dictionary<ModelGroup, ModelGroupTally> tallies, int notRecorded)
    {
        if (order.Count == 0 || notRecorded > 0 || tallies.Values.Any(tally => tally.Wrong > 0))
        {
            return;
        }

        lines.Add("Every model this version of Calletec expects is on this machine.");
    }

    /// <summary>
    /// Gives group sentences only for required models that cannot be downloaded, are staged on this
    /// computer and fail verification. Valid ones add nothing, so an empty list means none are
    /// missing.
    /// </summary>
    private async Task<List<string>> UnfetchableRequiredMissingLinesAsync(string modelsRoot, CancellationToken cancellationToken)
    {
        var order = new List<ModelGroup>();
        var tallies = new Dictionary<ModelGroup, ModelGroupTally>();
        foreach (var artifact in _models.Artifacts)
        {
            // Optional and downloadable models are left out, as are those that
            // StagesOnThisComputer rules out.
            if (!artifact.Required || artifact.IsDownloadable || !StagesOnThisComputer(artifact))
            {
                continue;
            }

            var verified = await _downloader.VerifyAsync(artifact, DestinationFor(artifact, modelsRoot), cancellationToken)
                .ConfigureAwait(false);
            if (verified.IsValid)
            {
                continue;
            }

            // order records each group the first time it appears, so sentences come out in
            // artifact order.
            ModelGroup group = GroupOf(artifact.Id);
            if (!tallies.TryGetValue(group, out ModelGroupTally tally))
            {
                order.Add(group);
                tally = new ModelGroupTally();
            }

            // The tally is a value type, so the updated copy has to be stored back.
            tallies[group] = tally.With(StateOf(verified.State));
        }

        return order.ConvertAll(group => Sentence(group, tallies[group]));
    }

    /// <summary>
    /// A component not listed falls back to its enum name.
    /// </summary>
    private static string Describe(RuntimeComponent component) => component switch
    {
        RuntimeComponent.Backend => "photograph tools",
        RuntimeComponent.Training => "training tools",
        RuntimeComponent.Inference => "render tools",
        _ => component.ToString(),
    };

    private static string CapitaliseTools(string tools) => $"The {tools}";

    private static string RunningCopyForReinstall(RuntimeComponent component) => $"Reinstalling the {Describe(component)}.";

    private static string RunningCopyForStampReconciliation(RuntimeComponent component)
        => $"Updating the recorded stamp for the {Describe(component)}.";

    /// <summary>
    /// Verifies every artifact staged on this computer, classifies each one and tallies them by
    /// group. It returns one sentence per group, then the unrecorded note and the all-present
    /// summary where they apply.
    /// </summary>
    public async Task<MaintenanceReport> VerifyModelsAsync(CancellationToken cancellationToken = default)
    {
        string? modelsRoot = _dataRoot.Current?.ModelsRoot;
        // A null data root or a blank models root fails at once, with no technical lines.
        if (string.IsNullOrWhiteSpace(modelsRoot))
        {
            return new MaintenanceReport(false, ["No data root chosen yet, so there are no models to verify."]);
        }

        List<string> technical = [];
        bool succeeded = true;
        // Worked out once for the whole pass. It decides whether missing receipts may be written
        // during it.
        bool mayBackfill = HoldsNothingCalletecCannotAccountFor(modelsRoot);
        int notRecorded = 0;
        var order = new List<ModelGroup>();
        var tallies = new Dictionary<ModelGroup, ModelGroupTally>();
        foreach (var artifact in _models.Artifacts)
        {
            // Artifacts that StagesOnThisComputer rules out are neither verified nor tallied.
            if (!StagesOnThisComputer(artifact))
            {
                continue;
            }

            // Verify-only artifacts may resolve outside the models root.
            string destination = DestinationFor(artifact, modelsRoot);
            var verified = await _downloader.VerifyAsync(artifact, destination, cancellationToken)
                .ConfigureAwait(false);

            // Only ClassifyAndRecord can set this; vendored artifacts always leave it false.
            bool unverifiable = false;
            ModelGroupState state = artifact.VerifyOnly
                ? ClassifyVendored(artifact, verified, technical)
                : ClassifyAndRecord(modelsRoot, artifact, verified, mayBackfill, technical, out unverifiable);

            if (unverifiable)
            {
                notRecorded++;
            }

            // Only required artifacts fail the report. An invalid optional one still shows in its
            // group sentence but keeps succeeded true.
            if (!verified.IsValid && artifact.Required)
            {
                succeeded = false;
            }

            ModelGroup group = GroupOf(artifact.Id);
            if (!tallies.TryGetValue(group, out ModelGroupTally tally))
            {
                order.Add(group);
                tally = new ModelGroupTally();
            }

            tallies[group] = tally.With(state);
        }

        List<string> sentences = order.ConvertAll(group => Sentence(group, tallies[group]));
        // Said once for the pass, with the count, after the group sentences.
        if (notRecorded > 0)
        {
            sentences.Add(NotRecordedInSharedFolder(notRecorded));
        }

        AppendModelSummary(sentences, order, tallies, notRecorded);

        return new MaintenanceReport(succeeded, sentences) { TechnicalLines = technical };
    }

    /// <summary>
    /// Every optional model downloads the same way and is verified the same way, so
    /// only the identity names what each one is.
    /// </summary>
    public async Task<MaintenanceReport> FetchOptionalModelsAsync(CancellationToken cancellationToken = default)
    {
        List<string> lines = [];
        List<string> technical = [];
        bool succeeded = true;

        // A null data root, a null models root and a blank string all stop the fetch before any
        // artifact is touched.
        if (_dataRoot.Current?.ModelsRoot is not { } modelsRoot || string.IsNullOrWhiteSpace(modelsRoot))
        {
            return new MaintenanceReport(false, ["No data root chosen yet, so there is nowhere to fetch models to."]);
        }

        bool any = false;
        foreach (var artifact in _models.Artifacts)
        {
            // Only optional, downloadable artifacts staged here are fetched; required ones are
            // left to the other passes.
            if (artifact.Required || !artifact.IsDownloadable || !StagesOnThisComputer(artifact))
            {
                continue;
            }

            // Set as soon as any candidate exists, even one already on disk, so the closing line
            // only appears when there was nothing to consider.
            any = true;
            ModelGroup group = GroupOf(artifact.Id);
            string subject = Capitalise(group.Subject);
            string destination = Path.Combine(modelsRoot, artifact.FileName);
            var existing = await _downloader.VerifyAsync(artifact, destination, cancellationToken)
                .ConfigureAwait(false);

            // A file that is already valid is not downloaded again and reads as in place.
            if (existing.IsValid)
            {
                lines.Add(Sentence(group, ModelGroupState.InPlace));
                technical.Add($"{artifact.FileName}: already on disk.");
                continue;
            }

            try
            {
                // No progress sink is given, so this pass has no live download detail.
                await _downloader.DownloadAsync(artifact, destination, progress: null, cancellationToken)
                    .ConfigureAwait(false);

                lines.Add($"{subject} {group.Are} now on this machine.");
                technical.Add($"{artifact.FileName}: downloaded and verified.");
                // Written after a successful download. It is skipped without a line when the
                // artifact has no expected digest or length.
                WriteReceipt(modelsRoot, artifact, technicalOutput: null, technical);
            }
            catch (ArtifactNotDownloadableException)
            {
                succeeded = false;
                lines.Add($"Calletec has no download source recorded for {group.Subject}.");
                technical.Add($"{artifact.FileName}: no download source is recorded.");
            }
            catch (InsufficientDiskSpaceException)
            {
                succeeded = false;
                lines.Add($"There is not enough free space on the data root drive for {group.Subject}.");
                technical.Add($"{artifact.FileName}: not enough free space on the data root drive.");
            }
            catch (ArtifactVerificationException)
            {
                succeeded = false;
                lines.Add($"{subject} downloaded but {group.Does} not match what Calletec expects.");
                technical.Add($"{artifact.FileName}: downloaded but did not verify.");
            }
            catch (Exception exception) when (exception is DownloadIncompleteException or HttpRequestException or IOException)
            {
                // Network and I/O failures share one wording. Any other exception, cancellation
                // included, leaves the loop and the method.
                succeeded = false;
                lines.Add($"The download of {group.Subject} did not finish.");
                technical.Add($"{artifact.FileName}: the download did not finish.");
            }
        }

        if (!any)
        {
            // Only reached when no artifact qualified at all.
            lines.Add("Every optional model is accounted for.");
        }

        return new MaintenanceReport(succeeded, lines) { TechnicalLines = technical };
    }

    /// <summary>
    /// The three-sink overload passes no detail sink. The four-sink one passes false to the fuller
    /// overload.
    /// </summary>
    public Task<MaintenanceReport> FetchModelsAsync(
        IProgress<string>? liveOutput,
        IProgress<string>? technicalOutput,
        CancellationToken cancellationToken = default)
        => FetchModelsAsync(liveOutput, technicalOutput, detail: null, cancellationToken);

    public Task<MaintenanceReport> FetchModelsAsync(
        IProgress<string>? liveOutput,
        IProgress<string>? technicalOutput,
        IProgress<MaintenanceLiveProgress>? detail,
        CancellationToken cancellationToken = default)
        => FetchModelsAsync(liveOutput, technicalOutput, detail, false, cancellationToken);

    /// <summary>
    /// The same wordings as the catches in FetchOptionalModelsAsync. Any exception not listed reads
    /// as an unfinished download.
    /// </summary>
    private static string Explain(Exception ex, ModelGroup group, string subject) => ex switch
    {
        ArtifactNotDownloadableException => $"Calletec has no download source recorded for {group.Subject}.",
        InsufficientDiskSpaceException => $"There is not enough free space on the data root drive for {group.Subject}.",
        ArtifactVerificationException => $"{subject} downloaded but {group.Does} not match what Calletec expects.",
        _ => $"The download of {group.Subject} did not finish.",
    };

    /// <summary>Said once, for the whole pass, rather than for any one model, because it is a
    /// fact about the folder the pass ran in rather than about a file inside it.</summary>
    internal static string NotRecordedInSharedFolder(int count)
        => count == 1
            ? "One model was not recorded as Calletec's, because the models folder also holds files Calletec cannot tell it put there. Remove the models leaves it where it is."
            : $"{count.ToString(System.Globalization.CultureInfo.InvariantCulture)} models were not recorded as Calletec's, because the models folder also holds files Calletec cannot tell it put there. Remove the models leaves them where they are.";

    /// <summary>
    /// True when every file under the models folder is one Calletec fetches, keeps
    /// aside, or marks as its own. A reparse point counts as unaccounted for outright,
    /// and a folder that cannot be read counts as holding something.
    /// </summary>
    private bool HoldsNothingCalletecCannotAccountFor(string modelsRoot)
    {
        // owned lists every expected file both in the models root and in the superseded folder,
        // plus each curated adapter's file and converted file.
        string superseded = SupersededStore.FolderFor(modelsRoot);
        List<string> owned = [];
        foreach (var expected in _models.Artifacts)
        {
            owned.Add(Path.Combine(modelsRoot, expected.FileName));
            owned.Add(Path.Combine(superseded, expected.FileName));
        }

        foreach (SceneAdapter adapter in CuratedSceneAdapters.All)
        {
            owned.Add(Path.Combine(modelsRoot, adapter.FileName));
            owned.Add(Path.Combine(modelsRoot, adapter.ConvertedFileName));
        }

        try
        {
            if (!Directory.Exists(modelsRoot))
            {
                // A models folder that does not exist yet holds nothing foreign.
                return true;
            }

            // With IgnoreInaccessible false, an unreadable subfolder throws into the catch instead
            // of being skipped. AttributesToSkip None includes hidden and system entries, which
            // the default options leave out.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = false, AttributesToSkip = FileAttributes.None };

            foreach (string entry in Directory.EnumerateFileSystemEntries(modelsRoot, "*", options))
            {
                // Checked for folders and files alike, so a linked folder stops the scan before
                // its contents are read.
                if (File.GetAttributes(entry).HasFlag(FileAttributes.ReparsePoint))
                {
                    return false;
                }

                // Folders themselves pass. A file passes when the ModelFiles check accepts it or
                // when it matches an owned path through OwnedPath.Same.
                if (File.Exists(entry) && !ModelFiles.IsCalletecs(entry) && !owned.Exists(place => OwnedPath.Same(entry, place)))
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A read failure answers false, so no receipts are backfilled in that pass.
            return false;
        }
    }

    /// <summary>Sets <paramref name="declined"/> when a verified model was left without a
    /// staging receipt because the folder holds files Calletec cannot account for.</summary>
    private ModelGroupState ClassifyAndRecord(
        string modelsRoot, ModelArtifactDescriptor artifact, VerificationResult result, bool mayBackfill,
        List<string> technical, out bool declined)
    {
        // declined is set only in the one branch that skips writing a receipt.
        declined = false;
        StagedModelReceipt? receipt = StagedModelReceipt.TryRead(modelsRoot, artifact.FileName);

        if (result.IsValid)
        {
            // A receipt is only backfilled for a verified file that has none, whose artifact has
            // an expected digest and whose length was measured.
            if (receipt is null && artifact.ExpectedSha256 is { Length: > 0 } && result.ActualLength is not null)
            {
                if (mayBackfill)
                {
                    // Stamped with the time from the injected clock.
                    bool recorded = ModelFiles.WriteReceiptForLanded(modelsRoot, artifact, _clock.GetUtcNow());
                    technical.Add(recorded
                        ? $"{artifact.FileName}: verified, and a staging receipt was written."
                        : $"{artifact.FileName}: verified, and the staging receipt could not be written.");
                }
                else
                {
                    declined = true;
                    technical.Add($"{artifact.FileName}: verified, and no staging receipt was written, because the models folder holds files Calletec cannot tell it put there.");
                }
            }
            else
            {
                technical.Add($"{artifact.FileName}: {Describe(result.State)}.");
            }

            return ModelGroupState.InPlace;
        }

        // Only size and digest mismatches can turn out to be older models; other states go through
        // StateOf.
        if (result.State is VerificationState.LengthMismatch or VerificationState.HashMismatch)
        {
            technical.Add($"{artifact.FileName}: expected sha256 {Show(result.ExpectedSha256)} at {Show(result.ExpectedLength)} bytes, found {Show(result.ActualSha256)} at {Show(result.ActualLength)} bytes.");

            // A receipt describing exactly the bytes found means the file was staged intact and
            // the expected model has since changed, so it counts as Older rather than Mismatch.
            if (receipt is not null && receipt.Describes(result.ActualLength, result.ActualSha256))
            {
                technical.Add($"{artifact.FileName}: matches its staging receipt, so this version of Calletec expects a different model.");
                return ModelGroupState.Older;
            }

            return ModelGroupState.Mismatch;
        }

        technical.Add($"{artifact.FileName}: {Describe(result.State)}.");

        return StateOf(result.State);
    }

    /// <summary>
    /// Null and empty both read as "nothing recorded" in the mismatch line.
    /// </summary>
    private static string Show(string? value) => string.IsNullOrEmpty(value) ? "nothing recorded" : value;

    private static string Show(long? value) => value is { } length ? length.ToString(System.Globalization.CultureInfo.InvariantCulture) : "nothing recorded";

    private void WriteReceipt(string modelsRoot, ModelArtifactDescriptor artifact, IProgress<string>? technicalOutput, List<string> technical)
    {
        // Without an expected digest and length there is nothing to record, so neither a receipt
        // nor a line is written.
        if (artifact.ExpectedSha256 is not { Length: > 0 } || artifact.ExpectedLength <= 0)
        {
            return;
        }

        bool recorded = ModelFiles.WriteReceiptForLanded(modelsRoot, artifact, _clock.GetUtcNow());
        Report(technicalOutput, technical, recorded
            ? $"{artifact.FileName}: staging receipt written."
            : $"{artifact.FileName}: the staging receipt could not be written.");
    }

    /// <summary>
    /// The list is filled first and the sink is optional, so the report's technical lines are
    /// complete even when nobody is listening.
    /// </summary>
    private static void Report(IProgress<string>? sink, List<string> collected, string line)
    {
        collected.Add(line);
        sink?.Report(line);
    }

    /// <summary>
    /// Any state not listed reads as "unknown".
    /// </summary>
    private static string Describe(VerificationState state) => state switch
    {
        VerificationState.Valid => "verified",
        VerificationState.Missing => "not on disk",
        VerificationState.LengthMismatch => "wrong size",
        VerificationState.HashMismatch => "does not match",
        VerificationState.Unverifiable => "present, integrity not recorded",
        _ => "unknown",
    };
    /// <summary>
    /// Several artifact ids share one group, so the page speaks of a set, and Plural decides the
    /// verb forms. Any id not listed joins a generic singular group.
    /// </summary>
    private static ModelGroup GroupOf(string artifactId) => artifactId switch
    {
        "dit-raw" or "vae" or "text-encoder-bf16"
            or "text-encoder-tokenizer" or "text-encoder-tokenizer-config"
            or "dit-turbo-bf16" => new ModelGroup("the training and render models", true),
        "expression-ferplus" => new ModelGroup("the expression model", false),
        "face-detector-yunet" => new ModelGroup("the face model", false),
        "face-embedder-sface" => new ModelGroup("the face comparison model", false),
        "output-filter-opennsfw" => new ModelGroup("the output check model", false),
        "person-mask-pphumanseg" => new ModelGroup("the transparent background model", false),
        "text-detector-ppocrv3" or "person-segmenter-mediapipe" or "inpainter-migan"
            => new ModelGroup("the video text models", true),
        "face-quality-ediffiqa" => new ModelGroup("the face usability model", false),
        "age-estimator-mivolo-v2" => new ModelGroup("the age check model", false),
        "trustmark-q-config" or "trustmark-q-encoder" or "trustmark-q-decoder"
            => new ModelGroup("the watermark model", false),
        _ => new ModelGroup("a model Calletec needs", false),
    };

    /// <summary>
    /// Unverifiable and any state not listed count as in place. Only a missing file or a size or
    /// digest mismatch counts against a group.
    /// </summary>
    private static ModelGroupState StateOf(VerificationState state) => state switch
    {
        VerificationState.Valid => ModelGroupState.InPlace,
        VerificationState.Missing => ModelGroupState.Absent,
        VerificationState.LengthMismatch or VerificationState.HashMismatch => ModelGroupState.Mismatch,
        _ => ModelGroupState.InPlace,
    };

    /// <summary>
    /// The checks run in order. Nothing wrong gives in place; all older gives older; partly wrong
    /// gives not complete, with a count; wholly wrong gives mismatch when any file mismatched, and
    /// not downloaded otherwise.
    /// </summary>
    private static string Sentence(ModelGroup group, ModelGroupTally tally)
    {
        string subject = Capitalise(group.Subject);

        if (tally.Wrong == 0)
        {
            return $"{subject} {group.Are} in place.";
        }

        // Example: two files that are both older give "older than this version expects".
        if (tally.Older == tally.Total)
        {
            return $"{subject} {group.Are} older than this version expects.";
        }

        // Example: three files with one absent give "One of the 3 is missing or out of date."
        if (tally.Wrong < tally.Total)
        {
            string remainder = tally.Wrong == 1
                ? $"One of the {tally.Total} is missing or out of date."
                : $"{tally.Wrong.ToString(System.Globalization.CultureInfo.InvariantCulture)} of the {tally.Total} are missing or out of date.";

            return $"{subject} {group.Are} not complete. {remainder} Fetch {group.Them} again to finish the set.";
        }

        // Reached only when every file is wrong. A single mismatch among them picks this wording
        // over "not been downloaded".
        if (tally.Mismatch > 0)
        {
            return $"{subject} {group.Does} not match what Calletec expects. Fetch {group.Them} again.";
        }

        // Example: two files, one absent and one older, end here, as does a group whose files are
        // all absent.
        return $"{subject} {group.Have} not been downloaded.";
    }
    /// <summary>
    /// Uses a one-file tally, so the result is one of "in place", "older", "does not match" or "not
    /// been downloaded".
    /// </summary>
    private static string Sentence(ModelGroup group, ModelGroupState state)
    {
        var tally = new ModelGroupTally();

        return Sentence(group, tally.With(state));
    }

    /// <summary>
    /// Upper-cases only the first character. An empty subject would throw, but GroupOf never
    /// produces one.
    /// </summary>
    private static string Capitalise(string subject) => subject[..1].ToUpperInvariant() + subject[1..];

    /// <summary>Sends every installer line to the technical output, and the component's
    /// standing, with what has been downloaded so far, to the detail surface.</summary>
    private sealed class InstallerLiveProgress : IProgress<string>
    {
        /// <summary>
        /// The time the loop waits between reads of the download size.
        /// </summary>
        internal static readonly TimeSpan MeasurePeriod = TimeSpan.FromSeconds(1);
        private readonly IProgress<string>? _technical;
        private readonly IProgress<MaintenanceLiveProgress>? _detail;
        private readonly string _title;
        private readonly string _tools;
        private readonly bool _firstInstall;
        private readonly UvInstallProgress _uv;
        private readonly long _expectedBytes;
        private readonly DateTimeOffset _started;
        private readonly long _remainingThen;
        private readonly string? _sizeText;
        private readonly TimeProvider _clock;
        /// <summary>
        /// Serialises uv line observation and measurement updates, which can arrive from the
        /// installer's output and the loop at once, so Say reads a consistent _uv and _measured.
        /// </summary>
        private readonly Lock _gate = new();
        /// <summary>
        /// The last byte count the loop read. It starts at 0 and is only written under _gate.
        /// </summary>
        private long _measured;

        public InstallerLiveProgress(IProgress<string>? technical, IProgress<MaintenanceLiveProgress>? detail, string title,
                                     string tools, bool firstInstall, UvInstallProgress uv, long expectedBytes, DateTimeOffset started,
                                     long remainingThen, string? sizeText, TimeProvider clock)
        {
            _technical = technical;
            _detail = detail;
            _title = title;
            _tools = tools;
            _firstInstall = firstInstall;
            _uv = uv;
            _expectedBytes = expectedBytes;
            _started = started;
            _remainingThen = remainingThen;
            _sizeText = sizeText;
            _clock = clock;
        }

        public void Report(string value)
        {
            // Every line reaches the technical sink, already filtered, even when there is no
            // detail sink.
            _technical?.Report(value);

            if (_detail is null)
            {
                return;
            }

            using Lock.Scope section = _gate.EnterScope();
            // A new standing is said only when the uv tracker reports that this line changed
            // something.
            if (_uv.Observe(value))
            {
                Say();
            }
        }

        /// <summary>Reads how much the install has downloaded once a period, and says so
        /// only when the figure has moved.</summary>
        public async Task MeasureAsync(ToolsDownloadMeasure measure, CancellationToken cancellationToken)
        {
            // No loop runs without a detail sink, or when the measure cannot read the install's
            // size.
            if (_detail is null || !measure.CanMeasure)
            {
                return;
            }

            // Cancellation is the loop's only exit. It is caught below, so awaiting this task
            // completes quietly.
            try
            {
                // Begin is called before the first wait, so the first read comes one period later.
                measure.Begin();

                while (true)
                {
                    // Waiting through the injected TimeProvider lets a test clock drive the loop.
                    await Task.Delay(MeasurePeriod, _clock, cancellationToken).ConfigureAwait(false);
                    long measured = measure.Read();
                    using Lock.Scope section = _gate.EnterScope();
                    // An unchanged reading says nothing, so a stalled download does not flood the
                    // page.
                    if (measured != _measured)
                    {
                        _measured = measured;
                        Say();
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Always called under _gate. A size text, when there is one, replaces whatever
        /// RuntimeInstallLive.From put there.
        /// </summary>
        private void Say()
        {
            var live = RuntimeInstallLive.From(_title, _tools, _firstInstall, _uv, _expectedBytes,
                                               _started, _clock.GetUtcNow(), _remainingThen, _measured);
            _detail!.Report(_sizeText is null ? live : live with
            {
                SizeText = _sizeText
            });
        }
    }

    /// <summary>Hands each repair standing to the photograph tools install, and
    /// everything to the listener the caller gave.</summary>
    private sealed class PhotographToolsPublishedProgress : IProgress<MaintenanceLiveProgress>
    {
        private readonly IProgress<MaintenanceLiveProgress>? _inner;
        private readonly IPhotographToolsInstall _watch;

        public PhotographToolsPublishedProgress(IProgress<MaintenanceLiveProgress>? inner, IPhotographToolsInstall watch)
        {
            _inner = inner;
            _watch = watch;
        }

        public void Report(MaintenanceLiveProgress value)
        {
            // Only repair standings are handed to the watch. Every value, of any kind, still
            // reaches the inner listener when there is one.
            if (value is RuntimeRepairLive repair)
            {
                _watch.Update(repair);
            }
            _inner?.Report(value);
        }
    }

    /// <summary>
    /// Withholds the installer's lines that read as alarming but come from an install
    /// that succeeded: the warning that it failed to install an executable for
    /// cpython, and the "Caused by:" line saying the file is not managed by uv.
    /// Every other line passes through unchanged.
    /// </summary>
    private sealed class FilteredProgress : IProgress<string>
    {
        private readonly IProgress<string> _inner;

        public FilteredProgress(IProgress<string> inner) => _inner = inner;

        public void Report(string value)
        {
            if (IsBenignInstallerNoise(value))
            {
                return;
            }

            _inner.Report(value);
        }

        private static bool IsBenignInstallerNoise(string line)
        {
            // Leading and trailing whitespace is ignored, and matching is ordinal and
            // case-sensitive.
            ReadOnlySpan<char> trimmed = line.AsSpan().Trim();

            // A "Caused by:" line is dropped only when it also says the file is not managed by uv;
            // any other cause passes through.
            return trimmed.StartsWith("warning: Failed to install executable for cpython".AsSpan(), StringComparison.Ordinal)
                || (trimmed.StartsWith("Caused by:".AsSpan(), StringComparison.Ordinal)
                    && trimmed.Contains("is not managed by uv".AsSpan(), StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Carries a model fetch's progress to the page: the bytes arriving, the rate,
    /// and how long the rest is expected to take.
    /// </summary>
    private sealed class FetchDetailProgress : IProgress<JobProgress>
    {
        private readonly ModelArtifactDescriptor _artifact;
        private readonly IProgress<MaintenanceLiveProgress>? _sink;

        public FetchDetailProgress(ModelArtifactDescriptor artifact, IProgress<MaintenanceLiveProgress>? detail)
        {
            _artifact = artifact;
            _sink = detail;
        }

        public void Report(JobProgress progress)
        {
            // With no sink there is nothing to compute.
            if (_sink is null)
            {
                return;
            }

            // With no total reported yet, the size the manifest expects stands in for it.
            long expected = progress.BytesTotal > 0 ? progress.BytesTotal : _artifact.ExpectedLength;
            // Transferred bytes are used whenever a total or any transfer has been reported. Only
            // with neither is arrived estimated from the percent of the expected size, and with no
            // expected size it is 0.
            long arrived = progress.BytesTotal > 0 || progress.BytesTransferred > 0
                ? progress.BytesTransferred
                : expected > 0 ? (long)Math.Round(Math.Clamp(progress.Percent, 0, 100) / 100 * expected) : 0L;

            // When a size is known, a stall takes precedence over the rate. With no size at all
            // the label is just "Downloading."
            string carrying = expected > 0
                ? progress switch
                {
                    { Stalled: true } => $"No bytes moving. {ByteSize.Describe(arrived)} of {ByteSize.Describe(expected)}.",
                    { BytesPerSecond: > 0 and var rate } => $"{ByteSize.Describe(arrived)} of {ByteSize.Describe(expected)}, {ByteSize.Describe((long)rate)}/s.",
                    _ => $"{ByteSize.Describe(arrived)} of {ByteSize.Describe(expected)}.",
                }
                : "Downloading.";

            // With no ETA from the job, the time-remaining slot stays null.
            string? timeRemaining = progress.EtaSeconds is { } seconds ? HonestDuration.Describe(seconds) : null;

            // The percent is clamped to 0 through 100 before it reaches the page.
            _sink.Report(new ModelFetchLive(_artifact.Description, ByteSize.Describe(_artifact.ExpectedLength), carrying, timeRemaining,
                                            Math.Clamp(progress.Percent, 0, 100)));
        }
    }

    /// <summary>
    /// Subject is lower-case and phrased to follow other words; Capitalise lifts it for the start
    /// of a sentence.
    /// </summary>
    private readonly record struct ModelGroup(string Subject, bool Plural)
    {
        public string Are => Plural ? "are" : "is";

        public string Have => Plural ? "have" : "has";

        public string Does => Plural ? "do" : "does";

        public string Them => Plural ? "them" : "it";
    }

    /// <summary>
    /// The per-artifact outcome that ModelGroupTally counts. Only InPlace counts as not wrong.
    /// </summary>
    private enum ModelGroupState
    {
        InPlace,
        Mismatch,
        Absent,
        Older,
    }

    /// <summary>What is in an artifact's folder, separated from whether it is the model.</summary>
    private enum ModelOnDisk
    {
        /// <summary>Nothing there.</summary>
        None,

        /// <summary>A model Calletec recorded as its own, that a change to what this
        /// version expects has left behind.</summary>
        Older,

        /// <summary>A file Calletec wrote that no longer holds what it wrote.</summary>
        Damaged,

        /// <summary>A model nothing recorded as Calletec's.</summary>
        Unrecorded,
    }

    /// <summary>
    /// An immutable tally. With returns a copy in which Total and at most one counter are raised,
    /// so Wrong never exceeds Total.
    /// </summary>
    private readonly record struct ModelGroupTally(int Total, int Absent, int Mismatch, int Older)
    {
        public int Wrong => Absent + Mismatch + Older;

        public ModelGroupTally With(ModelGroupState state) => new(
            Total + 1,
            Absent + (state == ModelGroupState.Absent ? 1 : 0),
            Mismatch + (state == ModelGroupState.Mismatch ? 1 : 0),
            Older + (state == ModelGroupState.Older ? 1 : 0));
    }
}
