/*
 * Installs each runtime component in turn through an IPythonRuntime and turns the install tool's
 * output lines and timed disk measurements into JobProgress reports whose percentage never moves
 * back. InstallAsync stages the uv tool, builds the runtime, and then, for each component, checks
 * for free room, starts a disk poll, provisions or resumes the component, and stops the poll
 * before going on. The tool's line callback and the poll share the per-component locals in
 * InstallAsync, and both take one lock before touching them. Any failure ends the whole run with a
 * sentence for the user and, when it can be written, a record under the setup folder. Success
 * deletes that record and clears the package cache. VerifyComponentsAsync checks the components in
 * the same order and stops at the first one that fails.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using DradeDor.Platform;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Runtime;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Provisioning;
using Calletec.Runtime.Resolution;

namespace DradeDor.Onboarding.Acquisition
{
    /// <summary>
    /// The only instance field that changes after construction is _planKind, which
    /// ResumeInstallAsync sets and the next InstallAsync reads and resets.
    /// </summary>
    public sealed class PythonRuntimeInstaller : IRuntimeInstaller
    {
        public const string RecordKeptLine = "Calletec kept a technical record here.";

        /// <summary>
        /// The disk poll waits this long between measurements until the install folder's size has
        /// changed from its first reading.
        /// </summary>
        internal static readonly TimeSpan DiskPollPeriod = TimeSpan.FromSeconds(1);

        /// <summary>
        /// After the folder has been seen to grow, the poll measures at this slower rate for the
        /// rest of that component.
        /// </summary>
        internal static readonly TimeSpan DiskPollSteadyPeriod = TimeSpan.FromSeconds(5);

        /// <summary>
        /// ReportCurrentPhase compares the time since lastMoved with this window. StalledLine
        /// prints its whole minutes, so 600 seconds reads as 10 minutes.
        /// </summary>
        internal static readonly TimeSpan StallWindow = TimeSpan.FromSeconds(600);

        /// <summary>
        /// Lives in the setup folder under the app data root. WriteAllText replaces it on each
        /// failure, so only the latest failure is kept, and a fully successful run deletes it.
        /// </summary>
        internal const string FailureLogFileName = "provision-failure.log";

        /// <summary>
        /// Given both when starting the tool throws a Win32Exception and when a failing step is
        /// classified as ToolMissing.
        /// </summary>
        internal const string ToolMissingSentence = "Calletec could not start its install tool. Check the internet connection and that nothing on this computer blocked it, then choose Try again.";

        /// <summary>
        /// Read from each component's resolved environment variables to find the cache directory
        /// that PruneUvCache deletes after a full install.
        /// </summary>
        internal const string UvCacheVariable = "UV_CACHE_DIR";

        /// <summary>
        /// OnProcessLine forwards at most one ordinary line in this many milliseconds. The first
        /// line of a component and lines that uvProgress treats as finishing are always forwarded.
        /// </summary>
        private const int LiveLineThrottleMilliseconds = 200;

        /// <summary>
        /// Called once per InstallAsync and once per VerifyComponentsAsync, so each run works
        /// against a runtime built for it.
        /// </summary>
        private readonly Func<IPythonRuntime> _runtimeFactory;

        /// <summary>
        /// Repair only for the very next InstallAsync. InstallAsync copies the value and sets it
        /// back to Install before anything can fail, so a later plain install provisions rather
        /// than resumes.
        /// </summary>
        private PlanKind _planKind;

        private readonly IAppDataPaths _paths;

        /// <summary>
        /// When null, staging is skipped and the runtime is left to find its tool by itself.
        /// </summary>
        private readonly IStagedUv? _stagedUv;

        /// <summary>
        /// Invoked afresh on each use, both at install time and when a failure sentence names the
        /// storage location. A null or blank result means there is no root: staging is skipped,
        /// only the environment is measured, and free space is checked at the app data root.
        /// </summary>
        private readonly Func<string?>? _runtimeRoot;

        /// <summary>
        /// The list's order is the install order and the verify order, and the first entry is the
        /// component named when the runtime itself cannot be built.
        /// </summary>
        private readonly Func<IReadOnlyList<RuntimeComponent>> _components;

        /// <summary>
        /// Drives the stall check, the unpack timing and the poll delays. The line throttle uses
        /// Environment.TickCount64 instead.
        /// </summary>
        private readonly TimeProvider _clock;

        /// <summary>
        /// When null, no component is ever refused for lack of room.
        /// </summary>
        private readonly IFreeSpaceProbe? _freeSpace;

        /// <summary>
        /// Picks the Linux wording in UnwritableSentence for folders that are not under /mnt.
        /// </summary>
        private readonly bool _underWsl;

        /// <summary>
        /// Begins both the refusal sentence from RefusedForRoomAsync and the DiskFull failure
        /// sentence.
        /// </summary>
        internal const string NotEnoughDiskSpace = "Not enough disk space.";

        /// <summary>
        /// How soon the bytes are looked at again.
        /// </summary>
        /// <param name="bytesSeen">
        /// Whether the bytes have been seen to grow during this installation.
        /// </param>
        /// <returns>
        /// <see cref="DiskPollPeriod"/> until then, and
        /// <see cref="DiskPollSteadyPeriod"/> once growth has been seen.
        /// </returns>
        internal static TimeSpan DiskPollAfter(bool bytesSeen) =>
            bytesSeen ? DiskPollSteadyPeriod : DiskPollPeriod;

        /// <summary>
        /// The line a slowdown gets, named for the step that has stopped at that time.
        /// </summary>
        /// <returns>
        /// <c>Installing the &lt;label&gt; has not moved for 10 minutes. You can keep waiting, or
        /// cancel it.</c>
        /// </returns>
        internal static string StalledLine(string label) =>
            string.Create(
                CultureInfo.InvariantCulture,
                $"Installing the {label} has not moved for {(int)StallWindow.TotalMinutes} minutes. You can keep waiting, or cancel it.");

        /// <summary>
        /// Only the runtime factory and the paths are required. The components default to
        /// RuntimeComponentsHere.All, the clock defaults to the system clock, and WSL is detected
        /// when the flag is not passed.
        /// </summary>
        public PythonRuntimeInstaller(
            Func<IPythonRuntime> runtimeFactory,
            IAppDataPaths paths,
            IStagedUv? stagedUv = null,
            Func<string?>? runtimeRoot = null,
            Func<IReadOnlyList<RuntimeComponent>>? components = null,
            TimeProvider? clock = null,
            IFreeSpaceProbe? freeSpace = null,
            bool? underWsl = null)
        {
            ArgumentNullException.ThrowIfNull(runtimeFactory);
            ArgumentNullException.ThrowIfNull(paths);

            _runtimeFactory = runtimeFactory;
            _paths = paths;
            _stagedUv = stagedUv;
            _runtimeRoot = runtimeRoot;
            _components = components ?? (() => RuntimeComponentsHere.All);
            _clock = clock ?? TimeProvider.System;
            _freeSpace = freeSpace;
            _underWsl = underWsl ?? WslEnvironment.IsLikelyWsl();
        }

        /// <summary>
        /// Marks the plan as Repair and runs the normal install, so every component in this run
        /// goes through ResumeAsync instead of ProvisionAsync.
        /// </summary>
        public Task<RuntimeInstallResult> ResumeInstallAsync(
            IProgress<JobProgress> progress,
            CancellationToken cancellationToken)
        {
            _planKind = PlanKind.Repair;
            return InstallAsync(progress, cancellationToken);
        }

        public async Task<RuntimeInstallResult> InstallAsync(
            IProgress<JobProgress> progress,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(progress);

            // The plan kind is read once for the whole run and reset straight away, so even a
            // failed resume leaves the next call as a plain install.
            PlanKind kind = _planKind;
            _planKind = PlanKind.Provision;

            IReadOnlyList<RuntimeComponent> order = _components();
            int total = order.Count;

            // Staging runs before the runtime is built. Its exceptions are not caught here and
            // reach the caller, unlike a failure to build the runtime.
            await StageUvAsync(progress, total, cancellationToken).ConfigureAwait(false);

            IPythonRuntime runtime;
            try
            {
                // Cancellation passes through. Any other failure to build the runtime becomes a
                // failed result that names the first component, together with a record that holds
                // the exception text.
                runtime = _runtimeFactory();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return Fail(
                    progress,
                    total,
                    FailureSentence(Describe(order[0]), FailedStep.Of(ex)),
                    WriteFailureLog(
                        "The runtime could not be built before provisioning began.",
                        Environment.NewLine + ex));
            }

            // The same start time is stamped on every report of this run and also seeds the stall
            // clock.
            DateTimeOffset began = _clock.GetUtcNow();
            // The combined known size of all the components. The disk growth is capped by it, and
            // WithInstallProgress uses it for the byte fraction.
            long expectedBytes = RuntimeComponentsHere.BytesFor(order);
            string? runtimeRoot = _runtimeRoot?.Invoke();

            // OnProcessLine and the disk poll both run while the install call is being awaited.
            // Both take this lock before reading or changing any of the locals below, and the loop
            // takes it to reset them between components.
            object liveLock = new();
            JobProgress? currentPhase = null;
            string currentLabel = string.Empty;
            int currentIndex = 0;
            UvInstallProgress uvProgress = new();
            long lastLiveTick = 0;
            bool phaseAwaitsFirstLine = true;
            // Never decreases during the run. Each component's origin is taken from it, so later
            // components count their bytes on top of earlier ones.
            long bytesHighWater = 0;
            // Keeps the reported percentage from moving backwards when a new figure comes out
            // lower than one already shown.
            double percentHighWater = 0;

            // Set once per component, when the download reaches its total or uv reports that the
            // install has finished. It is cleared when the next component starts.
            DateTimeOffset? unpackBegan = null;

            long componentOrigin = 0;

            // The bytes in the root that lie outside the environment when the component starts.
            // ObserveDisk measures growth from this baseline.
            long outsideAtStart = 0;

            // Refreshed by every tool line and by every change in the root's size. lastRootBytes
            // starts at -1, so the first measurement always counts as movement.
            DateTimeOffset lastMoved = began;
            long lastRootBytes = -1;
            // The last normal report, without its log line. A stalled report repeats these figures
            // rather than the component's opening ones.
            JobProgress? lastReported = null;

            // If the high water is 40 and a snapshot says 35, 40 is reported and the high water
            // stays 40. A snapshot of 45 is reported as it is and becomes the new high water.
            JobProgress RecordHighWater(JobProgress snapshot)
            {
                if (snapshot.Percent < percentHighWater)
                {
                    return snapshot with { Percent = percentHighWater };
                }

                percentHighWater = snapshot.Percent;
                return snapshot;
            }

            // A null phase means no component is running, either between components or after a
            // failure, so late lines and polls are dropped. Callers hold liveLock, except for the
            // opening report, which the loop makes itself.
            void ReportCurrentPhase(string? uvLine, long diskBytes)
            {
                if (currentPhase is null)
                {
                    return;
                }

                // Once nothing has moved for the stall window, the last figures are reported
                // again, marked Stalled with the stall line, and nothing else is updated. The next
                // tool line or size change clears the stall by refreshing lastMoved.
                if (_clock.GetUtcNow() - lastMoved >= StallWindow)
                {
                    progress.Report(
                        (lastReported ?? currentPhase) with
                        {
                            Stalled = true,
                            Message = StalledLine(currentLabel),
                            LogLines = Array.Empty<string>(),
                        });
                    return;
                }

                // Takes the larger of uv's downloaded count and the disk figure. OnProcessLine
                // passes 0 for the disk, so a tool line only ever counts uv's own figure.
                bytesHighWater = Math.Max(bytesHighWater, Math.Max(uvProgress.BytesDownloaded, diskBytes));
                (long componentDone, long componentTotal) =
                    ToolsUnpackProgress.ComponentDownload(bytesHighWater, componentOrigin, expectedBytes, uvProgress);

                // Unpacking is timed from the first report in which the component's download is
                // complete or uv says the install is done. It is set only once per component.
                if (unpackBegan is null
                    && (ToolsUnpackProgress.DownloadHasReachedTotal(componentDone, componentTotal)
                        || uvProgress.HasFinishedInstall))
                {
                    unpackBegan = _clock.GetUtcNow();
                }

                TimeSpan unpackElapsed = unpackBegan is { } b ? _clock.GetUtcNow() - b : TimeSpan.Zero;

                JobProgress phase = RecordHighWater(
                    WithInstallProgress(
                        currentPhase,
                        currentLabel,
                        currentIndex,
                        total,
                        uvProgress,
                        expectedBytes,
                        bytesHighWater,
                        unpackElapsed,
                        componentDone,
                        componentTotal));
                // The stored copy leaves out the log line, so the tool line is attached to this
                // one report only.
                lastReported = phase;
                if (uvLine is not null)
                {
                    phase = phase with { LogLines = new[] { "uv: " + uvLine } };
                }

                progress.Report(phase);
            }

            // Runs on the poll task under liveLock. For example, with expectedBytes 1000, origin
            // 600 and a growth of 500, the growth is capped at 400, and the disk figure is 600
            // plus the larger of the environment's size and 400.
            void ObserveDisk(long rootBytes, long environmentBytes)
            {
                if (rootBytes != lastRootBytes)
                {
                    lastRootBytes = rootBytes;
                    lastMoved = _clock.GetUtcNow();
                }

                // rootBytes minus environmentBytes is what now lies outside the environment, such
                // as the package cache. Growth compares this with the baseline taken when the
                // component started.
                long measured = ToolsDownloadMeasure.Growth(rootBytes - environmentBytes, outsideAtStart);
                if (expectedBytes > 0)
                {
                    measured = Math.Min(measured, Math.Max(expectedBytes - componentOrigin, 0));
                }

                ReportCurrentPhase(null, componentOrigin + Math.Max(environmentBytes, measured));
            }

            // Suppose a line at 1000 ms is reported. A line at 1100 ms is dropped, since 100 is
            // less than 200, unless it is the component's first line or a finishing line. A line
            // at 1250 ms is reported. Every line still feeds uvProgress and refreshes the stall
            // clock.
            void OnProcessLine(string line)
            {
                lock (liveLock)
                {
                    if (currentPhase is null)
                    {
                        return;
                    }

                    lastMoved = _clock.GetUtcNow();

                    bool finisher = uvProgress.Observe(line);
                    long now = Environment.TickCount64;
                    if (!phaseAwaitsFirstLine && !finisher
                        && now - lastLiveTick < LiveLineThrottleMilliseconds)
                    {
                        return;
                    }

                    phaseAwaitsFirstLine = false;
                    lastLiveTick = now;
                    ReportCurrentPhase(line, 0);
                }
            }

            // This one callback is handed to every component's install call. It reads whichever
            // component state the loop has set.
            var onLine = new SynchronousProgress<string>(OnProcessLine);

            for (int index = 0; index < total; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                RuntimeComponent component = order[index];
                string label = Describe(component);
                // Null for a development environment or for a component that cannot be resolved.
                // Only the root is then measured.
                string? env = EnvironmentOf(runtime, component);

                using CancellationTokenSource diskPoll = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Linked to the caller's token, so cancelling the run also stops the poll. The
                // using disposes it at the end of each pass.
                CancellationToken pollToken = diskPoll.Token;

                ProvisionResult result;

                (long rootBytes, long environmentBytes) = MeasureRuntime(runtimeRoot, env);

                // The root is measured before the lock is taken. Its outside-the-environment share
                // becomes outsideAtStart, and every other per-component field is reset, so nothing
                // from the previous component carries over except bytesHighWater.
                lock (liveLock)
                {
                    outsideAtStart = rootBytes - environmentBytes;
                    currentLabel = label;
                    currentIndex = index + 1;
                    uvProgress = new UvInstallProgress();
                    unpackBegan = null;
                    componentOrigin = bytesHighWater;
                    phaseAwaitsFirstLine = true;
                    lastMoved = _clock.GetUtcNow();
                    lastReported = null;
                    JobProgress opening = new()
                    {
                        Phase = "runtime",
                        PhaseIndex = index + 1,
                        PhaseTotal = total,
                        Step = index,
                        TotalSteps = total,
                        Percent = 100d * index / total,
                        Message = string.Create(CultureInfo.InvariantCulture, $"Installing the {label} ({index + 1} of {total})."),
                        StartedUtc = began,
                    };
                    (long openingDone, long openingTotal) = ToolsUnpackProgress.ComponentDownload(
                        bytesHighWater, componentOrigin, expectedBytes, uvProgress);
                    // With component 2 of 4, the opening percent is 100 × 1 / 4 = 25.
                    // RecordHighWater keeps it from showing less than the previous component's
                    // last figure.
                    currentPhase = RecordHighWater(
                        WithInstallProgress(
                            opening, currentLabel, currentIndex, total, uvProgress, expectedBytes,
                            bytesHighWater,
                            unpackBegan is { } unpackStart ? _clock.GetUtcNow() - unpackStart : TimeSpan.Zero,
                            openingDone, openingTotal));
                }

                // The opening report is made outside the lock before any tool line can arrive.
                progress.Report(currentPhase);

                // A component that is already current is never refused for room; any other
                // must find what it still has to write free on the drive.
                (string Message, string? RecordPath)? refusedForRoom =
                    await RefusedForRoomAsync(runtime, component, label, runtimeRoot, cancellationToken)
                        .ConfigureAwait(false);
                // A refusal clears the phase before returning. No poll has started yet, so nothing
                // else is left to stop.
                if (refusedForRoom is { } backOff)
                {
                    lock (liveLock)
                    {
                        currentPhase = null;
                    }

                    return Fail(progress, total, backOff.Message, backOff.RecordPath);
                }

                // The poll starts only after the room check, so a refused component never reports
                // disk progress.
                Task poll = PollDiskAsync(runtimeRoot, env, liveLock, ObserveDisk, pollToken);

                try
                {
                    // The plan kind chosen at the start of the run applies to every component in
                    // it.
                    result = kind is PlanKind.Repair
                        ? await runtime.ResumeAsync(component, onLine, cancellationToken).ConfigureAwait(false)
                        : await runtime.ProvisionAsync(component, onLine, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // The disk poll honours the same signal, so it is stopped in the finally and never outlives this try.
                    lock (liveLock)
                    {
                        currentPhase = null;
                    }

                    throw;
                }
                catch (Win32Exception)
                {
                    // The install tool could not be started at all: the file is not
                    // where the runtime looked for it.
                    lock (liveLock)
                    {
                        currentPhase = null;
                    }

                    return Fail(progress, total, ToolMissingSentence);
                }
                catch (Exception ex)
                {
                    lock (liveLock)
                    {
                        currentPhase = null;
                    }

                    return Fail(
                        progress,
                        total,
                        FailureSentence(label, FailedStep.Of(ex)),
                        WriteFailureLog(component, ex));
                }
                finally
                {
                    // The poll is cancelled and awaited on every exit from the try, so it has
                    // fully stopped before the next component resets the shared state or before a
                    // failure result is returned.
                    await diskPoll.CancelAsync().ConfigureAwait(false);
                    try
                    {
                        await poll.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelling the poll is what lets it stop.
                    }
                }

                // A result that reports failure without throwing is explained from its last
                // failing step, and every step's output goes into the record.
                if (!result.Succeeded)
                {
                    lock (liveLock)
                    {
                        currentPhase = null;
                    }

                    return Fail(
                        progress,
                        total,
                        FailureSentence(label, CauseOf(result)),
                        WriteFailureLog(component, result));
                }
            }

            // Clearing the phase means a tool line that arrives after the last component is
            // dropped rather than reported.
            lock (liveLock)
            {
                currentPhase = null;
            }

            // The record of an earlier failed run is removed only once every component has
            // succeeded.
            DeleteFailureLog();

            // The package cache is cleared once every component is installed.
            _ = await Task.Run(() => PruneUvCache(runtime, order), CancellationToken.None).ConfigureAwait(false);

            // Every component has finished, so the bar is full.
            progress.Report(new JobProgress
            {
                Phase = "runtime",
                PhaseIndex = total,
                PhaseTotal = total,
                Step = total,
                TotalSteps = total,
                Percent = 100,
                Message = "The runtime is ready.",
                StartedUtc = began,
                Done = true,
            });
            return new RuntimeInstallResult(true, null);
        }

        /// <summary>
        /// Deletes the package cache the install just grew into, recovering the room it held, and names
        /// the cache directory it removed. Everything installed into the environment is untouched.
        /// </summary>
        /// <param name="runtime">
        /// The runtime whose resolved cache directory is removed.
        /// </param>
        /// <param name="components">
        /// The installed components, tested in order, until one resolves to a cache directory.
        /// </param>
        /// <returns>
        /// The path that was removed, or null when there was no cache to remove.
        /// </returns>
        internal static string? PruneUvCache(IPythonRuntime runtime, IReadOnlyList<RuntimeComponent> components)
        {
            ArgumentNullException.ThrowIfNull(runtime);
            ArgumentNullException.ThrowIfNull(components);

            string? directory = null;
            foreach (RuntimeComponent component in components)
            {
                // A component that cannot be resolved is skipped.
                try
                {
                    if (runtime.Resolve(component).EnvironmentVariables.TryGetValue(UvCacheVariable, out string? value)
                        && !string.IsNullOrWhiteSpace(value))
                    {
                        directory = value;
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Returns null when no component names a cache or the named directory is already gone.
            if (directory is null || !Directory.Exists(directory))
            {
                return null;
            }

            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (IOException)
            {
                // What could not be removed stays in the cache.
            }
            catch (UnauthorizedAccessException)
            {
            }

            // The path is returned even when the delete threw part way through, so it names what
            // was targeted, which is not always fully removed.
            return directory;
        }

        /// <summary>
        /// Removes the earlier attempt's record of why an install failed.
        /// </summary>
        /// <remarks>
        /// The file is left alone when it cannot be removed.
        /// </remarks>
        private void DeleteFailureLog()
        {
            // A missing file does not throw. A missing setup folder throws
            // DirectoryNotFoundException, which is an IOException, so it is also ignored.
            try
            {
                File.Delete(Path.Combine(_paths.Root, "setup", FailureLogFileName));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Runs the full verification and keeps only its overall answer.
        /// </summary>
        public async Task<bool> VerifyInstalledAsync(CancellationToken cancellationToken) =>
            (await VerifyComponentsAsync(cancellationToken).ConfigureAwait(false)).Verified;

        /// <summary>
        /// Building the runtime is not guarded here, so a factory failure reaches the caller. A
        /// VerifyAsync failure other than cancellation is kept on the check rather than thrown.
        /// </summary>
        public async Task<RuntimeVerification> VerifyComponentsAsync(CancellationToken cancellationToken)
        {
            IPythonRuntime runtime = _runtimeFactory();

            IReadOnlyList<RuntimeComponent> order = _components();
            var checks = new List<RuntimeComponentCheck>(order.Count);

            foreach (RuntimeComponent component in order)
            {
                cancellationToken.ThrowIfCancellationRequested();

                VerifyResult? result = null;
                Exception? fault = null;
                try
                {
                    result = await runtime.VerifyAsync(component, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    fault = ex;
                }

                (string? interpreter, bool? exists) = InterpreterOf(runtime, component);

                // The interpreter is looked up whether or not VerifyAsync faulted, so the check
                // carries its path either way. Whether a check counts as verified is decided by
                // RuntimeComponentCheck.
                var check = new RuntimeComponentCheck(component, result, fault, interpreter, exists);
                checks.Add(check);

                // The components are verified in order, so the first one that is not current
                // is the whole answer: the rest are not examined.
                if (!check.Verified)
                {
                    return new RuntimeVerification(false, checks);
                }
            }

            return new RuntimeVerification(true, checks);
        }

        /// <summary>
        /// Where a component's interpreter sits, and whether a file is there.
        /// </summary>
        /// <returns>
        /// <c>(null, null)</c> when the component cannot be resolved at all. A path that is not
        /// rooted is reported without being looked for.
        /// </returns>
        private static (string? InterpreterPath, bool? Exists) InterpreterOf(IPythonRuntime runtime, RuntimeComponent component)
        {
            string path;
            try
            {
                path = runtime.Resolve(component).InterpreterPath;
            }
            catch (Exception)
            {
                return (null, null);
            }

            return (path, Path.IsPathRooted(path) ? File.Exists(path) : null);
        }

        /// <summary>
        /// Staging needs both a stager and a non-blank root. Its tool lines become "uv" phase
        /// reports with the component total but no index, percent or step.
        /// </summary>
        private async Task StageUvAsync(
            IProgress<JobProgress> progress,
            int total,
            CancellationToken cancellationToken)
        {
            string? runtimeRoot = _runtimeRoot?.Invoke();
            if (_stagedUv is null || string.IsNullOrWhiteSpace(runtimeRoot))
            {
                return;
            }

            var onLine = new SynchronousProgress<string>(line =>
                progress.Report(new JobProgress { Phase = "uv", PhaseTotal = total, Message = line }));

            // The root and the version string are handed to the stager, which reports through
            // onLine and is awaited before the runtime is built.
            await _stagedUv.EnsureAsync(runtimeRoot, "0.9.7", onLine, cancellationToken)
                .ConfigureAwait(false);
        }
        /// <summary>
        /// Turns uv's counts and the byte figures into the message, steps and percent for one
        /// component. With component 2 of 4 and a fill of 0.5, the percent is 100 × 1 / 4 + 25 ×
        /// 0.5 = 37.5. The bytes alone are capped at 0.99, so only BarFraction can show a component
        /// as full.
        /// </summary>
        internal static JobProgress WithInstallProgress(
            JobProgress phase,
            string label,
            int index,
            int componentTotal,
            UvInstallProgress uv,
            long expectedBytes,
            long diskBytes,
            TimeSpan unpackElapsed = default,
            long componentBytes = -1,
            long componentBytesTotal = -1)
        {
            ArgumentNullException.ThrowIfNull(phase);
            ArgumentNullException.ThrowIfNull(uv);

            // The package total is at least the done count, so the fraction by count never exceeds
            // 1.
            int packagesTotal = Math.Max(uv.PackagesTotal, uv.PackagesDone);
            long bytes = Math.Max(uv.BytesDownloaded, diskBytes);
            // uv's announced bytes stand in when no known total was passed in.
            long expected = expectedBytes > 0 ? expectedBytes : uv.BytesAnnounced;
            double byCount = packagesTotal > 0 ? (double)uv.PackagesDone / packagesTotal : 0;
            double byBytes = expected > 0 && bytes > 0 ? Math.Clamp(bytes / (double)expected, 0d, 0.99d) : 0;

            // The component's own download, from its origin, when there is a figure for it.
            bool componentByBytes = componentBytes >= 0 && componentBytesTotal > 0;
            double componentFraction = componentByBytes
                ? Math.Clamp(componentBytes / (double)componentBytesTotal, 0d, 0.99d)
                : byBytes;
            // When the known total and the component's own bytes are both available, and this is
            // the only or the last component, the bar follows that component's bytes alone.
            // Otherwise it takes the larger of the fraction by package count and the fraction by
            // bytes.
            bool lastOfSeveral = expectedBytes > 0 && componentByBytes
                                 && (componentTotal <= 1 || index == componentTotal);
            double fraction = lastOfSeveral ? componentFraction : Math.Max(byCount, componentFraction);

            long componentDisplayDone = componentBytes >= 0 ? componentBytes : bytes;
            long componentDisplayTotal = componentBytesTotal >= 0 ? componentBytesTotal : expected;
            // A total of -1 falls back to the expected total, so "finished" means the download has
            // reached whichever total applies.
            bool finished = ToolsUnpackProgress.DownloadHasReachedTotal(componentDisplayDone, componentDisplayTotal);
            // Unpacking means the download has reached its total while uv has not reported
            // finishing. In the last-component case, it also covers uv reporting finished while
            // the bytes are still short of the total.
            bool unpacking = (uv.HasFinishedInstall & lastOfSeveral && !finished)
                             || (finished && !uv.HasFinishedInstall);

            // Unpacking shows the timed unpack line. Otherwise the install line is tried, then the
            // phase's own message, then a generic line with the index and the total.
            string message = unpacking
                ? ToolsUnpackProgress.Line(label, unpackElapsed)
                : ToolsUnpackProgress.InstallLine(
                    label,
                    bytes,
                    Math.Max(0L, expectedBytes),
                    uv.PackagesDone,
                    uv.HasPackages ? packagesTotal : 0)
                  ?? phase.Message
                  ?? string.Create(
                      CultureInfo.InvariantCulture,
                      $"Installing the {label} ({index} of {componentTotal}).");

            double fill = ToolsUnpackProgress.BarFraction(
                fraction,
                unpacking,
                unpackElapsed,
                uv.HasFinishedInstall && !unpacking);

            // With no component total, the fill alone is the percent.
            double percent = componentTotal > 0
                ? 100d * (index - 1) / componentTotal + (100d / componentTotal) * fill
                : 100d * fill;

            // The steps follow the unpack stages while unpacking, otherwise uv's package counts
            // when it has packages, otherwise the phase's own steps.
            return phase with
            {
                Message = message,
                Step = unpacking
                    ? ToolsUnpackProgress.StepAt(unpackElapsed)
                    : uv.HasPackages ? uv.PackagesDone : phase.Step,
                TotalSteps = unpacking
                    ? ToolsUnpackProgress.StepCount
                    : uv.HasPackages ? packagesTotal : phase.TotalSteps,
                BytesTransferred = bytes,
                BytesTotal = expected,
                Percent = percent,
            };
        }

        /// <summary>
        /// Waits before each measurement, so the first reading comes one period after the component
        /// starts. Suppose readings of 100 at 1 s and 100 at 2 s, then 150 at 3 s: from then on the
        /// waits are 5 s. The delay uses the injected clock.
        /// </summary>
        private async Task PollDiskAsync(
            string? root,
            string? environment,
            object liveLock,
            Action<long, long> observe,
            CancellationToken cancellationToken)
        {
            try
            {
                long? first = null;
                bool grown = false;
                while (true)
                {
                    await Task.Delay(DiskPollAfter(grown), _clock, cancellationToken).ConfigureAwait(false);

                    (long rootBytes, long environmentBytes) = MeasureRuntime(root, environment);
                    // The first reading is the reference for growth. grown never goes back to
                    // false within one poll.
                    first ??= rootBytes;
                    grown = grown || rootBytes != first;

                    // Measuring happens outside the lock because walking a folder can be slow.
                    // Only the observe callback runs under it.
                    lock (liveLock)
                    {
                        observe(rootBytes, environmentBytes);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // The install finished or ended; the bar stops moving with it.
            }
        }

        /// <summary>
        /// A development environment and an unresolvable component both give null, so their
        /// directories are never measured as part of the install.
        /// </summary>
        private static string? EnvironmentOf(IPythonRuntime runtime, RuntimeComponent component)
        {
            try
            {
                ResolvedEnvironment resolved = runtime.Resolve(component);
                return resolved.IsDevMode || string.IsNullOrWhiteSpace(resolved.EnvironmentDirectory)
                    ? null
                    : resolved.EnvironmentDirectory;
            }
            catch (Exception)
            {
                // A component that cannot be resolved has no environment to measure.
                return null;
            }
        }

        /// <summary>
        /// Measures the install folder, and the environment inside it as its own part.
        /// </summary>
        /// <param name="root">
        /// The install folder. Null when there is no folder to measure: both figures are then the
        /// environment's own size.
        /// </param>
        /// <param name="environment">
        /// The environment directory, usually somewhere inside the folder. Null measures zero.
        /// </param>
        /// <returns>
        /// The folder's bytes as the first figure, and the environment's bytes as the second.
        /// A directory that cannot be read counts nothing.
        /// </returns>
        internal static (long RootBytes, long EnvironmentBytes) MeasureRuntime(string? root, string? environment)
        {
            // The environment path is made full and its trailing separator trimmed, so Walk can
            // match it exactly against the directory paths it enumerates under the root.
            string? inside = string.IsNullOrWhiteSpace(environment)
                ? null
                : Path.TrimEndingDirectorySeparator(Path.GetFullPath(environment));

            if (string.IsNullOrWhiteSpace(root))
            {
                long size = inside is null ? 0L : DirectoryBytes(inside);
                return (size, size);
            }

            var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            // Paths are compared without case on Windows and exactly elsewhere.
            var paths = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            // The environment leaves the folder when the runtime points it elsewhere, and is then
            // measured as its own directory rather than walked out of.
            if (inside is not null && !string.Equals(inside, rootPath, paths)
                && !inside.StartsWith(rootPath + Path.DirectorySeparatorChar, paths))
            {
                long outside = DirectoryBytes(inside);
                return (Walk(rootPath, null, paths).RootBytes + outside, outside);
            }

            return Walk(rootPath, inside, paths);
        }

        /// <summary>
        /// Total size of every file under <paramref name="root"/>.
        /// </summary>
        internal static long DirectoryBytes(string root)
        {
            // Walked with no inside directory, so only the total is used.
            ArgumentException.ThrowIfNullOrWhiteSpace(root);
            return Walk(root, null, StringComparison.Ordinal).RootBytes;
        }

        /// <summary>
        /// Depth-first with an explicit stack. Each entry carries whether it lies in the
        /// environment, and that flag passes to every descendant once a directory equals the
        /// environment path. When the root itself is the environment, both totals are equal.
        /// </summary>
        private static (long RootBytes, long EnvironmentBytes) Walk(string root, string? inside, StringComparison paths)
        {
            if (!Directory.Exists(root))
            {
                return (0, 0);
            }

            long all = 0;
            long within = 0;

            var stack = new Stack<(string Directory, bool Inside)>();
            stack.Push((root, inside is not null && string.Equals(root, inside, paths)));

            while (stack.Count > 0)
            {
                (string directory, bool measureOnly) = stack.Pop();
                // A directory that cannot be listed is skipped together with everything beneath
                // it. A file that cannot be read is skipped on its own.
                try
                {
                    foreach (string file in Directory.EnumerateFiles(directory))
                    {
                        try
                        {
                            long size = new FileInfo(file).Length;
                            all += size;
                            if (measureOnly)
                            {
                                within += size;
                            }
                        }
                        catch (IOException)
                        {
                            // Moved or removed between listing and reading; it counts nothing.
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }

                    foreach (string child in Directory.EnumerateDirectories(directory))
                    {
                        stack.Push((child, measureOnly || (inside is not null && string.Equals(child, inside, paths))));
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return (all, within);
        }

        /// <summary>
        /// Reports the sentence both as the message and as the error, and returns it with the
        /// record path, which is null when no record was written.
        /// </summary>
        private static RuntimeInstallResult Fail(
            IProgress<JobProgress> progress,
            int total,
            string error,
            string? recordPath = null)
        {
            progress.Report(new JobProgress { Phase = "runtime", PhaseTotal = total, Message = error, Error = error });
            return new RuntimeInstallResult(false, error, recordPath);
        }

        /// <summary>
        /// The human name for a runtime component, as a user reads it in the install screen.
        /// </summary>
        /// <param name="component">
        /// The component as the runtime names it.
        /// </param>
        /// <returns>
        /// Plain English, for whoever is waiting on the screen.
        /// </returns>
        private static string Describe(RuntimeComponent component) =>
            component switch
            {
                RuntimeComponent.Inference => "image tools",
                RuntimeComponent.Training => "training tools",
                RuntimeComponent.Backend => "picture tools",
                _ => component.ToString().ToLowerInvariant(),
            };

        /// <summary>The general sentence for a failed install, stating what it means in the user's own sense.</summary>
        /// <param name="label">
        /// The human name of the component that was installing.
        /// </param>
        /// <param name="failed">
        /// Why the step failed, and which file, if any, could not be written.
        /// </param>
        /// <returns>
        /// A sentence that names the component and tells the user what to do next.
        /// </returns>
        private string FailureSentence(string label, FailedStep failed)
        {
            // The storage location is read when the sentence is built, so it follows the current
            // root or falls back to the app data root.
            switch (failed.Cause)
            {
                case UvFailureCause.StorageFull:
                    return $"{NotEnoughDiskSpace} Installing the {label} stopped because the drive at {StorageLocation()} is full, or its quota is used up. Free some space there, then choose Try again.";
                case UvFailureCause.StorageUnwritable:
                    return UnwritableSentence($"Installing the {label} stopped", StorageLocation(), _underWsl);
                case UvFailureCause.ToolStopped:
                    return $"Installing the {label} stopped before it finished: the install tool was closed or stopped by something outside Calletec. Choose Try again to carry on.";
                case UvFailureCause.ToolNotStarted:
                    return ToolMissingSentence;
                case UvFailureCause.InstallNotPrepared:
                    // A preparation failure names the file when the tool's error output gave one.
                    if (failed.File is { } preparation)
                    {
                        return $"Installing the {label} could not begin: Calletec could not write {preparation}. Check that the folder can be written to, then choose Try again.";
                    }

                    return $"Installing the {label} could not begin: Calletec could not write to its folder. Check that it can be written to, then choose Try again.";
                case UvFailureCause.Network:
                    return $"Installing the {label} stopped because Calletec could not reach the internet. Check the connection, then choose Try again.";
                default:
                    return $"Installing the {label} did not finish. You can try again.";
            }
        }

        /// <summary>The sentence for a folder that cannot be written to, saying whether the installation is running inside WSL.</summary>
        /// <param name="stopped">
        /// The opening clause, naming the operation that stopped.
        /// </param>
        /// <param name="location">
        /// Where the write was attempted, or null when none is known.
        /// </param>
        /// <param name="underWsl">Whether the process is running under a Windows Subsystem for Linux.</param>
        /// <returns>
        /// A sentence that says what happened, why, and what to do next.
        /// </returns>
        /// <remarks>
        /// A folder under <c>/mnt</c> is Windows' own storage, and gets the same sentence as on Windows.
        /// </remarks>
        internal static string UnwritableSentence(string stopped, string? location, bool underWsl)
        {
            // Under WSL, a null location or one outside /mnt counts as a Linux folder. For
            // example, "/home/u/x" gets the Linux wording, "/mnt/c/x" gets the Windows wording,
            // and without WSL every location gets the Windows wording.
            bool linuxFolder = underWsl && location?.StartsWith("/mnt/", StringComparison.Ordinal) != true;
            return linuxFolder
                ? location is null
                    ? stopped + " because Linux could not write to the drive. Under WSL that happens when the Windows drive that holds Linux is full, or when a drive fails. Free space on that Windows drive, then choose Try again."
                    : stopped + " because Linux could not write to " + location + ". Under WSL that happens when the Windows drive that holds Linux is full, or when a drive fails. Free space on that Windows drive, then choose Try again."
                : location is null
                    ? stopped + " because Calletec could not write to the drive. The drive may be full. Free some space on it, then choose Try again."
                    : stopped + " because Calletec could not write to the drive at " + location + ". The drive may be full. Free some space there, then choose Try again.";
        }

        /// <summary>
        /// Refuses a component when the drive does not have the room it still needs.
        /// </summary>
        /// <returns>
        /// The sentence for the user and the path of the record written, or null when the
        /// install may go ahead: no probe, enough room, or the component is already current.
        /// </returns>
        private async Task<(string Message, string? RecordPath)?> RefusedForRoomAsync(
            IPythonRuntime runtime,
            RuntimeComponent component,
            string label,
            string? runtimeRoot,
            CancellationToken cancellationToken)
        {
            // The cheap checks run first: the probe, then the free bytes against the full room,
            // then whether the component already verifies. Only then does the slower measurement
            // of what is already written run.
            IFreeSpaceProbe? probe = _freeSpace;
            if (probe is null)
            {
                return null;
            }

            // Free space is asked of the runtime root when there is one, otherwise of the app data
            // root.
            string location = string.IsNullOrWhiteSpace(runtimeRoot) ? _paths.Root : runtimeRoot;

            long room = RoomFor(component);

            // Unknown free space, reported as null, lets the install go ahead.
            if (probe.GetAvailableFreeBytes(location) is not { } bytes || bytes >= room)
            {
                return null;
            }

            if (await IsCurrentAsync(runtime, component, cancellationToken).ConfigureAwait(false))
            {
                return null;
            }

            // For example, with room 3000, free 2000 and 1500 already held, 1500 is still needed
            // and the install goes ahead. With only 500 held, 2500 is needed and the user is asked
            // to free 500. The folder walk runs on the thread pool.
            long needed = await Task.Run(() => RoomStillNeeded(runtime, component, room), cancellationToken)
                .ConfigureAwait(false);
            if (needed <= 0 || bytes >= needed)
            {
                return null;
            }

            // Falls back to the measured location when the probe gives no volume root or an empty
            // one.
            string? found = probe.GetVolumeRoot(location);
            string volume = found is { Length: > 0 } ? found : location;

            string message = string.Create(
                CultureInfo.InvariantCulture,
                $"{NotEnoughDiskSpace} Installing the {label} needs about {ByteSize.Describe(needed)} free, and the drive at {volume} has {ByteSize.Describe(bytes)}. Free up about {ByteSize.Describe(needed - bytes)} there, then choose Try again.");

            // The record carries the raw byte counts, the folder and the volume, and the sentence
            // shows rounded sizes.
            string? record = WriteFailureLog(
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"Provisioning stopped before component {component}: not enough free space."),
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"{Environment.NewLine}Bytes needed: {needed}{Environment.NewLine}Bytes free: {bytes}{Environment.NewLine}Folder: {location}{Environment.NewLine}Volume: {volume}{Environment.NewLine}"));

            return (message, record);
        }

        /// <summary>
        /// The room a component needs: the manifest's figure, or its known size when the
        /// manifest gives none.
        /// </summary>
        private static long RoomFor(RuntimeComponent component)
        {
            // Builds the default manifest on each call. A figure of zero or less falls back to the
            // component's known size.
            long manifest = RuntimeManifest.CreateDefault().GetComponent(component).RoomBytes;
            return manifest > 0 ? manifest : RuntimeComponentsHere.BytesFor(component);
        }

        /// <summary>
        /// Whether the component already verifies as current. A failed check counts as not
        /// current, so the install goes on rather than the attempt failing.
        /// </summary>
        private static async Task<bool> IsCurrentAsync(IPythonRuntime runtime, RuntimeComponent component, CancellationToken cancellationToken)
        {
            try
            {
                // Any failure of the check other than cancellation counts as not current.
                return (await runtime.VerifyAsync(component, cancellationToken).ConfigureAwait(false)).IsValid;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// What is left to write: the component's room, less what its own environment folder
        /// already holds.
        /// </summary>
        /// <param name="runtime">The runtime, asked where the component's files are.</param>
        /// <param name="component">The component whose size is measured.</param>
        /// <param name="room">The full room the component needs.</param>
        /// <returns>
        /// The full room minus what its environment already occupies, never below 0,
        /// and 0 for a development environment.
        /// </returns>
        internal static long RoomStillNeeded(IPythonRuntime runtime, RuntimeComponent component, long room)
        {
            ArgumentNullException.ThrowIfNull(runtime);

            long held = 0;
            try
            {
                ResolvedEnvironment environment = runtime.Resolve(component);
                // A development environment needs no room at all, so the caller never refuses it.
                if (environment.IsDevMode)
                {
                    // Development mode uses the developer's own environment; this runtime writes nothing.
                    return 0;
                }

                if (!string.IsNullOrWhiteSpace(environment.EnvironmentDirectory))
                {
                    held += DirectoryBytes(environment.EnvironmentDirectory);
                }
            }
            catch (Exception)
            {
                // A component that cannot be resolved holds nothing yet.
            }

            // With room 3000 and 3500 already held, the result is 0, never a negative number.
            return Math.Max(0, room - held);
        }

        /// <summary>
        /// The cause of a failed provisioning, read from its last failing step: the exit code and
        /// output give the cause, and a preparation line gives the file that could not be written.
        /// </summary>
        private static FailedStep CauseOf(ProvisionResult result)
        {
            // Only the last failing step is classified. With no failing step the cause is Unknown,
            // so the general sentence is used.
            UvStepResult? failing = result.Steps.LastOrDefault(step => !step.Result.Succeeded);
            if (failing is null)
            {
                return FailedStep.Unknown;
            }

            UvResult step = failing.Result;
            // The cause comes from the exit code and both output streams. The unwritable file
            // comes from the error output only.
            return new FailedStep(
                UvFailureReason.Classify(step.ExitCode, step.StandardError, step.StandardOutput),
                UvFailureReason.PreparationFile(step.StandardError));
        }

        private string StorageLocation()
        {
            string? root = _runtimeRoot?.Invoke();
            return string.IsNullOrWhiteSpace(root) ? _paths.Root : root;
        }

        /// <summary>
        /// Writes the full reason behind a failure to the file named in the failure message.
        /// </summary>
        /// <returns>
        /// The path of the file written, or null when it could not be written.
        /// </returns>
        private string? WriteFailureLog(RuntimeComponent component, ProvisionResult result)
        {
            // One block per step, with its purpose, exit code, standard output and standard error,
            // in the order the steps ran.
            var body = new StringBuilder();
            foreach (UvStepResult step in result.Steps)
            {
                body.AppendLine();
                body.AppendLine(
                    CultureInfo.InvariantCulture,
                    $"---- step: {step.Purpose} (exit code {step.Result.ExitCode}) ----");
                body.AppendLine("stdout:");
                body.AppendLine(step.Result.StandardOutput);
                body.AppendLine("stderr:");
                body.AppendLine(step.Result.StandardError);
            }

            return WriteFailureLog(component, body.ToString());
        }

        /// <summary>
        /// The exception's full text goes under a blank line.
        /// </summary>
        private string? WriteFailureLog(RuntimeComponent component, Exception? exception) =>
            WriteFailureLog(component, Environment.NewLine + exception);

        /// <summary>
        /// Writes a failure record headed with the component whose install failed.
        /// </summary>
        /// <param name="component">The runtime component whose install failed.</param>
        /// <param name="body">The trace body: stdout/stderr blocks or an exception's text.</param>
        /// <returns>The path of the provision-failure log file, or null when it could not be written.</returns>
        private string? WriteFailureLog(RuntimeComponent component, string body) =>
            WriteFailureLog(
                string.Create(CultureInfo.InvariantCulture, $"Provisioning failed for component: {component}"),
                body);

        /// <summary>Writes the failure record to the setup folder.</summary>
        /// <param name="heading">
        /// The heading line written above the body in the log file.
        /// </param>
        /// <param name="body">
        /// The trace body: stdout and stderr blocks or the exception's text.
        /// </param>
        /// <returns>
        /// The path of the provision-failure log file that contains the heading and the body, or null when it could not be written.
        /// </returns>
        private string? WriteFailureLog(string heading, string body)
        {
            // Creates the setup folder when needed and overwrites any earlier record. Each record
            // holds the heading, a UTC timestamp and the body. Only IO and access failures are
            // caught, and they give null.
            try
            {
                string directory = Path.Combine(_paths.Root, "setup");
                string path = Path.Combine(directory, FailureLogFileName);

                string? containing = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(containing))
                {
                    Directory.CreateDirectory(containing);
                }

                var record = new StringBuilder();
                record.AppendLine(heading);
                record.AppendLine(CultureInfo.InvariantCulture, $"Recorded (UTC): {DateTimeOffset.UtcNow:O}");
                record.Append(body);

                File.WriteAllText(path, record.ToString());
                return path;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// What went wrong, and the file that could not be written, if any.
        /// </summary>
        /// <param name="Cause">Why the step failed.</param>
        /// <param name="File">The file named as unwritable, or null when none is.</param>
        private readonly record struct FailedStep(UvFailureCause Cause, string? File)
        {
            /// <summary>
            /// The cause used when no failing step can be found.
            /// </summary>
            public static readonly FailedStep Unknown = new(UvFailureCause.Unknown, null);

            /// <summary>A failing step read from an exception.</summary>
            /// <param name="fault">The failure being explained.</param>
            /// <returns>The cause, read from the failure itself.</returns>
            public static FailedStep Of(Exception fault) => new(StorageFault.Classify(fault), null);
        }
    }
}
