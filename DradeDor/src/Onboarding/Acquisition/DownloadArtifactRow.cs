/*
 * Keeps one artifact's place in the fetch list: its state, byte figures, status sentence and
 * time-left text, and the captions, figures, visibility flags and tooltip lines derived from them.
 * Callers move the row through states with the Mark and Begin methods and with progress reports to
 * Apply. The hook that runs when State changes then raises change notifications for every computed
 * member and refreshes both commands, which are installed after construction. The time left comes
 * either from the row's own measured rate, counted from the bytes present when downloading began,
 * or from one shared estimate passed in through ShowTimeLeft.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// One artifact in the acquisition list: the artifact's description is the row title, the
/// set-up name is the row's name, and the status is the row caption in plain, action-oriented words.
/// </summary>
public sealed partial class DownloadArtifactRow : ObservableObject, IDownloadListRow
{
    /// <summary>
    /// Read when downloading begins and again on each estimate, so the elapsed time is measured
    /// against the injected clock.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Called on every read of the background caption and note and never cached, so a later answer
    /// shows up on rows already on screen.
    /// </summary>
    private readonly Func<bool?> _marksPictures;
    /// <summary>
    /// Stays null until BeginDownloading runs, and EstimateEtaSeconds gives no estimate while it is
    /// null.
    /// </summary>
    private DateTimeOffset? _startedUtc;
    /// <summary>
    /// The bytes already present when measuring began. SeedStaged sets it and BeginDownloading
    /// resets it to BytesDone, so resumed bytes never count toward the measured rate.
    /// </summary>
    private long _baselineBytes;

    /// <summary>
    /// Any change of value runs OnStateChanged, which re-notifies every property computed from
    /// State.
    /// </summary>
    [ObservableProperty]
    private DownloadRowState _state;

    [ObservableProperty]
    private double _percent;

    /// <summary>
    /// A change raises Figure, which shows these bytes while the row is downloading or paused.
    /// </summary>
    [ObservableProperty]
    private long _bytesDone;

    /// <summary>
    /// A change raises Caption and Tip, because both read this text.
    /// </summary>
    [ObservableProperty]
    private string? _statusText;

    /// <summary>
    /// A change raises Tip, because the tooltip's downloading line appends this text.
    /// </summary>
    [ObservableProperty]
    private string? _etaText;

    [ObservableProperty]
    private bool _takesTheAccent;

    /// <summary>
    /// A plain field rather than a generated property, so SetDestinationPath raises its
    /// notifications by hand.
    /// </summary>
    private string? _destinationPath;

    /// <summary>The label of the inline retry.</summary>
    public const string FetchAgainLabel = "Fetch again";

    /// <summary>The hint a failed row appends to its reason to point at the retry.</summary>
    public const string FetchAgainWayOn = "Choose " + FetchAgainLabel + ".";

    /// <summary>
    /// The period-less forms are captions. NewerCopyNeeded, which ends in a period, is the status
    /// sentence for the same case.
    /// </summary>
    public const string PausedCaption = "Paused";
    public const string OnTheRentedMachineCaption = "Loads on the rented GPU, not here";
    public const string IncludedCaption = "Included with Calletec";
    public const string NewerCopyNeeded = "A newer copy is needed.";
    public const string NewerCopyCaption = "A newer copy is needed";

    /// <summary>
    /// Backed by a hand-written setter so that a change also refreshes ShowStartNow and the start
    /// command.
    /// </summary>
    private bool _isStarting;
    /// <summary>
    /// Non-null only while reconnecting. Caption prefers it over the status on a downloading row,
    /// and Apply, BeginDownloading and any move to a state other than Downloading clear it.
    /// </summary>
    private string? _reconnecting;
    /// <summary>
    /// Kept apart from StatusText so the caption shows the bare reason, without the appended way-on
    /// text.
    /// </summary>
    private string? _failureReason;
    /// <summary>
    /// TipStatusLine only checks whether this is set; the tooltip appends FetchAgainWayOn rather
    /// than this text.
    /// </summary>
    private string? _failureWayOn;

    /// <summary>The status a blocked row reads.</summary>
    internal const string BlockedStatus = "Waiting for an approved source.";

    /// <summary>
    /// Creates the row for <paramref name="artifact"/>, starting in <paramref name="initialState"/>
    /// with no progress yet.
    /// </summary>
    /// <param name="artifact">The artifact this row reports for.</param>
    /// <param name="initialState">The state the row opens in before any work begins.</param>
    /// <param name="time">The clock the time-left estimate measures against.</param>
    /// <param name="marksPictures">
    /// Whether this setup marks pictures (true/false/unknown), or <see langword="null"/> when the
    /// row does not read it; then it is treated as unknown.
    /// </param>
    public DownloadArtifactRow(ModelArtifactDescriptor artifact, DownloadRowState initialState, TimeProvider time, Func<bool?>? marksPictures = null)
    {
        // Both checks run before any field is assigned, so a rejected call leaves nothing
        // half-built.
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(time);

        Artifact = artifact;
        _time = time;
        // Falling back to NotKnown means _marksPictures is never null and can be called without a
        // check.
        _marksPictures = marksPictures ?? NotKnown;
        // Assigning the field directly skips the generated setter, so OnStateChanged does not run
        // during construction.
        _state = initialState;
        // Pending, Downloading, Paused, Failed and Done start with a null status. See
        // InitialStatus.
        StatusText = InitialStatus(initialState);
    }

    /// <summary>The exact artifact this row reports for.</summary>
    public ModelArtifactDescriptor Artifact { get; }

    /// <summary>This row's own file list: itself, exactly once.</summary>
    IReadOnlyList<DownloadArtifactRow> IDownloadListRow.Files => [this];

    /// <summary>The path the verified file was moved to, once it is known.</summary>
    public string? DestinationPath => _destinationPath;

    /// <inheritdoc cref="IDownloadListRow.DestinationPathDisplay"/>
    public string? DestinationPathDisplay => string.IsNullOrEmpty(_destinationPath) ? null : PathDisplay.Compact(_destinationPath);

    /// <summary>Sets the destination path; setting the same path again notifies nothing.</summary>
    internal void SetDestinationPath(string? path)
    {
        // SetProperty returns false when the value is equal, so setting the same path again raises
        // nothing else; the display form and the tooltip both derive from the path.
        if (!SetProperty(ref _destinationPath, path, nameof(DestinationPath))) return;
        OnPropertyChanged(nameof(DestinationPathDisplay));
        OnPropertyChanged(nameof(Tip));
    }

    /// <summary>A stable identity for the row (the artifact id), so tests can find a row by artifact.</summary>
    public string Id => Artifact.Id;

    /// <summary>The row's title: the artifact's description.</summary>
    public string Title => Artifact.Description;

    /// <inheritdoc cref="IDownloadListRow.Name"/>
    public string Name => SetupPartNames.For(Artifact);

    /// <summary>
    /// The row's plain status caption — what the file is doing (or has done) — in plain
    /// action-oriented words, or <see langword="null"/> when the row has nothing to add.
    /// </summary>
    public string? Caption
    {
        // The first matching arm wins. A failed row with reason "Disk full." and way-on "Try
        // later." shows "Disk full." while StatusText holds both. The background arm is reached
        // only by rows no earlier arm matched, such as a plain pending, a downloading or a
        // checking row.
        get => State switch
        {
            DownloadRowState.Failed => _failureReason ?? StatusText,
            DownloadRowState.Downloading when _reconnecting is not null => _reconnecting,
            DownloadRowState.Blocked or DownloadRowState.VendoredMissing => StatusText,
            DownloadRowState.Paused => PausedCaption,
            DownloadRowState.OnTheRentedMachine => OnTheRentedMachineCaption,
            DownloadRowState.Vendored => IncludedCaption,
            DownloadRowState.Pending when NeedsNewerCopy => NewerCopyCaption,
            _ when Artifact.StagedInBackground && !IsComplete => BackgroundCaption,
            _ => null,
        };
    }

    /// <summary>
    /// The caption of a part fetched in the background; read live on every render, so a later
    /// answer to "does this setup mark pictures?" shows up on rows already on screen.
    /// </summary>
    private string BackgroundCaption => SetupPartNames.IsOnlyForMarkedPictures(Artifact)
        ? SetupPartNames.MarkedPicturesCaption(_marksPictures())
        : "For your first picture";

    /// <summary>True when the caption reports an error.</summary>
    public bool CaptionIsError => State is DownloadRowState.Failed or DownloadRowState.VendoredMissing;

    /// <inheritdoc cref="IDownloadListRow.Figure"/>
    public string Figure
    {
        get
        {
            // A file that loads on the rented machine shows no figure at all.
            if (State is DownloadRowState.OnTheRentedMachine) return string.Empty;
            // The done-of-total pair needs a known positive length and either an active download
            // or a paused row with some bytes. Any other row shows the expected size alone.
            if (Artifact.ExpectedLength is { } total and > 0 && (State is DownloadRowState.Downloading || State is DownloadRowState.Paused && BytesDone > 0))
            {
                return ByteSize.DescribePair(BytesDone, total);
            }

            return SizeText;
        }
    }

    /// <inheritdoc cref="IDownloadListRow.ShowsFigure"/>
    public bool ShowsFigure => State is not DownloadRowState.OnTheRentedMachine && !ShowsFetchAgain;
    /// <inheritdoc cref="IDownloadListRow.ShowsBar"/>
    public bool ShowsBar => ShowProgress && !IsComplete && State is not (DownloadRowState.Failed or DownloadRowState.Blocked or DownloadRowState.VendoredMissing);
    /// <inheritdoc cref="IDownloadListRow.IsLive"/>
    public bool IsLive => State == DownloadRowState.Downloading;
    /// <inheritdoc cref="IDownloadListRow.IsHere"/>
    public bool IsHere => IsComplete;

    /// <inheritdoc cref="IDownloadListRow.IsFailed"/>
    /// <remarks>A paused row is not failed.</remarks>
    public bool IsFailed => State is DownloadRowState.Failed or DownloadRowState.Blocked or DownloadRowState.VendoredMissing;
    /// <inheritdoc cref="IDownloadListRow.IsWaiting"/>
    public bool IsWaiting => State != DownloadRowState.OnTheRentedMachine && !IsLive && !IsHere && !IsFailed;

    /// <inheritdoc cref="IDownloadListRow.ShowsFetchAgain"/>
    public bool ShowsFetchAgain => State is DownloadRowState.Failed && IsDownloadable;

    /// <inheritdoc cref="IDownloadListRow.ShowsResume"/>
    public bool ShowsResume => State is DownloadRowState.Paused && IsDownloadable;

    /// <summary>The estimated seconds until a download finishes, or <c>null</c> when not downloading/unknown.</summary>
    public double? EtaSeconds { get; private set; }

    /// <summary>
    /// When <see langword="true"/>, this row's <see cref="EtaText"/> is not written by
    /// <see cref="Apply"/>: one shared time estimate is shown instead, set through
    /// <see cref="ShowTimeLeft"/>.
    /// </summary>
    internal bool TimeLeftIsShared { get; set; }

    /// <summary><c>true</c> while the last progress delivery reported that no bytes are moving.</summary>
    internal bool IsStalled { get; private set; }

    /// <summary>
    /// Set where the catalog names a newer version of the file; cleared once the row leaves the
    /// pending, downloading and paused states.
    /// </summary>
    public bool NeedsNewerCopy { get; private set; }

    /// <summary>True when the row waits on the owner: pending, failed, blocked or missing.</summary>
    public bool NeedsTheOwner => State is DownloadRowState.Pending or DownloadRowState.Failed or DownloadRowState.Blocked or DownloadRowState.VendoredMissing;

    /// <summary>True when the row waits on the owner because something went wrong.</summary>
    public bool NeedsTheOwnerIsError => State is DownloadRowState.Failed or DownloadRowState.Blocked or DownloadRowState.VendoredMissing;

    /// <summary>True for a pending or paused row.</summary>
    public bool MarksWaiting => State is DownloadRowState.Pending or DownloadRowState.Paused;

    /// <summary>
    /// Shows the shared time-left estimate on a downloading row whose own estimate is not shown.
    /// </summary>
    internal void ShowTimeLeft(double? seconds)
    {
        // Ignored unless the row opted into the shared estimate and is downloading, so a shared
        // estimate never lands on a paused or finished row.
        if (!TimeLeftIsShared || State != DownloadRowState.Downloading) return;
        // The text is built before the comparison, so an unchanged estimate raises no
        // notifications.
        string honest = HonestDuration.Describe(seconds);
        if (EtaSeconds == seconds && string.Equals(EtaText, honest, StringComparison.Ordinal)) return;
        EtaSeconds = seconds;
        EtaText = honest;
        OnPropertyChanged(nameof(Tip));
    }

    /// <summary>Marks that a newer copy of the file is needed, unless the row is already moving.</summary>
    internal void MarkNeedsNewerCopy()
    {
        // A row that is already downloading, or whose start press was accepted, keeps its state
        // and is not pulled back to pending.
        if (State == DownloadRowState.Downloading || IsStarting) return;
        NeedsNewerCopy = true;
        // The flag is set before the state change. OnStateChanged clears it only for states
        // outside pending, downloading and paused, so moving to Pending keeps it.
        State = DownloadRowState.Pending;
        StatusText = NewerCopyNeeded;
        // NeedsNewerCopy is a plain property, so it is raised here. Caption is raised again
        // because a row already pending sees no state change and so no hook.
        OnPropertyChanged(nameof(NeedsNewerCopy));
        OnPropertyChanged(nameof(Caption));
    }

    /// <summary>The row's tooltip: its status line, what the part does, and any background note.</summary>
    public SetupTip Tip
    {
        get
        {
            // Built fresh on every read from the current state, so only the change notifications
            // decide when a view refreshes it.
            var lines = new List<string>();
            if (TipStatusLine is { } status) lines.Add(status);
            string whatItDoes = SetupPartNames.WhatItDoes(Artifact);
            // The description of what the part does is skipped when it exactly matches the status
            // line, so the tooltip never repeats a sentence.
            if (whatItDoes.Length > 0 && !lines.Contains(whatItDoes, StringComparer.Ordinal)) lines.Add(whatItDoes);
            if (BackgroundNote is { } note) lines.Add(note);
            // Falls back to the name plus a period, so the tooltip always has at least one line.
            if (lines.Count == 0) lines.Add(Name + ".");
            return new SetupTip(Name, lines, null);
        }
    }

    /// <summary>The tooltip's status line, composed from the row's current state.</summary>
    internal string? TipStatusLine
    {
        get
        {
            // A downloading row gets its status plus the time left. Only the first character of
            // the estimate is capitalized, so an estimate reading "two minutes" adds " Two minutes
            // left.".
            if (State == DownloadRowState.Downloading && StatusText is { } status)
            {
                if (EtaText is not { } eta) return status;
                return $"{status} {char.ToUpperInvariant(eta[0])}{eta.Substring(1)} left.";
            }

            // Rebuilt from the bare reason and the fixed retry hint. This needs a downloadable
            // row, which shows the retry, and a failure that was given way-on text.
            if (State == DownloadRowState.Failed && ShowsFetchAgain && _failureReason is { } reason && _failureWayOn is not null)
            {
                return reason + " " + FetchAgainWayOn;
            }

            // Every other row reads its status as it stands; a rented-machine row reads its
            // caption with a period.
            return State != DownloadRowState.OnTheRentedMachine ? StatusText : OnTheRentedMachineCaption + ".";
        }
    }

    /// <summary>The file's expected size in plain words.</summary>
    public string? SizeText => ByteSize.Describe(Artifact.ExpectedLength);

    /// <inheritdoc cref="IDownloadListRow.IsDownloadable"/>
    public bool IsDownloadable => Artifact.IsDownloadable;

    /// <inheritdoc cref="IDownloadListRow.ShowProgress"/>
    public bool ShowProgress => IsDownloadable && State is not DownloadRowState.OnTheRentedMachine;

    /// <inheritdoc cref="IDownloadListRow.IsComplete"/>
    public bool IsComplete => State is DownloadRowState.Done or DownloadRowState.Vendored;

    /// <summary>
    /// The note a part fetched in the background adds to its tooltip until it is complete,
    /// <see langword="null"/> otherwise.
    /// </summary>
    public string? BackgroundNote => Artifact.StagedInBackground && !IsComplete && State is not DownloadRowState.OnTheRentedMachine
        ? SetupPartNames.IsOnlyForMarkedPictures(Artifact)
            ? SetupPartNames.MarkedPicturesNote(_marksPictures(), false)
            : "This one is not needed until your first picture, so nothing waits for it."
        : null;

    // The reader used when the caller supplies none: the answer is unknown.
    private static bool? NotKnown() => null;

    /// <summary>True when this row can be started now: downloadable and pending, paused or failed.</summary>
    public bool CanStartNow => IsDownloadable && State is DownloadRowState.Pending or DownloadRowState.Paused or DownloadRowState.Failed;

    /// <summary>
    /// True between an accepted Start-now press (<see cref="BeginStarting"/>) and
    /// <see cref="ClearStarting"/>, or until the row moves to a state it cannot be started from.
    /// </summary>
    public bool IsStarting
    {
        get => _isStarting;
        private set
        {
            // SetProperty raises IsStarting itself and returns false when the value is unchanged,
            // which skips the extra refresh.
            if (!SetProperty(ref _isStarting, value)) return;
            OnPropertyChanged(nameof(ShowStartNow));
            // Null-conditional, because the start command may not be attached yet when the flag
            // changes.
            StartNowCommand?.NotifyCanExecuteChanged();
        }
    }

    /// <summary>True while this row's own Start-now button stays shown.</summary>
    public bool ShowStartNow => CanStartNow || IsStarting;

    /// <summary>This row's own injected Start-now command.</summary>
    public IRelayCommand? StartNowCommand { get; private set; }

    /// <summary>The Start-now button's words for the row's current state.</summary>
    public string StartNowLabel => StartNowLabelFor(State);

    /// <summary>The button's own words for a given row state; <see cref="StartNowLabel"/> delegates here.</summary>
    internal static string StartNowLabelFor(DownloadRowState state) => state switch
    {
        DownloadRowState.Paused => "Resume",
        _ => "Start now",
    };

    /// <summary>Installs this row's own <see cref="StartNowCommand"/>.</summary>
    internal void AttachStartCommand(IRelayCommand command)
    {
        // Raising the property lets buttons that were bound before the command existed pick it up.
        ArgumentNullException.ThrowIfNull(command);
        StartNowCommand = command;
        OnPropertyChanged(nameof(StartNowCommand));
    }

    /// <summary>True on a downloading row only.</summary>
    public bool CanPauseNow => State == DownloadRowState.Downloading;

    /// <summary>This row's own injected pause command.</summary>
    public IRelayCommand? PauseNowCommand { get; private set; }

    /// <summary>Installs this row's own <see cref="PauseNowCommand"/>.</summary>
    internal void AttachPauseCommand(IRelayCommand command)
    {
        // Same as the start command: the notification lets a bound pause button receive the
        // command late.
        ArgumentNullException.ThrowIfNull(command);
        PauseNowCommand = command;
        OnPropertyChanged(nameof(PauseNowCommand));
    }

    /// <summary>
    /// Seeds a row with the partial bytes already on disk from an earlier session: shows the
    /// figure and marks the row paused unless the whole file is already there.
    /// </summary>
    /// <param name="stagedBytes">Partial bytes already on disk from an interrupted earlier session.</param>
    public void SeedStaged(long stagedBytes)
    {
        // A row that cannot be downloaded, or has no known length, is never seeded.
        long total = Artifact.ExpectedLength;
        if (!IsDownloadable || total <= 0 || stagedBytes <= 0) return;
        // Staged bytes are capped at the expected length. For example, 1,500 staged bytes of a
        // 1,000-byte file give 1,000 bytes and 100 percent.
        _baselineBytes = Math.Min(stagedBytes, total);
        BytesDone = _baselineBytes;
        // A ratio of 250 staged bytes to 1,000 expected gives 25 percent.
        Percent = Math.Clamp(100.0 * _baselineBytes / total, 0, 100);
        // A file that is already whole keeps its current state; seeding never marks it done or
        // paused.
        if (_baselineBytes >= total) return;
        // The state changes first, running the hook, and then the resume sentence replaces
        // whatever status was there.
        State = DownloadRowState.Paused;
        StatusText = $"Resumes from {ByteSize.Describe(_baselineBytes)} of {ByteSize.Describe(total)}.";
    }

    /// <summary>Marks that a Start-now press was accepted.</summary>
    internal void BeginStarting()
    {
        // The setter raises ShowStartNow and makes the start command query CanExecute again.
        IsStarting = true;
    }

    /// <summary>Clears <see cref="IsStarting"/> back to <c>false</c>.</summary>
    internal void ClearStarting()
    {
        IsStarting = false;
    }

    /// <summary>Marks the download started (the row moves to <see cref="DownloadRowState.Downloading"/>).</summary>
    public void BeginDownloading()
    {
        // Cleared explicitly even though the state hook would also clear it, because the hook only
        // runs when State actually changes.
        IsStarting = false;
        State = DownloadRowState.Downloading;
        // The start time and the byte baseline define the window that EstimateEtaSeconds measures.
        // With 400 bytes seeded, 500 reported 10 seconds later means 100 bytes moved, or 10 bytes
        // per second.
        _startedUtc = _time.GetUtcNow();
        _baselineBytes = BytesDone;
        IsStalled = false;
        EtaSeconds = null;
        EtaText = null;
        // The state hook keeps the reconnect caption for Downloading, so it is dropped here.
        // Caption is raised by hand because the row may already have been downloading.
        _reconnecting = null;
        StatusText = "Downloading.";
        OnPropertyChanged(nameof(Caption));
    }

    /// <summary>
    /// Apply one job-progress update: the status line, percent, bytes, and an honest
    /// estimated time left when a rate is measurable.
    /// </summary>
    public void Apply(JobProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // Finished rows ignore late reports, so a stray delivery cannot pull them back into
        // downloading.
        if (State is DownloadRowState.Done or DownloadRowState.Vendored) return;

        // The report's total is used when it is positive, otherwise the artifact's expected
        // length; with neither, the update is dropped entirely.
        long total = progress.BytesTotal <= 0
            ? Artifact.ExpectedLength
            : progress.BytesTotal;
        if (total <= 0) return;

        // Reported bytes are trusted whenever the report carries a total or any transferred bytes.
        // Otherwise they come from the percent: 37.5 percent of 800 gives 300.
        BytesDone = progress.BytesTotal > 0 || progress.BytesTransferred > 0
            ? progress.BytesTransferred
            : (long)Math.Round(Math.Clamp(progress.Percent, 0, 100) / 100.0 * total);
        // The percent is recomputed from the bytes rather than taken from the report; 900 bytes of
        // 600 clamps to 100.
        Percent = Math.Clamp(100.0 * BytesDone / total, 0, 100);
        // Any delivery forces Downloading, even from Paused or Failed; the state hook runs only
        // when this changes the value.
        State = DownloadRowState.Downloading;
        // The first delivery after a reconnect ends it. Caption is raised by hand because the
        // field is not observable.
        if (_reconnecting is not null)
        {
            _reconnecting = null;
            OnPropertyChanged(nameof(Caption));
        }
        IsStalled = progress.Stalled;
        if (progress.Stalled)
        {
            // No bytes moved since the last delivery: keep the caption alive and drop any
            // previously measured estimate rather than leaving a meaningless countdown on screen.
            EtaSeconds = null;
            EtaText = null;
            StatusText = $"No bytes moving. {ByteSize.Describe(BytesDone)} of {ByteSize.Describe(total)}.";
            return;
        }
        // The rate is shown only when it is positive, and the cast drops any fractional bytes per
        // second.
        StatusText = progress.BytesPerSecond is > 0
            ? $"{ByteSize.Describe(BytesDone)} of {ByteSize.Describe(total)}, {ByteSize.Describe((long)progress.BytesPerSecond.Value)}/s."
            : $"{ByteSize.Describe(BytesDone)} of {ByteSize.Describe(total)}.";
        // When the estimate is shared, the row leaves EtaText to ShowTimeLeft and stops here.
        if (TimeLeftIsShared) return;
        // An estimate in the report wins; otherwise the row measures its own from the baseline
        // window.
        double? eta = progress.EtaSeconds.HasValue ? progress.EtaSeconds.Value : EstimateEtaSeconds(total);
        EtaSeconds = eta;
        EtaText = HonestDuration.Describe(EtaSeconds);
    }

    /// <summary>Marks the download complete (the status line reads "Ready.").</summary>
    public void MarkDone()
    {
        IsStalled = false;
        // Cleared and raised here before the state change, since the plain property has no
        // notification of its own.
        NeedsNewerCopy = false;
        OnPropertyChanged(nameof(NeedsNewerCopy));
        State = DownloadRowState.Done;
        Percent = 100;
        // Takes the expected length when it is known, so the figure reads as full; otherwise it
        // keeps the bytes last counted.
        BytesDone = Artifact.ExpectedLength > 0 ? Artifact.ExpectedLength : BytesDone;
        EtaSeconds = null;
        EtaText = null;
        // Files that block setup get the longer ready sentence.
        StatusText = Artifact.BlocksSetup ? "Required for training: ready." : "Ready.";
    }

    /// <summary>
    /// Marks the row as reconnecting: <paramref name="line"/> becomes the status and
    /// <paramref name="caption"/> the caption until the next progress delivery.
    /// </summary>
    /// <param name="line">The exact status sentence; required.</param>
    /// <param name="caption">The caption shown while reconnecting; required.</param>
    public void MarkReconnecting(string line, string caption)
    {
        // Both arguments are checked before anything changes, so null, empty or blank text leaves
        // the row untouched.
        ArgumentException.ThrowIfNullOrWhiteSpace(line);
        ArgumentException.ThrowIfNullOrWhiteSpace(caption);
        IsStarting = false;
        State = DownloadRowState.Downloading;
        EtaSeconds = null;
        EtaText = null;
        // Caption is raised by hand below, because State may already have been Downloading and the
        // field itself is not observable.
        _reconnecting = caption;
        StatusText = line;
        OnPropertyChanged(nameof(Caption));
    }

    internal bool IsReconnecting => _reconnecting is not null;

    /// <summary>
    /// Marks the download paused, with the byte figures when the size is known and an optional
    /// reason, and no countdown.
    /// </summary>
    public void MarkPaused(string? reason = null)
    {
        // Cleared explicitly, because the state hook keeps IsStarting for a paused row.
        IsStarting = false;
        State = DownloadRowState.Paused;
        EtaSeconds = null;
        EtaText = null;
        if (Artifact.ExpectedLength is { } total and > 0)
        {
            // A null reason leaves a trailing space, which TrimEnd removes. "Paused at X of Y.
            // Network lost." has a reason; without one it ends at "of Y.".
            string figures = $"Paused at {ByteSize.Describe(BytesDone)} of {ByteSize.Describe(total)}. {reason}";
            StatusText = figures.TrimEnd();
            return;
        }
        // With no known length there are no figures, so the reason or a plain "Paused." is shown.
        StatusText = reason ?? "Paused.";
    }

    /// <summary>
    /// Marks the download failed. <paramref name="reason"/> is the row's caption as given;
    /// <paramref name="wayOn"/>, when given, is appended after a single space in the status.
    /// </summary>
    public void MarkFailed(string reason, string? wayOn = null)
    {
        // The hook keeps IsStarting for a failed row, so it is cleared here explicitly.
        IsStarting = false;
        // The reason is stored before the state change, so the Caption notification raised by the
        // hook already reads the new reason.
        _failureReason = reason;
        _failureWayOn = wayOn;
        State = DownloadRowState.Failed;
        EtaSeconds = null;
        EtaText = null;
        // For example, a reason "Download stopped." with way-on "Check the connection." gives
        // "Download stopped. Check the connection.".
        StatusText = wayOn is null ? reason : $"{reason} {wayOn}";
    }

    /// <summary>
    /// The honest ETA: the rest of the file at the throughput measured since this row's own
    /// measuring baseline (the bytes already there when <see cref="BeginDownloading"/> ran).
    /// </summary>
    private double? EstimateEtaSeconds(long total)
    {
        // There is no estimate until BeginDownloading has recorded a start time.
        if (_startedUtc is not { } start) return null;
        double elapsed = (_time.GetUtcNow() - start).TotalSeconds;
        long moved = BytesDone - _baselineBytes;
        // Both guards return null rather than dividing by zero or by a negative amount.
        if (elapsed <= 0) return null;
        if (moved <= 0) return null;
        double rate = moved / elapsed;
        // Worked case: baseline 200, done 500, 30 seconds elapsed gives 10 bytes per second; with
        // a total of 1,000, the remaining 500 take 50 seconds.
        return (total - BytesDone) / rate;
    }

    /// <summary>Marks the row as queued/pending, unless it is already downloading or starting.</summary>
    public void MarkPending()
    {
        // This uses the same guard as MarkNeedsNewerCopy. A null status lets Caption fall through
        // to the newer-copy, background or empty arms.
        if (State == DownloadRowState.Downloading || IsStarting) return;
        State = DownloadRowState.Pending;
        StatusText = null;
    }

    /// <summary>Puts the row back to pending whatever its state.</summary>
    internal void ResetPending()
    {
        // Unlike MarkPending, this applies whatever the current state. IsStarting is cleared
        // explicitly because the hook keeps it for a pending row.
        IsStarting = false;
        State = DownloadRowState.Pending;
        StatusText = null;
    }

    /// <summary>Marks this setup file as loading on the rented GPU, not here.</summary>
    public void MarkOnTheRentedMachine()
    {
        State = DownloadRowState.OnTheRentedMachine;
        EtaSeconds = null;
        EtaText = null;
        // Percent and bytes are zeroed; the figure for this state is empty anyway.
        Percent = 0;
        BytesDone = 0;
        StatusText = "Loaded on the rented machine, not here.";
    }

    /// <summary>Marks this setup file done because the installation already has it.</summary>
    public void MarkVendored()
    {
        // Vendored counts as complete, so later calls to Apply are ignored; the percent and byte
        // figures are left as they were.
        State = DownloadRowState.Vendored;
        EtaText = null;
        StatusText = "Included with Calletec.";
    }

    /// <summary>Marks this setup file, which the installation should include, as missing.</summary>
    public void MarkVendoredMissing()
    {
        // VendoredMissing counts as failed with an error caption, and Caption shows this status
        // sentence.
        State = DownloadRowState.VendoredMissing;
        EtaText = null;
        Percent = 0;
        StatusText = "Not found where Calletec keeps it.";
    }

    /// <summary>
    /// Only the constructor uses this. States without a case, including Pending, Downloading,
    /// Paused, Failed and Done, start with no status.
    /// </summary>
    private static string? InitialStatus(DownloadRowState state) => state switch
    {
        DownloadRowState.Blocked => BlockedStatus,
        DownloadRowState.Vendored => "Included with Calletec.",
        DownloadRowState.VendoredMissing => "Not found where Calletec keeps it.",
        DownloadRowState.Checking => "Checking what is already here.",
        DownloadRowState.OnTheRentedMachine => "Loaded on the rented machine, not here.",
        _ => null,
    };

    /// <summary>
    /// Runs only after the generated setter stores a different value, never on an equal assignment
    /// and never from the constructor's direct field write.
    /// </summary>
    partial void OnStateChanged(DownloadRowState value)
    {
        // A reconnect caption only has meaning while downloading, so any other state drops it.
        if (value != DownloadRowState.Downloading) _reconnecting = null;
        // A blocked row always reads BlockedStatus, whichever caller moved it there. Setting
        // StatusText here also raises Caption and Tip.
        if (value == DownloadRowState.Blocked)
        {
            StatusText = BlockedStatus;
            EtaSeconds = null;
            EtaText = null;
        }
        // An accepted start press survives only the states a row can be started from; moving to
        // Downloading or Done, for example, ends it.
        if (_isStarting && value is not (DownloadRowState.Pending or DownloadRowState.Paused or DownloadRowState.Failed))
        {
            IsStarting = false;
        }
        // The need for a newer copy survives only pending, downloading and paused.
        if (value is not (DownloadRowState.Pending or DownloadRowState.Downloading or DownloadRowState.Paused) && NeedsNewerCopy)
        {
            NeedsNewerCopy = false;
            OnPropertyChanged(nameof(NeedsNewerCopy));
        }
        // These members are computed from State rather than stored, so each one is raised here and
        // both commands query CanExecute again.
        OnPropertyChanged(nameof(IsComplete));
        OnPropertyChanged(nameof(ShowProgress));
        OnPropertyChanged(nameof(BackgroundNote));
        OnPropertyChanged(nameof(Caption));
        OnPropertyChanged(nameof(NeedsTheOwner));
        OnPropertyChanged(nameof(NeedsTheOwnerIsError));
        OnPropertyChanged(nameof(MarksWaiting));
        OnPropertyChanged(nameof(CaptionIsError));
        OnPropertyChanged(nameof(Figure));
        OnPropertyChanged(nameof(ShowsFigure));
        OnPropertyChanged(nameof(ShowsBar));
        OnPropertyChanged(nameof(IsLive));
        OnPropertyChanged(nameof(IsHere));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(ShowsFetchAgain));
        OnPropertyChanged(nameof(ShowsResume));
        OnPropertyChanged(nameof(Tip));
        OnPropertyChanged(nameof(CanStartNow));
        OnPropertyChanged(nameof(ShowStartNow));
        OnPropertyChanged(nameof(CanPauseNow));
        OnPropertyChanged(nameof(StartNowLabel));
        StartNowCommand?.NotifyCanExecuteChanged();
        PauseNowCommand?.NotifyCanExecuteChanged();
    }

    partial void OnBytesDoneChanged(long value)
    {
        // Figure shows BytesDone while the row is downloading or paused.
        OnPropertyChanged(nameof(Figure));
    }

    partial void OnStatusTextChanged(string? value)
    {
        // Caption falls back to StatusText in several arms, and the tooltip's status line reads
        // it.
        OnPropertyChanged(nameof(Caption));
        OnPropertyChanged(nameof(Tip));
    }

    partial void OnEtaTextChanged(string? value)
    {
        // The tooltip's downloading line appends the time left.
        OnPropertyChanged(nameof(Tip));
    }
}
