/*
 * Runs the first-run install of the helper runtime as a wizard step and turns its progress into
 * the page's wording, figures, bar and navigation answers. Entering forward, or
 * EnsureInstalledAsync, starts EnterInstallAsync: it skips the install when the ready marker
 * exists and a fresh verification agrees, and otherwise runs RunInstallInternalAsync off the main
 * thread. Progress snapshots, clock ticks and outcome changes are all posted to the UI dispatcher,
 * where they update the shared Activity and raise the properties derived from it. Pause, Resume
 * and the confirmed cancel act on the current attempt's CancellationTokenSource under _pauseLock.
 * Dispose cancels _closing, releases any held pause and waits a bounded time for the install task.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.FirstRun;
using DradeDor.Navigation;
using DradeDor.Diagnostics;
using DradeDor.Motion;
using Calletec.Infrastructure.Journal;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// The tools step: installs the helper runtime on the first run.
/// </summary>
/// <remarks>
/// Entering the step forward starts the install off the main thread; the install's progress posts to the dispatcher
/// into this step's own <see cref="JobActivityViewModel"/>. The page's Next refuses while the install has not
/// completed, and a failure offers <see cref="DradeDor.Navigation.IWizardStep.RetryCommand"/>. Going back never
/// needs the install.
/// </remarks>
public sealed partial class RuntimeInstallStep : ObservableObject, IWizardStep, IWizardNavigationSignal, IDisposable
{
    /// <summary>
    /// Validate and Leave choose between these and PausedNotice: the failed wording when the
    /// install failed or the activity reports an error, then the paused wording, otherwise the
    /// installing one.
    /// </summary>
    internal const string InstallingNotice = "The runtime is still installing.";
    internal const string FailedNotice = "Installing the runtime did not finish. Choose Try again.";
    /// <summary>What the notice says while the install is paused, so the page never reads as stuck.</summary>
    internal const string PausedNotice = "Paused. Resume to continue.";
    /// <summary>
    /// _elapsed drives ElapsedText and ticks off the main thread. _tookFor is set only by a
    /// successful run, so its absence after success means the marker check skipped the install.
    /// _runBegan marks the latest run's start, for ElapsedFigure.
    /// </summary>
    private readonly IRuntimeInstaller _installer;
    private readonly IAppDataPaths _paths;
    private readonly IUiDispatcher _dispatcher;
    private readonly TimeProvider _time;
    private readonly ElapsedClock _elapsed;
    private TimeSpan? _tookFor;
    private DateTimeOffset? _runBegan;

    /// <summary>
    /// The diagnostics plumbing: where a re-verification or marker problem is written down, and where the
    /// operator's reduced-motion setting is read from. Both may be absent.
    /// </summary>
    private readonly ITechnicalRecord? _technicalRecord;
    /// <summary>
    /// _motion only feeds ReducedMotion; when it is null, motion is never reduced.
    /// </summary>
    private readonly IMotionSettings? _motion;

    // The running attempt's cancel, and, while it is down, the completion an operator's Resume awaits. Both move only under _pauseLock.
    private CancellationTokenSource? _attempt;
    private TaskCompletionSource? _resume;
    /// <summary>
    /// _started stops a second forward Enter from starting another install. _succeeded is never
    /// cleared once set. _failed is cleared again by a retry. _disposed silences clock callbacks
    /// after Dispose.
    /// </summary>
    private bool _started; private bool _succeeded; private bool _failed; private bool _disposed;
    // The estimated payload, which the figures read against the bytes actually transferred.
    internal long ExpectedBytes { get; set; } = AcquisitionFootprint.RuntimeBytes;
    // Whether the install's progress last reported it stalled.
    private volatile bool _stalled;
    // Where the cancel command finds its confirmation, given by the page's notice.
    private INoticeBox? _notice;

    /// <summary>The wording both components' stalled guard shares.</summary>
    public const string CancelLabel = "Cancel";
    /// <summary>
    /// Shown by Cancel as a decision in the page's notice; only the confirm choice reaches
    /// CancelTheInstall.
    /// </summary>
    public const string CancelAskHeading = "Cancel installing the tools?";
    public const string CancelAskBody = "The install stops now. What it has downloaded so far stays on this computer, and Try again starts the install from there.";

    /// <summary>What the guard's confirm button names, so it reads as what it does.</summary>
    public const string CancelTheInstallLabel = "Cancel the install";
    public const string KeepInstallingLabel = "Keep installing";
    /// <summary>The card's word for an install a Pause put down.</summary>
    public const string PausedCaption = "Paused";

    /// <summary>The metric-row cell's word for a failed install, in place of the clock.</summary>
    public const string FailedCaption = "Did not install";

    /// <summary>The cell's word when findings showed the runtime is already installed and true, so no fresh download ran.</summary>
    public const string AlreadyHereCaption = "Already here, and checked";

    /// <summary>
    /// The Tip's explanatory line, shown under whatever caption or size the tip carries.
    /// </summary>
    public const string WhatTheToolsAre = "What Calletec learns your likeness and makes your pictures with.";

    // A re-verification on second entry that disagreed with the marker is its own technical record.
    internal const string ReverifyRecordKind = "runtime-reverify";

    // The error a cancelled attempt reports.
    internal const string CancelledReason = "Installing the runtime was cancelled.";
    // A write of the runtime marker that the disk refused, so support can see why a working install looks unfinished.
    internal const string MarkerRecordKind = "runtime-marker";

    /// <summary>
    /// The installer, paths, activity, dispatcher and clock are required. The technical record and
    /// motion settings may be null; then nothing is written down and motion is never reduced.
    /// </summary>
    public RuntimeInstallStep(IRuntimeInstaller installer, IAppDataPaths paths, JobActivityViewModel activity, IUiDispatcher dispatcher, TimeProvider time, ITechnicalRecord? technicalRecord = null, IMotionSettings? motion = null)
    {
        ArgumentNullException.ThrowIfNull(installer);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(time);
        _installer = installer;
        _paths = paths;
        Activity = activity;
        _dispatcher = dispatcher;
        _time = time;
        _technicalRecord = technicalRecord;
        _motion = motion;

        // Activity changes arrive on the dispatcher, because both progress and resets are posted
        // there, so this handler and the properties it raises are read on the UI thread.
        Activity.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(JobActivityViewModel.Message) or nameof(JobActivityViewModel.IsBusy) or nameof(JobActivityViewModel.Percent)
                or nameof(JobActivityViewModel.BytesTransferred) or nameof(JobActivityViewModel.BytesTotal))
            {
                // Runs before the notifications, so Caption, RowFigure and BarPercent read an
                // unpack clock that is already started or cleared for this change.
                NoteUnpackIfDownloadReachedTotal();
                OnPropertyChanged(nameof(Caption));
                OnPropertyChanged(nameof(LiveCaption));
                OnPropertyChanged(nameof(IsInstalling));
                OnPropertyChanged(nameof(BreathesEffort));
                OnPropertyChanged(nameof(IsWaiting));
                OnPropertyChanged(nameof(IsUnpacking));
                OnPropertyChanged(nameof(Tip));
                OnPropertyChanged(nameof(RowFigure));
                OnPropertyChanged(nameof(BarPercent));
                RunInstallCommand.NotifyCanExecuteChanged();
            }
        };

        // The clock ticks off the main thread, so every change it raises is posted to the dispatcher.
        _elapsed = new ElapsedClock(time, () =>
        {
            // _disposed is checked before posting and again inside the post, because Dispose can
            // run between a tick and the dispatcher handling it.
            if (_disposed) { return; }
            _dispatcher.Post(() =>
            {
                if (_disposed) { return; }
                OnPropertyChanged(nameof(ElapsedText));
                OnPropertyChanged(nameof(ElapsedFigure));
                OnPropertyChanged(nameof(Caption));
                OnPropertyChanged(nameof(LiveCaption));
                OnPropertyChanged(nameof(RowFigure));
                OnPropertyChanged(nameof(BarPercent));
                OnPropertyChanged(nameof(Tip));
            });
        });
    }

    public event EventHandler? NavigationChanged;

    public string Id => "RuntimeInstall";

    public string Title => "Preparing the tools";

    /// <summary>The install's own activity, which the page's bar binds to.</summary>
    public JobActivityViewModel Activity { get; }

    /// <summary>The install's own elapsed wall time in human form.</summary>
    public string? ElapsedText => _elapsed.Text;

    /// <summary>The bare elapsed of the running attempt, for a row that already shows a sub-line; null while the
    /// clock is not running.</summary>
    public string? ElapsedFigure => _runBegan is { } began && _elapsed.Text is not null ? Compact(_time.GetUtcNow() - began) : null;

    /// <summary>The row's figure: the unpack's own elapsed while an unpack runs, otherwise the downloaded size,
    /// otherwise the elapsed figure.</summary>
    public string? RowFigure => (UnpackElapsed is { } unpack ? ToolsUnpackProgress.Figure(unpack) : null) ?? SizeFigure ?? ElapsedFigure;

    /// <summary>The caption with the elapsed figure appended while a download of known size runs, so the line says
    /// both what the install is doing and for how long.</summary>
    public string? LiveCaption => Caption is { } caption && IsInstalling && !IsStalled && SizeFigure is not null && ElapsedFigure is { } elapsed
        ? string.Create(CultureInfo.InvariantCulture, $"{caption.TrimEnd('.')}, {elapsed}.")
        : Caption;

    /// <summary>The downloaded bytes against the expected payload while the install runs; null before any byte
    /// figure has arrived.</summary>
    public string? SizeFigure
    {
        get
        {
            // Null when no install is running, so a paused or finished step never shows a live
            // size.
            if (!IsInstalling || ExpectedBytes <= 0) { return null; }
            // Transferred bytes are clamped into zero to ExpectedBytes, so a report of 9 GB
            // against the 8 GB estimate still reads as the whole 8 GB.
            var transferred = Activity.BytesTotal > 0 || Activity.BytesTransferred > 0 ? Math.Clamp(Activity.BytesTransferred, 0L, ExpectedBytes) : 0L;
            // No byte figure reported yet, so the row falls back to the elapsed figure.
            if (Activity.BytesTransferred <= 0 && Activity.BytesTotal <= 0) { return null; }
            return ByteSize.DescribeLivePair(transferred, ExpectedBytes);
        }
    }

    /// <summary>The bar under the cell: a completed run is whole, and a paused one keeps the position the operator last saw.</summary>
    public double BarPercent
    {
        get
        {
            // A success reads whole even when the marker check skipped the download and no percent
            // ever arrived.
            if (IsInstalled) { return 100d; }
            // A paused step falls through to the activity percent below. Activity is only reset
            // when an attempt starts, so the bar holds the position where the pause stopped it.
            if (!IsInstalling && !IsPaused) { return 0d; }
            // UnpackElapsed is null unless an install runs unstalled, so only a live unpack
            // replaces the download percent.
            if (IsUnpacking && UnpackElapsed is { } unpack) { return 100d * ToolsUnpackProgress.BarFraction(1d, true, unpack, false); }
            // Clamped, so a percent outside zero to 100, for example 104, draws as 100.
            return Math.Clamp(Activity.Percent, 0d, 100d);
        }
    }

    public bool IsInstalled => _succeeded;

    /// <summary>Whether the tools were installed by this run rather than found already here.</summary>
    public bool InstalledThisRun => _succeeded && _tookFor is not null;

    /// <summary>Whether the tools are unpacking: the unpack's own clock runs.</summary>
    public bool IsUnpacking => UnpackElapsed is not null;

    /// <summary>
    /// Success wins over a failure flag, so a step that succeeded never reads as failed.
    /// </summary>
    public bool HasFailed => _failed && !_succeeded;

    /// <summary>Whether the install is what the page is saying right now.</summary>
    public bool IsInstalling => Activity.IsBusy && !_succeeded && !_failed && !IsPaused;

    /// <summary>
    /// Requires IsInstalling, so a stall flag left from a paused or finished attempt never shows.
    /// </summary>
    public bool IsStalled => IsInstalling && _stalled;

    /// <summary>Whether the page shows working effort: an install underway that has not stalled.</summary>
    public bool BreathesEffort => IsInstalling && !IsStalled;

    /// <summary>Whether the cancel action is offered: only for a stalled install, and only once a notice can ask first.</summary>
    public bool ShowsCancel => IsStalled && _notice is not null;

    /// <summary>Gives the step the page's notice, where its cancel asks for confirmation.</summary>
    internal void AsksIn(INoticeBox box)
    {
        // Until this is called, ShowsCancel stays false and the cancel control is neither shown
        // nor executable.
        _notice = box;
        OnPropertyChanged(nameof(ShowsCancel));
        CancelCommand.NotifyCanExecuteChanged();
    }

    // The cancel control asks first, through the page's notice, and does nothing while it is not offered.
    [RelayCommand(CanExecute = nameof(ShowsCancel))]
    private void Cancel()
    {
        // Re-checked because a command can still be invoked after its CanExecute changed.
        // CancelTheInstall is passed as the confirm action, so nothing stops until the operator
        // confirms.
        if (!ShowsCancel || _notice is not { } box) { return; }
        box.Show(Notice.Decision(CancelAskHeading, CancelAskBody, CancelTheInstallLabel, CancelTheInstall, KeepInstallingLabel, null, false));
    }

    /// <summary>Stops the running install without leaving the step, so the operator can start again by hand.</summary>
    internal void CancelTheInstall()
    {
        CancellationTokenSource? attempt;
        lock (_pauseLock)
        {
            // Unlike Pause, this sets no _resume, so the run loop finds a cancelled attempt with
            // no pause held and ends it as failed with CancelledReason, which makes Try again
            // available.
            if (_attempt is null || _resume is not null || _succeeded || _failed) { return; }
            attempt = _attempt;
        }

        try { attempt.Cancel(); } catch (ObjectDisposedException) { } // Raced the attempt's own disposal; nothing is left to cancel.
    }

    internal void ApplyInstallerProgress(JobProgress snapshot)
    {
        // Called on the dispatcher, because the run loop's progress callback posts each snapshot
        // here.
        ArgumentNullException.ThrowIfNull(snapshot);
        Activity.Apply(snapshot);           // the activity takes every figure, the stall included
        NoteStall(snapshot.Stalled);
    }

    private void NoteStall(bool stalled)
    {
        // Notifies only on a real change, so the many snapshots with the same stall state raise
        // nothing.
        if (_stalled == stalled) { return; }
        _stalled = stalled;
        OnPropertyChanged(nameof(IsStalled));
        OnPropertyChanged(nameof(BreathesEffort));
        OnPropertyChanged(nameof(ShowsCancel));
        OnPropertyChanged(nameof(IsUnpacking));   // what stopped may be the unpack's clock, not the download's
        OnPropertyChanged(nameof(Caption));
        OnPropertyChanged(nameof(LiveCaption));
        OnPropertyChanged(nameof(RowFigure));
        OnPropertyChanged(nameof(BarPercent));
        OnPropertyChanged(nameof(Tip));
        CancelCommand.NotifyCanExecuteChanged();
    }

    // ---- A pause the operator asked for --------------------------------------------------------------------
    // Read by the run loop and the page, from different threads, so the pause state moves only under the lock; every change notifies on the dispatcher.
    private readonly object _pauseLock = new();
    /// <summary>
    /// Cancelled only by Dispose. Every attempt's token is linked to it, which is how the run loop
    /// tells a close apart from a pause or a confirmed cancel.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>Whether the install is sitting in a Pause its operator asked for.</summary>
    public bool IsPaused { get { lock (_pauseLock) { return _resume is not null && _attempt is null; } } }

    /// <summary>Whether a pause has been asked for and the attempt underway is still being stopped, so the page never reads as paused before it is.</summary>
    public bool IsPausing { get { lock (_pauseLock) { return _resume is not null && _attempt is not null; } } }

    /// <summary>Whether the install can be paused now: it is underway and no pause or completion is already in hand.</summary>
    public bool CanPause { get { lock (_pauseLock) { return _attempt is not null && _resume is null && !_succeeded && !_failed; } } }

    /// <summary>Whether motion is reduced, from the operator's own setting; false when no setting is given.</summary>
    public bool ReducedMotion => _motion?.ReducedMotion ?? false;

    /// <summary>True while the step is neither installing, installed nor failed.</summary>
    public bool IsWaiting => !IsInstalling && !_succeeded && !HasFailed;

    /// <summary>The metric-row cell's word. Once the install has completed, its own measurement is what it
    /// says; "already here" is the honest wording only for an attempt that found the runtime
    /// installed and verified and made no fresh download.</summary>
    public string? Caption { get => _succeeded ? (_tookFor is { } took ? "Installed in " + (HonestDuration.Describe(took.TotalSeconds) ?? "less than two minutes") : AlreadyHereCaption) : _failed ? FailedCaption : IsPaused ? PausedCaption : IsInstalling ? UnpackOrActivityMessage : null; }

    /// <summary>An unpack overlays the download's own wording with its own line and elapsed; otherwise the
    /// activity's message stands.</summary>
    private string? UnpackOrActivityMessage
    {
        get
        {
            // With no unpack running, the activity's own message stands, for example a download
            // line.
            if (UnpackElapsed is not { } unpack) { return Activity.Message; }
            // The unpack wording falls back to "image tools" when the message names no label.
            var label = ToolsUnpackProgress.LabelFrom(Activity.Message) ?? "image tools";
            return ToolsUnpackProgress.Line(label, unpack);
        }
    }

    // ---- The unpack's own clock ------------------------------------------------------------------------------
    // The runtime ships as one archive, so the activity's "Unpacking …" text and the download reaching its total
    // are the only boundaries the installer exposes. Watching them is what makes the unpack visible at all.
    private DateTimeOffset? _unpackBegan;
    // Whether a download reaching its total may start the unpack clock; a new unpack label disarms it until an
    // unfinished total has been seen again.
    private bool _unpackOverlayArmed = true;
    // The label the current unpack's clock was started under, so a new label starts its own clock.
    private string? _unpackLabel;

    /// <summary>How long the current unpack has run; null once no unpack is in progress, so the cell returns to
    /// its ordinary download clock.</summary>
    private TimeSpan? UnpackElapsed => _unpackBegan is { } began && IsInstalling && !IsStalled ? _time.GetUtcNow() - began : null;

    /// <summary>Reads the activity text for an "Unpacking …" line, or a download that has reached its total, and
    /// starts that label's own unpack clock, resetting it between labels. Called on every relevant Activity change;
    /// does nothing while no install runs.</summary>
    private void NoteUnpackIfDownloadReachedTotal()
    {
        // Does nothing unless an install is running, so a pause, stall or finish leaves the clock
        // as it is until the run loop clears it.
        if (!IsInstalling) { return; }
        var message = Activity.Message;
        var label = ToolsUnpackProgress.LabelFrom(message);
        var progressIsUnpack = message?.StartsWith("Unpacking", StringComparison.Ordinal) == true;

        // Until the installer reports a total, ExpectedBytes stands in; for example 8 000 000 000
        // bytes transferred of that estimate counts as reached.
        var anticipated = Activity.BytesTotal > 0 ? Activity.BytesTotal : ExpectedBytes;  // the expected size, until a total is reported
        var past = ToolsUnpackProgress.DownloadHasReachedTotal(Activity.BytesTransferred, anticipated);
        // A different label from the one the clock runs under drops the old clock and disarms the
        // reached-total path, so the new label's clock starts only from its own "Unpacking" line
        // or after an unfinished total is seen.
        if (label is not null && _unpackLabel is not null && !string.Equals(label, _unpackLabel, StringComparison.Ordinal))
        {
            ClearUnpackClock();
            _unpackLabel = label;
            _unpackOverlayArmed = false;
        }

        if (progressIsUnpack) { BeginUnpack(label); return; }        // an unpack label is the unpack's own clock, whatever the transfer total says
        // A finished download with no unpack line yet starts the clock too, since the archive is
        // unpacking once all bytes are in.
        if (past && _unpackOverlayArmed)
        {
            BeginUnpack(label);
            return;
        }

        // An unfinished total means the download is still running, so any unpack clock is cleared
        // and the reached-total path re-armed.
        if (!past)
        {
            ClearUnpackClock();
            _unpackOverlayArmed = true;   // only re-arm once the unfinished total has actually been seen
            _unpackLabel = label;
        }
    }

    /// <summary>Starts the current label's own clock on first sight of its unpack, and carries the label itself.</summary>
    private void BeginUnpack(string? label)
    {
        // Keeps an earlier start, so repeated Activity changes during one unpack do not restart
        // its count.
        var began = _unpackBegan ?? _time.GetUtcNow();
        _unpackBegan = began;
        _unpackLabel = label ?? _unpackLabel;
    }

    /// <summary>Drops back to the download's own wording, clearing the current unpack's clock and which label it
    /// was for, so a new attempt never starts mid-count.</summary>
    private void ClearUnpackClock()
    {
        // Also re-arms the reached-total path, so the next finished download can start a clock
        // again.
        _unpackBegan = null;
        _unpackLabel = null;
        _unpackOverlayArmed = true;
    }
    /// <summary>
    /// The tip reads the caption, or "About" and the expected size before any caption exists, then
    /// the elapsed text. OfType drops whichever of them is null.
    /// </summary>
    public SetupTip Tip => new("Tools", new[] { Caption ?? ("About " + ByteSize.Describe(ExpectedBytes) + "."), ElapsedText }.OfType<string>().ToList(), WhatTheToolsAre);

    /// <summary>
    /// Retry shares the install command, so it is offered only under CanRunInstall.
    /// </summary>
    public IAsyncRelayCommand RetryCommand => RunInstallCommand;

    // The install as a value, taken in Enter and replaced by Try again. Back runs no install, so
    // null is that answer too.
    internal Task<RuntimeInstallOutcome>? InstallTask { get; private set; }

    /// <summary>
    /// Nothing to prepare; the install starts on entry, not on construction.
    /// </summary>
    public void Initialize() { }

    // ---- Entering the step: start the install ------------------------------------------------------------------

    public void Enter(WizardDirection direction)
    {
        // Only the first forward entry starts an install; Back never does, and a later forward
        // entry leaves InstallTask as it is.
        if (direction == WizardDirection.Forward && !_started)
        {
            InstallTask = EnterInstallAsync();
        }
    }

    /// <summary>Answers at once for an installed runtime, reuses an install still running, and otherwise starts one.</summary>
    internal Task<RuntimeInstallOutcome> EnsureInstalledAsync()
    {
        // An earlier success answers at once without touching InstallTask.
        if (_succeeded) { return Task.FromResult(new RuntimeInstallOutcome(true, null, null)); }
        var task = InstallTask;
        if (task is not null && !task.IsCompleted) { return task; }   // an install already running on an earlier entry is reused
        // A completed task, failed or cancelled, is replaced by a fresh entry, which checks the
        // marker again before installing.
        InstallTask = EnterInstallAsync();
        return InstallTask;
    }

    // With the marker present, a fresh verification decides whether the install can be skipped; a disagreement
    // is recorded and the install runs again.
    private async Task<RuntimeInstallOutcome> EnterInstallAsync()
    {
        // Set before the first await, so a repeat Enter in the meantime does not start a second
        // install.
        _started = true;
        _dispatcher.Post(RunInstallCommand.NotifyCanExecuteChanged);

        var marker = FirstRunMarkers.PathFor(_paths, ".runtime-ready");
        if (File.Exists(marker))
        {
            RuntimeVerification verification;
            try
            {
                // Runs on the thread pool under _closing, so only Dispose can cancel the check.
                verification = await Task.Run(() => _installer.VerifyComponentsAsync(_closing.Token))
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A close during the check returns a cancelled outcome and sets neither _succeeded
                // nor _failed.
                return new(false, CancelledReason, null);
            }

            // No _tookFor is recorded on this path, so Caption reads AlreadyHereCaption.
            if (verification.Verified)
            {
                _succeeded = true;
                _dispatcher.Post(() =>
                {
                    OnPropertyChanged(nameof(IsInstalled)); OnPropertyChanged(nameof(IsInstalling)); OnPropertyChanged(nameof(BreathesEffort)); OnPropertyChanged(nameof(IsWaiting)); OnPropertyChanged(nameof(Caption)); OnPropertyChanged(nameof(LiveCaption)); OnPropertyChanged(nameof(Tip));
                    RunInstallCommand.NotifyCanExecuteChanged();
                    NavigationChanged?.Invoke(this, EventArgs.Empty);
                });
                return new(true, null, null);
            }

            // The disagreement is written down when a record was given, and the full install below
            // runs anyway.
            _technicalRecord?.Write(ReverifyRecordKind, ReverifyRecord(marker, verification));
        }

        return await RunInstallInternalAsync().ConfigureAwait(false);
    }

    // Stops the install and the elapsed clock once; a second call does nothing.
    public void Dispose()
    {
        // A second Dispose returns here, so the install and the clock are stopped only once.
        if (_disposed) { return; }
        _disposed = true;
        StopTheInstall();
        _elapsed.Dispose();
    }

    // Cancels the running install and any pause held open, and waits a bounded moment for its task so the install is no longer writing under the
    // caller once the step stops listening. An install that ignores the cancel past the bound is left to finish in the background rather than blocking the close.
    private void StopTheInstall()
    {
        // Cancelled first, so the run loop classifies the resulting cancellation as a close and
        // does not park.
        _closing.Cancel();
        TaskCompletionSource? resume; lock (_pauseLock) { resume = _resume; _resume = null; }
        resume?.TrySetCanceled();     // release a pause still held open, so its task observes the close
        // Nothing to wait for when no install was started or it already ended.
        var installTask = InstallTask;
        if (installTask is null || installTask.IsCompleted) { return; }
        // Blocks the caller for at most StopWait. A faulted or cancelled task surfaces as
        // AggregateException and is swallowed; a timeout returns without error.
        try { installTask.Wait(StopWait); } catch (AggregateException) { }
    }

    /// <summary>The longest a close waits for its install to stop before abandoning the wait.</summary>
    internal static readonly TimeSpan StopWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Stops the running attempt at the operator's request and holds it open on this step's own task, so a later
    /// <see cref="Resume">Resume</see> continues from the files already on disk. A no-op while
    /// there is no attempt underway, a pause is already held, or an install has decided.
    /// </summary>
    internal void Pause()
    {
        CancellationTokenSource? attempt;
        lock (_pauseLock)
        {
            // A closing step refuses the pause, so Dispose's release of _resume is never undone by
            // a new one.
            if (_attempt is null || _resume is not null || _succeeded || _failed || _closing.IsCancellationRequested) { return; }
            attempt = _attempt;
            // _resume is set before the cancel, so the run loop finds it once the attempt ends and
            // parks instead of failing. Continuations run asynchronously, so Resume does not carry
            // the loop inline on its caller's thread.
            _resume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        try { attempt.Cancel(); }  // the operation reports cancellation, which is what holds the loop below open
        catch (ObjectDisposedException) { }   // the attempt already stopped on its own, leaving nothing to hold
        // IsPausing reads true from here until the loop clears _attempt.
        _dispatcher.Post(RaisePauseChanged);
    }

    /// <summary>
    /// Releases a held install to continue where it stopped. When nothing is held, this does nothing.
    /// </summary>
    internal void Resume()
    {
        TaskCompletionSource? resume;
        lock (_pauseLock) { resume = _resume; }   // kept non-null; the run loop clears it once it continues
        if (resume is null) { return; }
        // TrySetResult, so a second Resume, or one racing a close that already cancelled the
        // source, returns false without throwing.
        resume.TrySetResult();
        // IsPaused stays true until the loop clears _resume and posts again.
        _dispatcher.Post(RaisePauseChanged);
    }

    /// <summary>
    /// Raises every property that reads pause state, plus NavigationChanged so the page asks
    /// Validate and Leave again.
    /// </summary>
    private void RaisePauseChanged()
    {
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(IsPausing));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(IsInstalling)); OnPropertyChanged(nameof(BreathesEffort)); OnPropertyChanged(nameof(IsStalled)); OnPropertyChanged(nameof(ShowsCancel)); CancelCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(IsUnpacking));
        OnPropertyChanged(nameof(Caption));
        OnPropertyChanged(nameof(LiveCaption));
        OnPropertyChanged(nameof(ElapsedFigure)); OnPropertyChanged(nameof(RowFigure)); OnPropertyChanged(nameof(BarPercent));
        OnPropertyChanged(nameof(Tip));
        NavigationChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- The install itself --------------------------------------------------------------------------------------

    private async Task<RuntimeInstallOutcome> RunInstallInternalAsync()
    {
        // Clearing _failed lets a retry read as installing again; _started is set for runs that
        // arrive through the retry command.
        _started = true; _failed = false;
        _dispatcher.Post(RunInstallCommand.NotifyCanExecuteChanged);
        var began = _time.GetUtcNow();          // the wait the operator actually saw, under the injected clock
        _runBegan = began;

        // Each snapshot is posted to the dispatcher, where ApplyInstallerProgress updates Activity
        // and the stall flag.
        var progress = new SynchronousProgress<JobProgress>(snapshot => _dispatcher.Post(() => ApplyInstallerProgress(snapshot)));

        // False on the first pass and true after a pause, which picks ResumeInstallAsync over
        // InstallAsync.
        var resuming = false;
        RuntimeInstallResult result;
        while (true)
        {
            // A start, or a continuation after a pause, resets the unpack clock, the activity and the stall.
            _dispatcher.Post(() => { ClearUnpackClock(); Activity.Reset(); NoteStall(false); });
            // The wait's clock runs with the attempt, so a held pause does not count.
            _elapsed.Start();

            bool parked;
            // A fresh linked source for each attempt, so the cancel that paused one attempt never
            // reaches the next, while a close reaches all of them.
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token))
            {
                // Published under the lock, so Pause, CancelTheInstall and CanPause see the
                // attempt they would cancel.
                lock (_pauseLock) { _attempt = attempt; }

                try
                {
                    // A continuation after a pause resumes from the files already on disk.
                    result = await Task
                        .Run(() => resuming ? _installer.ResumeInstallAsync(progress, attempt.Token) : _installer.InstallAsync(progress, attempt.Token))
                        .ConfigureAwait(false);
                    // Covers an installer that returns a failed result instead of throwing. For
                    // example, a pause cancels the attempt, so parked is true; a close also
                    // cancels _closing, so parked is false.
                    parked = !result.Succeeded && attempt.IsCancellationRequested
                        && !_closing.IsCancellationRequested;
                }
                // A cancellation this attempt raised, not the close, parks this loop like a returned cancelled result does.
                catch (OperationCanceledException) when (attempt.IsCancellationRequested && !_closing.IsCancellationRequested)
                {
                    result = new(false, CancelledReason, null);
                    parked = true;
                }
                // The step is being disposed: the install ends here.
                catch (OperationCanceledException)
                {
                    result = new(false, CancelledReason, null);
                    parked = false;
                }
                finally
                {
                    // Clears _attempt before the using disposes the source, so a later Pause or
                    // cancel finds no attempt; one that raced here meets ObjectDisposedException,
                    // which both catch.
                    _elapsed.Stop();
                    lock (_pauseLock) { _attempt = null; }
                }
            }

            // Only a pause the operator asked for keeps _resume set, so a cancel without one ends the loop, and a
            // disposal releases the wait as cancelled.
            TaskCompletionSource? resume; lock (_pauseLock) { if (!parked) { _resume = null; } resume = _resume; }
            // A confirmed cancel parks with no _resume and ends here as failed; a close never
            // parks and also ends here.
            if (!parked || resume is null) { break; }

            _dispatcher.Post(RaisePauseChanged);
            // Waits for the operator's Resume; Dispose cancels this wait, and the loop ends with
            // the cancelled result.
            try { await resume.Task.ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }     // the step closed while the install was held open
            // Cleared only when it is still this pause's source, so IsPaused turns false once the
            // loop actually continues.
            lock (_pauseLock) { if (ReferenceEquals(_resume, resume)) { _resume = null; } }
            resuming = true;
            _dispatcher.Post(RaisePauseChanged);
        }

        // A cancelled attempt says so in the activity, so the page shows why the install stopped.
        if (!result.Succeeded && result.Error == CancelledReason)
        {
            var cancelled = result;
            // Posted, so the activity change is made on the dispatcher like every other one.
            _dispatcher.Post(() => Activity.Apply(new JobProgress { Phase = "runtime", Error = cancelled.Error, Message = cancelled.Error }));
        }

        if (result.Succeeded)
        {
            // Spans from the run's start under the injected clock, so time spent paused counts, as
            // the operator waited through it.
            _tookFor = _time.GetUtcNow() - began;
            _succeeded = true;
            // The marker is what a second entry re-verifies against, so it is written once the install succeeded.
            WriteTheRuntimeMarker();
        }
        else
        {
            // Any unsuccessful end counts, a confirmed cancel and a close included; Try again
            // becomes available once the activity is no longer busy.
            _failed = true;
        }

        // One post raises every outcome-dependent property together, then NavigationChanged so
        // Next is re-evaluated.
        _dispatcher.Post(() =>
        {
            OnPropertyChanged(nameof(IsInstalled));
            OnPropertyChanged(nameof(HasFailed));             // together with IsInstalled, the opposite of IsWaiting
            OnPropertyChanged(nameof(IsInstalling)); OnPropertyChanged(nameof(BreathesEffort)); OnPropertyChanged(nameof(IsStalled)); OnPropertyChanged(nameof(ShowsCancel)); CancelCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(IsWaiting));
            OnPropertyChanged(nameof(IsUnpacking));
            OnPropertyChanged(nameof(Caption));
            OnPropertyChanged(nameof(LiveCaption));
            OnPropertyChanged(nameof(ElapsedFigure)); OnPropertyChanged(nameof(RowFigure)); OnPropertyChanged(nameof(BarPercent));
            OnPropertyChanged(nameof(Tip));
            RunInstallCommand.NotifyCanExecuteChanged();
            NavigationChanged?.Invoke(this, EventArgs.Empty);
        });

        // A failure always carries an error, the generic one when the installer gave none, and the
        // installer's record path.
        return result.Succeeded
            ? new(true, null, null)
            : new(false, result.Error ?? "Installing the runtime did not finish.", result.RecordPath);
    }

    // A marker the disk refused is recorded rather than failing the install that already succeeded.
    private void WriteTheRuntimeMarker()
    {
        // Written after success, so a marker always follows an install that succeeded.
        try
        {
            FirstRunMarkers.Write(_paths, ".runtime-ready");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _technicalRecord?.Write(MarkerRecordKind,
            [
                "The tools installed, and the marker that records it could not be written.",
                Line("Marker", FirstRunMarkers.PathFor(_paths, ".runtime-ready")),
                Line("Exception type", ex.GetType().FullName),
                Line("Exception message", ex.Message),
            ]);
        }
    }

    /// <summary>What the marker's own verification found, written when a second-entry check does not agree with
    /// the marker, for the diagnostic log: every component that was actually checked, in order, with its own
    /// issues and its own interpreter, whether or not that interpreter's own file is on disk, and the
    /// exception raised, in full rather than reduced to its own name. The check stops at the
    /// first component that does not verify, so the absence of anything after it means only that it was never
    /// reached.</summary>
    private static List<string> ReverifyRecord(string marker, RuntimeVerification verification)
    {
        // The record names the checked components in order, or says the installer named none.
        var lines = new List<string>
        {
            "The runtime did not verify on re-entry with its marker present, so it is installed again (RuntimeInstallStep)",
            Line("Runtime marker", marker),
            Line("Checked, in order", verification.Checks.Count == 0
                ? "no component named; the installer answers only yes or no"
                : string.Join(", ", verification.Checks.Select(check => check.Component))),
        };
        // Each component gets its verdict and interpreter note, then either its exception or its
        // issues.
        foreach (var check in verification.Checks)
        {
            var component = check.Component.ToString();
            lines.Add(Line(component, Verdict(check)));
            lines.Add(Line(component + " interpreter", InterpreterNote(check)));
            if (check.Fault is { } fault)
            {
                // The exception the check raised, named first and then in full, so a support record names what
                // was thrown rather than only that something was.
                lines.Add(Line(component + " exception type", fault.GetType().FullName));
                lines.Add(Line(component + " exception message", fault.Message));
                lines.Add(Line(component + " exception, in full", fault));
            }
            else if (check.Result is { IsValid: false } result)
            {
                // Issues are numbered from 1, for example "Python issue 1: kind: message"; a check
                // that threw lists no issues.
                for (var i = 0; i < result.Issues.Count; i++)
                {
                    var issue = result.Issues[i];
                    lines.Add(Line($"{component} issue {i + 1}", $"{issue.Kind}: {issue.Message}"));
                }
            }
        }

        lines.Add("The check stops at the first component that does not verify; any after it were not checked.");
        return lines;
    }

    /// <summary>
    /// Arms are tried in order, so a fault wins over everything; a check with no result falls to
    /// "gave no answer".
    /// </summary>
    private static string Verdict(RuntimeComponentCheck check) => check switch
    {
        { Fault: not null } => "the check threw",
        { Verified: true } => "verified",
        { Result.Issues.Count: 0 } => "did not verify, and named no issue",
        { Result.Issues.Count: var count } => count == 1 ? "did not verify: 1 issue" : $"did not verify: {count} issues",
        _ => "gave no answer",
    };

    /// <summary>
    /// InterpreterOnDisk neither true nor false means the interpreter was a bare name, so no file
    /// was looked for.
    /// </summary>
    private static string InterpreterNote(RuntimeComponentCheck check) => check switch
    {
        { Interpreter: null } => "could not be resolved",
        { InterpreterOnDisk: true } => check.Interpreter + " (on disk)",
        { InterpreterOnDisk: false } => check.Interpreter + " (not on disk)",
        _ => check.Interpreter + " (a bare name, not a path, so its file was not looked for)",
    };

    /// <summary>
    /// A negative span, from a clock set back, reads as zero. For example, 3725 s reads "1 h 2
    /// min", 95 s "1 min 35 s", and 42 s "42 s".
    /// </summary>
    private static string Compact(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero) { elapsed = TimeSpan.Zero; }
        return elapsed.TotalHours >= 1 ? $"{(int)elapsed.TotalHours} h {elapsed.Minutes} min"
            : elapsed.TotalMinutes >= 1 ? $"{elapsed.Minutes} min {elapsed.Seconds} s"
            : $"{elapsed.Seconds} s";
    }

    /// <summary>
    /// Invariant culture, so support records read the same whatever the operator's locale.
    /// </summary>
    private static string Line(string name, object? value) =>
        string.Create(CultureInfo.InvariantCulture, $"{name}: {value}");

    // ---- Navigation and validation ----------------------------------------------------------------------------

    public WizardValidation Validate()
        => _succeeded ? WizardValidation.Valid : WizardValidation.Blocked(_failed || Activity.HasError ? FailedNotice : IsPaused ? PausedNotice : InstallingNotice);

    /// <summary>
    /// Back always leaves, and so does a success; forward is vetoed otherwise, with the same notice
    /// choice as Validate.
    /// </summary>
    public LeaveVerdict Leave(WizardDirection direction)
    {
        if (direction == WizardDirection.Back) { return LeaveVerdict.Allow; }
        if (_succeeded) { return LeaveVerdict.Allow; }
        return LeaveVerdict.Veto(_failed || Activity.HasError ? FailedNotice : IsPaused ? PausedNotice : InstallingNotice);
    }

    /// <summary>
    /// Never skipped; a verified earlier install is answered on entry instead.
    /// </summary>
    public bool ShouldSkip() => false;

    /// <summary>
    /// The retry command: a failed install starts again on demand, replacing <see cref="InstallTask"/> with the
    /// fresh attempt's own task so a later Back or teardown observes what is actually running now.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunInstall))]
    private async Task RunInstall()
    {
        // Goes straight to the install without the marker check, and replaces InstallTask so
        // Dispose waits on the attempt now running.
        InstallTask = RunInstallInternalAsync();
        await InstallTask.ConfigureAwait(false);
    }

    /// <summary>
    /// False while the activity is busy, while a started attempt has not failed, and after any
    /// success, so a retry never overlaps a running attempt or repeats a finished one.
    /// </summary>
    private bool CanRunInstall() => !Activity.IsBusy && !_succeeded && (!_started || _failed);
}
