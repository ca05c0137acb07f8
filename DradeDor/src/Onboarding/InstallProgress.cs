/*
 * Turns the state of the setup step (the runtime install and the download step beneath it) into
 * the setup screen's headline, its strip of parts and two footer controls. Every property change
 * on the setup, the runtime, its activity, the download step and each download row leads into
 * Read. Read moves onto the UI dispatcher, ignores calls that arrive while it is already running,
 * and then rebuilds the strip, the headline and the footer, in that order. The connection choice
 * writes the chosen share back to the download step, and the single footer action pauses or
 * resumes the runtime and the transfers together. The download step also gets a callback, so the
 * tools' own transfer counts in its time-left estimate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Onboarding;

/// <summary>
/// What the setup screen shows while the tools are installed and the models are fetched, and what
/// its footer offers. It composes the runtime step and the download step; it does no transfer of
/// its own.
/// </summary>
public sealed partial class InstallProgress : ObservableObject, IDisposable
{
    /// <summary>The row the tools get in the strip.</summary>
    internal const string ToolsId = "tools";

    public const string ConnectionName = "How much of the connection the downloads may use";
    public const string PauseAllLabel = "Pause all";
    public const string ResumeAllLabel = "Resume all";
    public const string InstallingTheTools = "Installing the tools";
    public const string UnpackingTheTools = "Unpacking the tools";
    public const string CheckingTheTools = "Checking the tools";
    public const string ReadyToOpen = "Ready to open";
    public const string ToolsPaused = "Paused";

    /// <summary>The note under "Paused": the work is kept and resumes where it stopped.</summary>
    public const string PicksUpNote = "It picks up where it left off.";
    public const string EverythingIsHere = "Everything is here";
    public const string SettingUpStopped = "Setting up stopped";
    public const string OpensWhenToolsAndModels = "Ready to use when the tools and the models are in.";
    public const string OpensWhenModels = "Ready to use when the models are in.";
    public const string HereSoFar = "Here so far";
    public const string ReadyToUseAround = "Ready to use around";
    public const string UseWord = "Use";
    public const string WorkIsKeptIn = "Your work is kept in";
    public const string TheRestGoesOn = "The rest goes on.";
    public const string FetchAgainToGoOn = "Fetch the part that needs you again to go on.";
    public const string FetchAgainToGoOnMany = "Fetch the parts that need you again to go on.";

    /// <summary>
    /// The standard shares in percent, largest first; the order of the choice's items follows this
    /// array.
    /// </summary>
    private static readonly int[] Shares = [100, 50, 25, 10];

    private readonly ObservableCollection<InstallPart> _parts = [];
    private readonly ReadOnlyObservableCollection<InstallPart> _partsView;
    private readonly InstallPart _tools = new(ToolsId, "Tools");
    /// <summary>
    /// The percentages behind Connection's items, index for index, so SelectedIndex maps straight
    /// back to a share.
    /// </summary>
    private readonly int[] _shareOptions;
    private readonly PreparingStep _setup;
    private readonly IUiDispatcher _dispatcher;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Compared by reference, so each row instance is subscribed once however its Equals behaves;
    /// rows are only ever added here, and Dispose releases exactly this set.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<DownloadArtifactRow> _watchedRows
        = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Set only by Begin, from whether the tools were missing when setup started.
    /// </summary>
    private bool _toolsComeWithThisInstall;
    /// <summary>
    /// Setting properties inside Read can raise change events that call Read again on the same
    /// thread; those nested calls return at once instead of rebuilding halfway through.
    /// </summary>
    private bool _reading;

    /// <summary>
    /// Kept in a field so Dispose can check by reference that the download step still holds this
    /// instance's callback before clearing it.
    /// </summary>
    private readonly Func<DownloadTimeLeftPart?> _toolsAlongside;
    internal InstallProgress(
        PreparingStep setup,
        IUiDispatcher dispatcher,
        TimeProvider clock)
    {
        _setup = setup;
        _dispatcher = dispatcher;
        _clock = clock;
        _partsView = new ReadOnlyObservableCollection<InstallPart>(_parts);

        // The saved share is always one of the choices, in its place among the others.
        var saved = setup.Downloads.BandwidthPercent;
        // Example: a saved share of 30 is not among the standard four, so the options become 100,
        // 50, 30, 25, 10 and its label is "30% of it"; a saved 50 leaves the array as it is.
        _shareOptions = Array.IndexOf(Shares, saved) >= 0
            ? Shares
            : Shares.Append(saved).OrderDescending().ToArray();
        // Kept hidden until ReadFooter shows it, once setup has begun and the download step sets
        // ShowBandwidth.
        Connection = new WizardFooterChoice(
            ConnectionName,
            [.. _shareOptions.Select(ShareLabel)])
        {
            SelectedIndex = Array.IndexOf(_shareOptions, saved),
            IsShown = false,
        };
        // Subscribed only after the initializer has set SelectedIndex, so choosing the saved share
        // does not write it back.
        Connection.PropertyChanged += OnConnectionChanged;

        // ReadFooter rewrites the label and the visibility on every read.
        Transfers = new WizardFooterAction(new RelayCommand(PauseOrResumeAll))
        {
            Label = PauseAllLabel,
            IsShown = false,
        };

        // Everything that can move the headline, the strip or the footer is watched — the runtime's
        // progress and tip, the two steps under it, and every row.
        setup.PropertyChanged += OnSomethingChanged;
        setup.Runtime.PropertyChanged += OnSomethingChanged;
        setup.Runtime.Activity.PropertyChanged += OnSomethingChanged;
        setup.Downloads.PropertyChanged += OnSomethingChanged;
        // Collection changes may arrive off the UI thread; OnRowsChanged reposts them to the
        // dispatcher before touching anything.
        setup.Downloads.Rows.CollectionChanged += OnRowsChanged;
        setup.Downloads.Parts.CollectionChanged += OnRowsChanged;

        // The tools' own transfer, for the download step's time-left estimate.
        _toolsAlongside = ToolsAlongside;
        setup.Downloads.Alongside = _toolsAlongside;

        // Read once here so the bound properties have values before Begin; until SetupBegun the
        // headline stays blank.
        WatchRows();
        Read();
    }

    /// <summary>The strip: the tools while they come with this install, then the model parts.</summary>
    public ReadOnlyObservableCollection<InstallPart> Parts => _partsView;

    /// <summary>
    /// Formatted with the invariant culture; callers pass only counts above zero.
    /// </summary>
    internal static string PartsNeedYou(int failed) =>
        failed == 1
            ? "1 part needs you"
            : $"{failed.ToString(System.Globalization.CultureInfo.InvariantCulture)} parts need you";

    [ObservableProperty]
    private bool _showsFolder;

    [ObservableProperty]
    private bool _showsStop;

    [ObservableProperty]
    private bool _tryAgainIsAccent;

    [ObservableProperty]
    private string? _forwardNote;

    [ObservableProperty]
    private bool _forwardIsAccent = true;

    [ObservableProperty]
    private string? _amountCaption;

    /// <summary>The mark the caption is lettered in: <see cref="MachineMark.None"/> while under way,
    /// <see cref="MachineMark.Good"/> when ready, <see cref="MachineMark.Error"/> when parts need the person.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AmountCaptionIsGood)), NotifyPropertyChangedFor(nameof(AmountCaptionIsError))]
    private MachineMark _amountCaptionMark;

    /// <summary>True when the caption is the answer itself.</summary>
    public bool AmountCaptionIsGood => AmountCaptionMark == MachineMark.Good;

    /// <summary>True when the caption says what needs doing.</summary>
    public bool AmountCaptionIsError => AmountCaptionMark == MachineMark.Error;

    [ObservableProperty]
    private string? _amount;

    [ObservableProperty]
    private string? _amountNote;

    [ObservableProperty]
    private string? _whenCaption;

    [ObservableProperty]
    private string? _when;

    [ObservableProperty]
    private bool _whenIsClock;

    public WizardFooterChoice Connection { get; }

    public WizardFooterAction Transfers { get; }

    /// <summary>
    /// Called when setup starts: notes whether the tools come with this install and reads again.
    /// </summary>
    internal void Begin()
    {
        // Read once at the start, so the tools keep their place in the strip after they finish
        // installing.
        _toolsComeWithThisInstall = !_setup.ToolsAreIn;
        WatchRows();
        Read();
    }

    public void Dispose()
    {
        _setup.PropertyChanged -= OnSomethingChanged;
        _setup.Runtime.PropertyChanged -= OnSomethingChanged;
        _setup.Runtime.Activity.PropertyChanged -= OnSomethingChanged;
        _setup.Downloads.PropertyChanged -= OnSomethingChanged;
        _setup.Downloads.Rows.CollectionChanged -= OnRowsChanged;
        _setup.Downloads.Parts.CollectionChanged -= OnRowsChanged;
        // Cleared only if the download step still holds this instance's callback, so a callback
        // set by someone else is left alone.
        if (ReferenceEquals(_setup.Downloads.Alongside, _toolsAlongside))
        {
            _setup.Downloads.Alongside = null;
        }

        foreach (var row in _watchedRows) { row.PropertyChanged -= OnSomethingChanged; }
        _watchedRows.Clear();

        Connection.PropertyChanged -= OnConnectionChanged;
    }

    /// <summary>
    /// The tools count as part of this install if they were missing at Begin, or if the runtime is
    /// installing, has failed or installed during this run, so a tools row that appears mid-run
    /// stays after it completes.
    /// </summary>
    private bool ToolsComeWithThisInstall =>
        _toolsComeWithThisInstall || _setup.Runtime.IsInstalling || _setup.Runtime.HasFailed || _setup.Runtime.InstalledThisRun;

    /// <summary>
    /// Any share outside the standard four, such as a saved 30, gets the generic percent wording.
    /// </summary>
    private static string ShareLabel(int percent) => percent switch
    {
        100 => "Whole connection",
        50 => "Half the connection",
        25 => "A quarter of it",
        10 => "A tenth of it",
        _ => $"{percent.ToString(System.Globalization.CultureInfo.InvariantCulture)}% of it",
    };

    private void OnConnectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ignores other properties and any index outside the options, such as -1 when nothing is
        // selected.
        if (e.PropertyName != nameof(WizardFooterChoice.SelectedIndex)
            || Connection.SelectedIndex < 0 || Connection.SelectedIndex >= _shareOptions.Length)
        {
            return;
        }

        _setup.Downloads.BandwidthPercent = _shareOptions[Connection.SelectedIndex];
    }

    /// <summary>
    /// The one tap that covers everything: pause what is in play (the runtime install and the
    /// model transfers); else resume what is held. The runtime's pause has a short in-between
    /// state, which still counts as in play (<see cref="RuntimeInstallStep.IsPausing"/>).
    /// </summary>
    private void PauseOrResumeAll()
    {
        var runtime = _setup.Runtime;
        var downloads = _setup.Downloads;

        // While anything is in motion, a tap only pauses, even if other work is already held.
        // IsPausing counts as in motion, so a second tap during the runtime's in-between state
        // does not resume it.
        if (runtime.CanPause || runtime.IsPausing || downloads.IsBusy)
        {
            if (runtime.CanPause)
            {
                runtime.Pause();
            }

            if (downloads.IsBusy)
            {
                downloads.PauseCommand.Execute(null);
            }

            return;
        }

        // Reached only when nothing is moving: the runtime and the transfers are each resumed if
        // they can be, independently of each other.
        if (runtime.IsPaused)
        {
            runtime.Resume();
        }

        if (downloads.CanResumeAll)
        {
            downloads.ResumeAllCommand.Execute(null);
        }
    }

    /// <summary>
    /// Every watched property, whatever its name, triggers a full rebuild.
    /// </summary>
    private void OnSomethingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Read();

    private void OnRowsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Reposts the same sender and arguments to the UI thread and handles them there.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Post(() => OnRowsChanged(sender, e));
            return;
        }

        WatchRows();
        Read();
    }

    /// <summary>
    /// Watches every row's state, so a row that fails or is held is read at once. Idempotent.
    /// </summary>
    private void WatchRows()
    {
        // Iterates a snapshot, so a change to Rows during the loop does not break the enumeration.
        foreach (var row in _setup.Downloads.Rows.ToArray())
        {
            if (_watchedRows.Add(row))
            {
                row.PropertyChanged += OnSomethingChanged;
            }
        }
    }

    private void Read()
    {
        // Change events raised on other threads are handled by posting the whole read to the
        // dispatcher.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Post(Read);
            return;
        }

        if (_reading)
        {
            return;
        }

        _reading = true;
        try
        {
            // Rows and parts are captured once, so all three readers see the same set.
            var rows = _setup.Downloads.Rows.ToArray();
            var comingHere = rows.Where(_setup.Downloads.ComesHere).ToArray();
            var parts = _setup.Downloads.PartsSnapshot();
            // The order matters: ReadHeading sets ShowsStop, which ReadFooter then reads for the
            // forward accent and note.
            ReadParts();
            ReadHeading(rows, parts, comingHere);
            ReadFooter(rows, parts);
        }
        finally
        {
            _reading = false;
        }
    }

    /// <summary>
    /// The strip: the tools are its first part while they come with this install, then the model parts.
    /// </summary>
    private void ReadParts()
    {
        var runtime = _setup.Runtime;
        var next = new List<InstallPart>();
        if (ToolsComeWithThisInstall)
        {
            _tools.Bytes = runtime.ExpectedBytes;
            // 100 once installed; the clamped bar while installing or paused (a bar of 130 shows
            // as 100); 0 otherwise, including after a failure.
            _tools.Percent = runtime.IsInstalled ? 100 : runtime.IsInstalling || runtime.IsPaused ? Math.Clamp(runtime.BarPercent, 0, 100) : 0;
            // Checked in priority order: installed beats failed, failed beats paused, paused beats
            // installing.
            _tools.State = runtime.IsInstalled
                ? InstallPartState.Done
                : runtime.HasFailed
                    ? InstallPartState.Failed
                    : runtime.IsPaused
                        ? InstallPartState.Paused
                        : runtime.IsInstalling
                            ? InstallPartState.Downloading
                            : InstallPartState.Waiting;
            _tools.Tip = runtime.Tip;
            next.Add(_tools);
        }

        // The model parts are read with the strip as it currently stands.
        next.AddRange(_setup.Downloads.ReadModelStripParts(_parts));

        DownloadManagerStep.ShareTheStrip(next);
        // The existing _parts collection is updated in place, so views bound to Parts keep the
        // same collection.
        DownloadManagerStep.SetTheStrip(_parts, next);
    }

    private void ReadHeading(DownloadArtifactRow[] rows, IDownloadListRow[] parts, DownloadArtifactRow[] comingHere)
    {
        // Before setup begins, the caption, amount, note and when line are all cleared.
        if (!_setup.SetupBegun)
        {
            Status(null, null, null);
            ShowsFolder = false;
            ShowsStop = false;
            return;
        }

        // The amount counts the tools' bytes in both the done and the total sides while they come
        // with this install.
        var (done, total) = Bytes(comingHere);
        var downloaded = ByteSize.DescribeHeadline(done + ToolsDone(), total + ToolsTotal());
        // The estimate is refreshed before TimeLeft is read.
        _setup.Downloads.EstimateTimeLeft();
        var reading = _setup.Downloads.TimeLeft;
        var leftAndDone = reading.Everything is { } left ? LeftAndDone(left) : null;
        var readyToUse = reading.ReadyToUse is { } soon ? ClockIn(soon) : null;
        var failed = parts.Count(part => part.IsFailed);
        var downloading = rows.Any(row => row.State == DownloadRowState.Downloading);

        // Once the transfers are under way, a failure that is a failed part is said by the parts.
        var failureIsParts = _setup.HasFailure && _setup.Stage >= PreparingStage.Unpacking && failed > 0;
        ShowsStop = _setup.HasFailure && !failureIsParts;
        ShowsFolder = false;

        // Try again is accented on a stop, except when the stop is for disk space.
        TryAgainIsAccent = ShowsStop && !_setup.IsStoppedForDisk;

        if (ShowsStop)
        {
            Status(HereSoFar, downloaded, null);
            return;
        }

        if (failed > 0)
        {
            // "The rest goes on." is shown only while some row is still downloading.
            Status(PartsNeedYou(failed), downloaded, downloading ? TheRestGoesOn : null, mark: MachineMark.Error);
            return;
        }

        if (_setup.IsPrepared)
        {
            // Everything counts as here only if at least one row comes here, every such row is
            // complete, the download step reports every expected model present, and the tools are
            // installed whenever they are part of this install.
            var allModelsPresent = comingHere.Length > 0
                && comingHere.All(row => row.IsComplete)
                && _setup.Downloads.AllExpectedModelsPresent
                && (!ToolsComeWithThisInstall || _setup.Runtime.IsInstalled);
            if (allModelsPresent)
            {
                ShowsFolder = _setup.DataRoot.SelectedPath is not null;
                // When complete, the amount shows the total alone instead of a done-of-total
                // figure.
                Status(EverythingIsHere, ByteSize.Describe(total + ToolsTotal()), null, mark: MachineMark.Good);
                return;
            }

            // Prepared but not complete: the note says the rest goes on while a row downloads, and
            // "Paused." when none downloads and one is paused.
            var someWaiting = !downloading && comingHere.Any(row => row.State == DownloadRowState.Paused);
            Status(ReadyToOpen, downloaded, downloading ? TheRestGoesOn : someWaiting ? "Paused." : null, mark: MachineMark.Good);
            return;
        }

        // Before Unpacking, a paused runtime with idle downloads reads as paused outright.
        if (_setup.Stage < PreparingStage.Unpacking && _setup.Runtime.IsPaused && !_setup.Downloads.IsBusy)
        {
            Status(ToolsPaused, downloaded, PicksUpNote);
            return;
        }

        // A paused runtime while downloads still move keeps showing progress, time left and the
        // ready-to-use clock.
        if (_setup.Stage < PreparingStage.Unpacking && _setup.Runtime.IsPaused)
        {
            Status(HereSoFar, downloaded, leftAndDone, readyToUse is null ? null : ReadyToUseAround, readyToUse, isClock: readyToUse is not null);
            return;
        }

        if (_setup.Stage < PreparingStage.Unpacking)
        {
            // Chooses installing or unpacking when the tools come with this install, and checking
            // when they were already there.
            var doing = ToolsComeWithThisInstall
                ? (_setup.Runtime.IsUnpacking ? UnpackingTheTools : InstallingTheTools)
                : CheckingTheTools;
            Status(doing, downloaded, leftAndDone, readyToUse is null ? null : ReadyToUseAround, readyToUse, isClock: readyToUse is not null);
            return;
        }

        // From Unpacking on, idle downloads with a paused row read as paused.
        if (!_setup.Downloads.IsBusy && comingHere.Any(row => row.State == DownloadRowState.Paused))
        {
            Status(ToolsPaused, downloaded, PicksUpNote);
            return;
        }

        Status(HereSoFar, downloaded, leftAndDone, readyToUse is null ? null : ReadyToUseAround, readyToUse, isClock: readyToUse is not null);
    }

    private void ReadFooter(DownloadArtifactRow[] rows, IDownloadListRow[] parts)
    {
        var downloads = _setup.Downloads;
        var begun = _setup.SetupBegun;
        var failed = rows.FirstOrDefault(row => row.State == DownloadRowState.Failed);

        // The first failed row takes the accent until setup is prepared.
        foreach (var row in rows)
        {
            // Every row is reset on each read, so at most one row, the first failed one, holds the
            // accent.
            row.TakesTheAccent = begun && !_setup.IsPrepared && ReferenceEquals(row, failed);
        }

        // Depends on ShowsStop, which ReadHeading has already set during this read.
        ForwardIsAccent = !ShowsStop && (failed is null || _setup.IsPrepared);

        var needing = parts.Where(part => part.IsFailed).ToArray();
            // Checked in order: no note before setup begins, once it is prepared or on a stop;
            // otherwise what failed parts need, then the generic wait sentences, or the resume
            // hint while everything is held and nothing moves.
            ForwardNote = !begun || _setup.IsPrepared || ShowsStop
                ? null
                : needing.Length > 0
                    ? WhatToDoFor(needing)
                    : _setup.HasFailure
                        ? OpensWhenModels
                        : _setup.Stage < PreparingStage.Unpacking
                            ? _setup.Runtime.IsPaused && !downloads.IsBusy
                                ? "Paused. Resume to continue."
                                : ToolsComeWithThisInstall ? OpensWhenToolsAndModels : OpensWhenModels
                            : downloads.BlockingTransfersAreHeld && !downloads.IsBusy
                                ? "Paused. Resume to continue."
                                : OpensWhenModels;

        Connection.IsShown = begun && downloads.ShowBandwidth;

        // One tap covers both ends (PauseOrResumeAll above): pause while anything is in motion,
        // resume while only held work is left — so the tap's own name says which of the two it is now.
        var anyPaused = rows.Any(row => row.State == DownloadRowState.Paused);
        var runtime = _setup.Runtime;
        var runtimeCanPause = runtime.CanPause;
        // Says "Pause all" while anything moves or the runtime is pausing, matching the branch
        // PauseOrResumeAll takes.
        Transfers.Label = downloads.IsBusy || runtimeCanPause || runtime.IsPausing ? PauseAllLabel : ResumeAllLabel;
        // Shown only when there is something to pause or something that can be resumed.
        Transfers.IsShown = begun && (downloads.IsBusy
            || runtimeCanPause || runtime.IsPausing || runtime.IsPaused || (anyPaused && downloads.CanResumeAll));
    }

    /// <summary>
    /// What the forward choice says has to come right first: the way on for a part that still has
    /// one, else the plain sentence to fetch again (<see cref="FetchAgainToGoOn"/>), in the plural
    /// where several parts need the person.
    /// </summary>
    private static string? WhatToDoFor(IDownloadListRow[] needing)
    {
        // A failed part that does not show fetch-again may have its own way on, so that part is
        // looked for first.
        var naming = Array.Find(needing, part => !part.ShowsFetchAgain);
        if (naming is null)
        {
            return needing.Length == 1 ? FetchAgainToGoOn : FetchAgainToGoOnMany;
        }

        // Uses the first file that failed and does not show fetch-again, else the part's first
        // file; when WayOnFor returns null, the fetch-again sentence is used instead.
        var wayOn = DownloadManagerStep.WayOnFor(naming.Files.FirstOrDefault(row => row.IsFailed && !row.ShowsFetchAgain)
            ?? naming.Files[0]);
        return wayOn ?? (needing.Length == 1 ? FetchAgainToGoOn : FetchAgainToGoOnMany);
    }

    /// <summary>"About an hour left, done around 14:30"; empty when the duration has no wording.</summary>
    private string LeftAndDone(double seconds)
    {
        // Returns an empty string when HonestDuration gives no wording; Status then turns that
        // empty note into null.
        var duration = HonestDuration.Describe(seconds);
        if (duration is null)
        {
            return string.Empty;
        }

        // Only the first letter is capitalised; the rest of the wording is kept as it is.
        return $"{char.ToUpperInvariant(duration[0])}{duration[1..]} left, done around {ClockIn(seconds)}";
    }

    /// <summary>
    /// Adds the seconds to the TimeProvider's local time and formats it as a 24-hour clock: 5400
    /// seconds at 13:00 gives "14:30". Whole days are left out (the clock reads the same), so an
    /// estimate past the calendar's end still gives a time.
    /// </summary>
    private string ClockIn(double seconds) =>
        _clock.GetLocalNow().AddSeconds(seconds % 86400)
            .ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero when the tools are not part of this install; a negative expected size also counts as
    /// zero.
    /// </summary>
    private long ToolsTotal() => ToolsComeWithThisInstall ? Math.Max(_setup.Runtime.ExpectedBytes, 0) : 0;

    /// <summary>
    /// The tools' transfer as a part of the time-left estimate; <c>null</c> while there is nothing
    /// of them to wait on or setup has not begun, and already complete once installed or unpacking.
    /// </summary>
    private DownloadTimeLeftPart? ToolsAlongside()
    {
        var runtime = _setup.Runtime;
        var expected = ToolsTotal();
        // Null when no tools bytes are expected or setup has not begun, so the estimate ignores
        // the tools.
        if (expected <= 0 || !_setup.SetupBegun)
        {
            return null;
        }

        // Clamped so an overshooting or negative transfer count stays within 0 to expected.
        var bytesDone = Math.Clamp(runtime.Activity.BytesTransferred, 0, expected);
        if (runtime.IsInstalled || runtime.IsUnpacking)
        {
            // Once installed or unpacking, done and total are equal, so no tools bytes are left to
            // wait on.
            return new DownloadTimeLeftPart(ToolsId, bytesDone, bytesDone, false, true);
        }

        return new DownloadTimeLeftPart(
            ToolsId, bytesDone, expected, runtime.IsInstalling && !runtime.IsStalled, true);
    }

    /// <summary>The bytes of the tools counted as done, from the runtime's bar.</summary>
    private long ToolsDone()
    {
        var expected = ToolsTotal();
        if (expected <= 0)
        {
            return 0;
        }

        if (_setup.Runtime.IsInstalled)
        {
            return expected;
        }

        var percent = _setup.Runtime.BarPercent;
        // A bar at or below zero counts as nothing done; otherwise it is scaled to bytes, so
        // 200,000,000 expected at 37.5% gives 75,000,000.
        return !(percent > 0) ? 0 : (long)Math.Round(expected * Math.Clamp(percent, 0, 100) / 100);
    }

    /// <summary>
    /// The bytes done and expected over the files that come here; files of unknown size are left out.
    /// </summary>
    private static (long Done, long Total) Bytes(DownloadArtifactRow[] comingHere)
    {
        long done = 0;
        long total = 0;
        foreach (var row in comingHere)
        {
            // Files of unknown or zero length are left out of both totals, so they never move the
            // amount.
            var expected = row.Artifact.ExpectedLength;
            if (expected <= 0)
            {
                continue;
            }

            total += expected;
            // A complete row counts its full length; otherwise its progress is clamped, so 1200
            // bytes done of an expected 1000 counts as 1000.
            done += row.IsComplete ? expected : Math.Clamp(row.BytesDone, 0L, expected);
        }

        return (done, total);
    }

    /// <summary>
    /// Sets the headline's caption, amount, note and the when line together.
    /// </summary>
    private void Status(string? caption, string? amount, string? amountNote, string? whenCaption = null, string? when = null, bool isClock = false, MachineMark mark = MachineMark.None)
    {
        // All seven values are set on every call, so nothing from an earlier headline lingers.
        AmountCaption = caption;
        AmountCaptionMark = mark;
        Amount = amount;
        AmountNote = string.IsNullOrEmpty(amountNote) ? null : amountNote;
        WhenCaption = whenCaption;
        When = when;
        WhenIsClock = isClock;
    }
}
