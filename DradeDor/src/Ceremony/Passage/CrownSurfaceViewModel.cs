/*
 * Holds the state behind the screen shown when a likeness finishes training, and turns calls from
 * the workflow into bindable properties and events. RecordCrown starts the ceremony: it asks the
 * likeness for its result and keeps the newest one or two checkpoints. The first-scene methods
 * then settle the picture slot: BeginFirstScene, followed by ShowFirstScene, FirstSceneUnavailable
 * or EndFirstSceneWithoutImage. After that, the compare partials sample and vote between the two
 * checkpoints. Every setter that changes a base field also raises the computed properties and
 * command states that read it, so a new derived property must be added to those raise lists.
 * ClearForNewRun returns every field to its starting state before the next run.
 */
using System.Globalization;
using Avalonia.Animation.Easings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Viewer;
using DradeDor.Controls;
using DradeDor.Motion;
using DradeDor.Onboarding;
using Calletec.Core.Lifecycle;

namespace DradeDor.Ceremony.Passage;

/// <summary>
/// The centre of the screen while the ceremony runs: the horizon crown and its platinum points, the
/// first scene and its failure notices, the training-done record, and the compare step that lets the
/// owner choose between the two newest saved versions. Nothing is chosen before the owner finishes the
/// compare; finishing it announces the version Scenes will use.
/// </summary>
public sealed partial class CrownSurfaceViewModel : ObservableObject
{
    /// <summary>Where the kept brain was made, for the card that carries the record (a published word).</summary>
    public const string MadeOnThisComputer = "made on this computer";

    /// <summary>The same, when the run used a rented GPU rather than the owner's own.</summary>
    public const string MadeOnARentedCard = "made on a rented card";

    public const string EngravedSentence = "Your likeness is ready.";
    public const string HumanNote = "This likeness is of one person.";

    /// <summary>The small line a ceremony that ended early carries: the figures and the scene here
    /// belong to the run this is kept from.</summary>
    public const string EarlierRunCopy = "The figures and the scene here are from a run that finished earlier.";

    /// <summary>
    /// Also passed to the image viewer as the caption when the first scene is opened full size.
    /// </summary>
    public const string FirstSceneCaption = "The first scene";

    /// <summary>The control that makes another likeness, from the panel's own saved settings.</summary>
    public const string TrainAgainLabel = "Train again";

    /// <summary>The note beside the train-again control: the likeness this run made stays choosable.</summary>
    public const string TrainAgainNote =
        "It uses your photographs and settings as they are now. The likeness this run made is kept:"
        + " you can still choose it in Scenes.";

    /// <summary>
    /// The two keep tips are built once and held, so RaiseWalkFooter can switch between them by
    /// reference and raise notices only when the recommended version flips.
    /// </summary>
    private static readonly SetupTip KeepMostRecentTip =
        NewKeepTip(CompareEpoch.MostRecent);

    private static readonly SetupTip KeepEarlierTip =
        NewKeepTip(CompareEpoch.Earlier);

    private readonly ICeremonyLikeness _likeness;
    private readonly TimeProvider _clock;
    private readonly IImageViewer? _viewer;
    /// <summary>
    /// Set only by RecordCrown when the crown is earned, and cleared by ClearForNewRun.
    /// </summary>
    private bool _horizonRevealed;
    private bool _perforationWarming;
    private bool _engravedShown;
    private bool _firstSceneTickLit;
    private bool _firstSceneRendering;
    /// <summary>
    /// Owner-facing text; when the notice was a repair message, this holds the fixed kept-likeness
    /// line instead of the original notice.
    /// </summary>
    private string? _firstSceneNotice;
    private bool _firstSceneFailed;
    /// <summary>
    /// Chosen by FirstSceneUnavailable from the notice text; FirstSceneHeadline reads it together
    /// with FirstSceneFailed.
    /// </summary>
    private bool _firstSceneShowsRepairHeadline;
    private string? _firstSceneDetail;
    private bool _firstSceneDetailShown;
    private RenderSetupGap? _firstSceneGap;
    /// <summary>
    /// Zero, one or two checkpoint paths, oldest first; RecordCrown fills it and ClearForNewRun
    /// empties it.
    /// </summary>
    private IReadOnlyList<string> _candidates = [];
    private bool _crownEarned;
    private string? _recommendedCheckpoint;
    private IReadOnlyList<CompareRowViewModel> _rows = [];
    private IReadOnlyList<CompareEpochColumnViewModel> _epochColumns = [];
    private string? _firstScenePath;
    /// <summary>
    /// Read from the injected clock when the crown is earned; while it is null, NameplateText is
    /// null.
    /// </summary>
    private DateTimeOffset? _crownedAt;
    private int _photographCount;
    private TimeSpan? _trainingDuration;
    private TimeSpan? _firstSceneDuration;
    private bool _isEarlierRun;
    private bool _trainedOnARentedCard;
    private bool _isComparing;
    private bool _compareClosed;
    /// <summary>
    /// Once set, neither ShowFirstScene nor CloseWith lights the first-scene tick again until
    /// ClearForNewRun resets it.
    /// </summary>
    private bool _likenessRetired;
    /// <summary>
    /// Snapshot of the tick taken at OpenCompare, so CloseWith can put the tick back as it was.
    /// </summary>
    private bool _tickWasLitBeforeCompare;
    private bool _sampleInFlight;
    private string? _compareDetail;
    private string? _versionInUseLine;
    /// <summary>
    /// Requests made and pictures landed since the last OpenCompare; Outcome compares the two.
    /// </summary>
    private int _samplesAsked;
    private int _samplesShown;
    /// <summary>
    /// Zero-based index into Rows; CurrentRow guards it against the list's bounds.
    /// </summary>
    private int _pairIndex;
    private bool _onTally;
    /// <summary>
    /// Replaced only by RaiseWalkFooter, and only when the freshly read dots differ element by
    /// element.
    /// </summary>
    private IReadOnlyList<RunPairDot> _pairDots = [];
    private SetupTip _keepTip = KeepMostRecentTip;
    /// <summary>
    /// The seed drawn for the latest shuffle; each AssignSides call draws a new one from _sides.
    /// </summary>
    private int _sideSeed;
    private readonly Random _sides;
    /// <summary>
    /// Starts true; ClearForNewRun and ShowFirstScene both put it back to true.
    /// </summary>
    private bool _promisesRenderScene = true;

    /// <summary>
    /// <paramref name="sideSeed"/> fixes where each option sits, for tests; in the app the sides are
    /// shuffled, so the reading cannot be explained by position.
    ///
    /// <paramref name="motion"/> is asked once and the answer held (reduced motion switches the
    /// animations off, never the facts). The viewer is the app's one image surface; left null, the
    /// full-size view is simply not offered.
    /// </summary>
    public CrownSurfaceViewModel(
        ICeremonyLikeness likeness,
        TimeProvider clock,
        IAppMotion motion,
        IImageViewer? viewer = null,
        int? sideSeed = null)
    {
        // Motion is read only here, so it is checked but not kept; its five values are copied into
        // the read-only properties below.
        ArgumentNullException.ThrowIfNull(motion);
        _likeness = likeness ?? throw new ArgumentNullException(nameof(likeness));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _viewer = viewer;
        // With a seed the shuffles repeat: the same seed gives the same sides on each open, in the
        // same order. Without a seed the shared generator is used.
        _sides = sideSeed is null ? Random.Shared : new Random(sideSeed.Value);
        ReducedMotion = motion.ReducedMotion;
        HorizonDuration = motion.CeremonyHorizon;
        TickDuration = motion.Panel;
        ReducedCrossfade = motion.ReducedCrossfade;
        EntranceEasing = motion.EntranceEasing;
        // Both commands only raise an event. Their CanExecute reads the current setup gap, and the
        // FirstSceneGap setter re-signals them whenever the gap changes.
        FirstSceneDownloadCommand = new RelayCommand(
            () => RenderDownloadRequested?.Invoke(this, EventArgs.Empty),
            () => ShowsFirstSceneDownload);
        FirstSceneSettingsCommand = new RelayCommand(
            () => RenderSettingsRequested?.Invoke(this, EventArgs.Empty),
            () => ShowsFirstSceneSettings);
    }

    /// <summary>Asks the workflow to sample these (prompt, epoch) pairs; the workflow answers by
    /// binding the results, or by leaving a cell to time out to "unavailable".</summary>
    public event EventHandler<CompareRequestEventArgs>? SamplesRequested;

    /// <summary>Stops samples already in use and frees the GPU for the scene that was waiting.</summary>
    public event EventHandler? CompareCancelRequested;

    /// <summary>
    /// Raised once when compare closes with a chosen version; the Scenes page owns the durable
    /// settings write.
    /// </summary>
    public event EventHandler<CompareChoiceEventArgs>? VersionChosen;

    /// <summary>
    /// Raised by the generated TrainAgainCommand, which is enabled only while CanTrainAgain holds.
    /// </summary>
    public event EventHandler? TrainAgainRequested;

    /// <summary>
    /// Raised by FirstSceneDownloadCommand while the setup gap offers a download.
    /// </summary>
    public event EventHandler? RenderDownloadRequested;

    /// <summary>
    /// Raised by FirstSceneSettingsCommand while the setup gap offers a settings route.
    /// </summary>
    public event EventHandler? RenderSettingsRequested;

    public string Engraved { get; } = EngravedSentence;

    public string HumanNoteCopy { get; } = HumanNote;

    public string FirstSceneWaitCopy { get; } = "Making the first scene: the model loads first.";

    /// <summary>True once a first scene has been accepted.</summary>
    public bool CompareUsesAccent => FirstScenePath is not null;

    /// <summary>Without an accepted first scene the compare keeps the outline look.</summary>
    public bool CompareStaysOutline => FirstScenePath is null;

    /// <summary>
    /// Turned on by RecordCrown when the crown is earned, and by ShowFirstScene after one. Turned
    /// off by a failed first scene and by ClearForNewRun.
    /// </summary>
    public bool PerforationWarming
    {
        get => _perforationWarming;
        private set => SetProperty(ref _perforationWarming, value);
    }

    /// <summary>
    /// Either an earned crown or a failed first scene switches to the everyday mark;
    /// ShowsCeremonyMark is always the opposite of this value.
    /// </summary>
    public bool ShowsEverydayMark => CrownEarned || FirstSceneFailed;

    public bool ShowsCeremonyMark => !ShowsEverydayMark;

    /// <summary>
    /// The earned mark's success sentence. Failure yields the slot to
    /// <see cref="FirstSceneWallHeadline"/> on the same heading row; compare clears it.
    /// Reduced motion changes neither.
    /// </summary>
    public bool ShowsSuccessCopy => CrownEarned && !FirstSceneFailed && !IsComparing;

    /// <summary>Failure copy only; null otherwise (the earned mark uses <see cref="Engraved"/>).</summary>
    public string? FirstSceneHeadline =>
        FirstSceneFailed && _firstSceneShowsRepairHeadline
            ? "The first scene could not be rendered."
            : null;

    /// <summary>
    /// Failure-only heading for the top row beside the mark — the same sentence as
    /// <see cref="FirstSceneHeadline"/>, shown on every failure.
    /// </summary>
    public string? FirstSceneWallHeadline =>
        FirstSceneFailed ? "The first scene could not be rendered." : null;

    /// <summary>
    /// Controlled detail beneath the owner-facing cause and repair action: the last line of the tool's
    /// output when captured. Installer digests / manifest hashes are stripped by OwnerDetail so tool
    /// repair never reads like the rebuild-the-installer repair.
    /// </summary>
    public string? FirstSceneDetail
    {
        get => _firstSceneDetail;
        private set
        {
            // Any new value, null included, collapses the toggle, so a fresh failure opens with
            // its detail hidden. ShowsFirstSceneDetail is raised here because it reads this value.
            if (SetProperty(ref _firstSceneDetail, value))
            {
                FirstSceneDetailShown = false;
                OnPropertyChanged(nameof(ShowsFirstSceneDetail));
            }
        }
    }

    /// <summary>
    /// False when OwnerDetail dropped the detail or none was given; the toggle then disappears with
    /// it.
    /// </summary>
    public bool ShowsFirstSceneDetail => FirstSceneDetail is not null;

    /// <summary>Collapsed by default so the owner sees outcome and repair before diagnostics.</summary>
    public bool FirstSceneDetailShown
    {
        get => _firstSceneDetailShown;
        private set
        {
            if (SetProperty(ref _firstSceneDetailShown, value))
                OnPropertyChanged(nameof(FirstSceneDetailToggleLabel));
        }
    }

    public string FirstSceneDetailToggleLabel =>
        FirstSceneDetailShown ? "Hide the technical detail" : "Show the technical detail";

    /// <summary>
    /// Generated as ToggleFirstSceneDetailCommand with no CanExecute, so it is always enabled; only
    /// the label and the shown flag change.
    /// </summary>
    [RelayCommand]
    private void ToggleFirstSceneDetail() => FirstSceneDetailShown = !FirstSceneDetailShown;

    public bool FirstSceneFailed
    {
        get => _firstSceneFailed;
        private set
        {
            // Every property that reads FirstSceneFailed is raised here; a new reader must be
            // added to this list or its binding goes stale.
            if (SetProperty(ref _firstSceneFailed, value))
            {
                OnPropertyChanged(nameof(ShowsCeremonyMark));
                OnPropertyChanged(nameof(ShowsEverydayMark));
                OnPropertyChanged(nameof(ShowsSuccessCopy));
                OnPropertyChanged(nameof(FirstSceneHeadline));
                OnPropertyChanged(nameof(FirstSceneWallHeadline));
                OnPropertyChanged(nameof(CompareUsesAccent));
                OnPropertyChanged(nameof(CompareStaysOutline));
            }
        }
    }

    public bool PromisesRenderScene
    {
        get => _promisesRenderScene;
        private set
        {
            // TrainingDoneCopy is re-raised on each change of the promise.
            if (SetProperty(ref _promisesRenderScene, value))
            {
                OnPropertyChanged(nameof(TrainingDoneCopy));
            }
        }
    }

    /// <summary>
    /// Needed setup while the first scene finishes — the run already holds the standing result, so the
    /// generic lead-in ("finish the run, then…") is never owed here.
    /// </summary>
    public RenderSetupGap? FirstSceneGap
    {
        get => _firstSceneGap;
        private set
        {
            // The two first-scene commands read the gap in their CanExecute, so they are
            // re-signalled here together with the properties.
            if (SetProperty(ref _firstSceneGap, value))
            {
                OnPropertyChanged(nameof(ShowsFirstSceneDownload));
                OnPropertyChanged(nameof(ShowsFirstSceneSettings));
                OnPropertyChanged(nameof(FirstSceneSettingsLabel));
                FirstSceneDownloadCommand.NotifyCanExecuteChanged();
                FirstSceneSettingsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>Fetch labels exactly the setup needed for the scene — the same path as first-launch prefetch.</summary>
    public bool ShowsFirstSceneDownload => FirstSceneGap is { } g && g.OffersDownload;

    /// <summary>Settings route for a filter node and the model, from the same first-launch mapping as prefetch.</summary>
    public bool ShowsFirstSceneSettings => FirstSceneGap is { } g && g.OffersSettings;

    /// <summary>
    /// Falls back to a generic label when there is no gap or the gap carries no label of its own.
    /// </summary>
    public string FirstSceneSettingsLabel => FirstSceneGap?.SettingsLabel ?? "Open Settings";

    public IRelayCommand FirstSceneDownloadCommand { get; }

    public IRelayCommand FirstSceneSettingsCommand { get; }

    /// <summary>
    /// The same small retained-model and image-tool progress as first launch, for recovery inside the run
    /// screen — never a modal, and absent while neither task is still moving.
    /// </summary>
    public PassageModelPrefetchViewModel? RenderDownload => _renderDownload;

    /// <summary>
    /// Visibility alone is not enough: the progress shows only when there is also an active or
    /// waiting task, lead text, or a download button.
    /// </summary>
    public bool ShowsRenderDownloadProgress => RenderDownload is { IsVisible: true } d
        && (d.IsActive || d.IsWaiting || d.HasLeadText || d.ShowsDownloadButton);

    /// <summary>
    /// Unhooks the previous prefetch model before hooking the new one, so only one model can raise
    /// ShowsRenderDownloadProgress here. Attaching the same instance twice unhooks and rehooks it,
    /// leaving a single handler.
    /// </summary>
    public void AttachRenderDownload(PassageModelPrefetchViewModel prefetch)
    {
        ArgumentNullException.ThrowIfNull(prefetch);
        if (_renderDownload is not null)
            _renderDownload.PropertyChanged -= OnRenderDownloadChanged;
        _renderDownload = prefetch;
        _renderDownload.PropertyChanged += OnRenderDownloadChanged;
        OnPropertyChanged(nameof(RenderDownload));
        OnPropertyChanged(nameof(ShowsRenderDownloadProgress));
    }

    private void OnRenderDownloadChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the five properties ShowsRenderDownloadProgress reads trigger a re-raise; other
        // changes on the prefetch model are ignored.
        if (e.PropertyName is nameof(PassageModelPrefetchViewModel.IsVisible)
            or nameof(PassageModelPrefetchViewModel.IsActive)
            or nameof(PassageModelPrefetchViewModel.IsWaiting)
            or nameof(PassageModelPrefetchViewModel.HasLeadText)
            or nameof(PassageModelPrefetchViewModel.ShowsDownloadButton))
        {
            OnPropertyChanged(nameof(ShowsRenderDownloadProgress));
        }
    }

    private PassageModelPrefetchViewModel? _renderDownload;

    /// <summary>Set when the figures shown belong to a run that finished earlier.</summary>
    public bool IsEarlierRun
    {
        get => _isEarlierRun;
        private set
        {
            if (SetProperty(ref _isEarlierRun, value))
            {
                OnPropertyChanged(nameof(EarlierRunNotice));
            }
        }
    }

    public string? EarlierRunNotice => IsEarlierRun ? EarlierRunCopy : null;

    /// <summary>
    /// Only ever sets the flag; ClearForNewRun is the one place that clears it.
    /// </summary>
    public void ShowingEarlierRun() => IsEarlierRun = true;

    /// <summary>
    /// Training again is offered only after an earned crown, and only while no first scene is
    /// rendering, no compare is open and no sample is in flight.
    /// </summary>
    public bool CanTrainAgain => CrownEarned && !FirstSceneRendering && !IsComparing && !IsSampleInFlight;

    /// <summary>
    /// Asks for the next run. The likeness kept here remains chosen in Scenes until replaced — this
    /// control never asks whether to keep it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTrainAgain))]
    private void TrainAgain() => TrainAgainRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Called by each setter whose value CanTrainAgain reads: CrownEarned, FirstSceneRendering,
    /// IsComparing and IsSampleInFlight.
    /// </summary>
    private void RaiseTrainAgainState()
    {
        OnPropertyChanged(nameof(CanTrainAgain));
        TrainAgainCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Resets the surface for the next run: compare, first scene, crown and record all return to
    /// their starting state, and samples still in flight are cancelled.
    /// </summary>
    public void ClearForNewRun()
    {
        IsEarlierRun = false;
        CrownEarned = false;
        RecommendedCheckpoint = null;
        Candidates = [];
        // Cancellation is requested before the rows go, while IsSampleInFlight still reflects the
        // running set; the event is raised only if that flag is true.
        CancelSamplesInFlight();
        // Old rows are unhooked before Rows is replaced, so they cannot keep raising wizard state
        // on this surface.
        foreach (var r in Rows) r.PropertyChanged -= OnRowChanged;
        Rows = [];
        EpochColumns = [];
        IsComparing = false;
        IsOnTally = false;
        CurrentPairIndex = 0;
        _compareClosed = false;
        _likenessRetired = false;
        _tickWasLitBeforeCompare = false;
        _samplesAsked = 0;
        _samplesShown = 0;
        IsSampleInFlight = false;
        CompareDetail = null;
        VersionInUseLine = null;
        FirstSceneRendering = false;
        FirstSceneNotice = null;
        FirstSceneDetail = null;
        FirstSceneFailed = false;
        _firstSceneShowsRepairHeadline = false;
        FirstSceneGap = null;
        PromisesRenderScene = true;
        FirstScenePath = null;
        FirstSceneTickLit = false;
        HorizonRevealed = false;
        EngravedShown = false;
        PerforationWarming = false;
        _crownedAt = null;
        // _crownedAt is a plain field with no notifying setter, so the nameplate is raised by
        // hand.
        OnPropertyChanged(nameof(NameplateText));
        SetTrainingDuration(null);
        SetFirstSceneDuration(null);
        SetTrainedOnARentedCard(false);
        PhotographCount = 0;
        RaiseCompareCommandStates();
    }

    /// <summary>
    /// Clears any earlier failure, detail and gap, then marks the scene as rendering. The crown,
    /// candidates and any existing first-scene path are left untouched.
    /// </summary>
    public void BeginFirstScene()
    {
        FirstSceneNotice = null;
        FirstSceneDetail = null;
        FirstSceneFailed = false;
        _firstSceneShowsRepairHeadline = false;
        FirstSceneGap = null;
        FirstSceneRendering = true;
    }

    /// <summary>Whether this run still promises a rendered scene.</summary>
    public void SetRenderScenePromise(bool promisesScene) => PromisesRenderScene = promisesScene;

    /// <summary>Which kind of machine made the kept brain: changes one sentence only.</summary>
    public void SetTrainedOnARentedCard(bool rented)
    {
        // Returns early, so repeated calls with the same value raise nothing.
        if (_trainedOnARentedCard == rented)
            return;
        _trainedOnARentedCard = rented;
        OnPropertyChanged(nameof(TrainingDoneCopy));
    }

    /// <summary>
    /// Idle setup that cannot repair itself: the card stays, and the gap names the owner's one next
    /// step. Distinct from a decisive render failure, which retires the mark.
    /// </summary>
    public void SetFirstSceneGap(RenderSetupGap gap) => FirstSceneGap = gap;

    /// <summary>
    /// Ends the render as failed. The engraved line and perforation go off, which recomputes the
    /// platinum points, and any setup gap is dropped, which disables both gap commands.
    /// </summary>
    public void FirstSceneUnavailable(string notice, string? detail = null)
    {
        // Throws for a null, empty or whitespace notice.
        ArgumentException.ThrowIfNullOrWhiteSpace(notice);
        FirstSceneRendering = false;

        // Example: a notice starting "The first scene could not be rendered." counts as a repair
        // failure, so the fixed kept-likeness line is shown instead and the repair headline is
        // switched on.
        var repairFailure = IsRepairFailureNotice(notice);
        // The flag is set before FirstSceneFailed changes, so the FirstSceneHeadline notice raised
        // by that setter reads the new value.
        _firstSceneShowsRepairHeadline = repairFailure;
        FirstSceneNotice = repairFailure
            ? "Your likeness is kept. Repair the tools in Settings, then make a scene."
            : notice;
        // Goes through OwnerDetail, so a detail that mentions a digest or carries a long hex run
        // is dropped rather than shown.
        FirstSceneDetail = OwnerDetail(detail);
        FirstSceneFailed = true;
        EngravedShown = false;
        PerforationWarming = false;
        FirstSceneGap = null;
    }

    /// <summary>Repair-oriented causes already converted in RenderFailures ("The first scene could not
    /// be rendered…" tool repair, or the owner rebuild sentence).</summary>
    private static bool IsRepairFailureNotice(string notice)
    {
        // Matches the render-failure sentence by ordinal prefix and the kept-likeness sentence by
        // exact ordinal equality. Passing this method's own replacement text back through it
        // therefore still counts as a repair failure.
        return notice.StartsWith("The first scene could not be rendered.", StringComparison.Ordinal)
            || string.Equals(
                notice,
                "Your likeness is kept. Repair the tools in Settings, then make a scene.",
                StringComparison.Ordinal);
    }

    private static string? Trim(string? detail)
    {
        // Null, empty or whitespace-only input gives null, so no detail toggle appears.
        if (string.IsNullOrWhiteSpace(detail))
        {
            return null;
        }

        // Keeps only the last non-empty line, with surrounding whitespace and any carriage return
        // trimmed away. Example: "loading\n  error: out of memory \n" gives "error: out of
        // memory".
        var lines = detail.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var last = lines.LastOrDefault(line => line.Length > 0) ?? detail.Trim();
        // Cut by UTF-16 code units: a 400-character line keeps its first 300.
        return last.Length <= 300 ? last : last[..300];
    }

    /// <summary>
    /// Owner repair surfaces never carry a manifest SHA (installer hash); native tool stderr detail
    /// still renders. A 32-hex run stands in for an installed-file digest.
    /// </summary>
    private static string? OwnerDetail(string? detail)
    {
        var trimmed = Trim(detail);
        if (trimmed is null)
        {
            return null;
        }

        // The keyword check ignores case, so "SHA256" or "Digest" anywhere in the line drops the
        // whole detail.
        if (trimmed.Contains("digest", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("sha256", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("sha-256", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Counts consecutive hexadecimal characters of either case. Any other character resets the
        // count, and the 32nd in a row returns null. Example: a line holding a 40-character hex
        // string returns null, while "exit code 1" is returned unchanged.
        var run = 0;
        foreach (var c in trimmed)
        {
            var hex = c is >= '0' and <= '9' or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');
            if (hex)
            {
                if (++run >= 32)
                {
                    return null;
                }
            }
            else
            {
                run = 0;
            }
        }

        return trimmed;
    }

    /// <summary>No notice and no picture — the ceremony built no scene, the brain is kept.</summary>
    public void EndFirstSceneWithoutImage()
    {
        // Clears rendering, failure and gap state without touching FirstScenePath, the crown or
        // the platinum flags.
        FirstSceneRendering = false;
        FirstSceneNotice = null;
        FirstSceneDetail = null;
        FirstSceneFailed = false;
        _firstSceneShowsRepairHeadline = false;
        FirstSceneGap = null;
    }

    /// <summary>
    /// Accepts a picture as the standing first scene, asks the likeness to record it, and returns
    /// the likeness's answer to the caller whatever that answer is.
    /// </summary>
    public LikenessCeremony ShowFirstScene(string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        FirstSceneRendering = false;
        FirstSceneNotice = null;
        FirstSceneDetail = null;
        FirstSceneFailed = false;
        _firstSceneShowsRepairHeadline = false;
        FirstSceneGap = null;
        // The promise flag is restored because a picture has now arrived.
        PromisesRenderScene = true;
        // Setting the path hides the horizon, recomputes the platinum points, enables the
        // full-size command and re-signals compare availability.
        FirstScenePath = imagePath;
        // The engraved line and perforation light only if the crown was already earned; otherwise
        // they stay as they were.
        if (CrownEarned)
        {
            EngravedShown = true;
            PerforationWarming = true;
        }
        // Render is called on every accepted picture. Only a FirstScene answer on a likeness that
        // is not retired lights the tick; any other answer leaves the tick unchanged.
        var outcome = _likeness.Render();
        if (outcome == LikenessCeremony.FirstSceneTick && !_likenessRetired)
        {
            FirstSceneTickLit = true;
        }

        return outcome;
    }

    /// <summary>
    /// Marks the likeness retired for the rest of this run. An open compare is closed without
    /// choosing a version, so VersionChosen is not raised; the tick goes off and the version-in-use
    /// line is cleared.
    /// </summary>
    public void LikenessRetired()
    {
        _likenessRetired = true;
        if (IsComparing)
        {
            // Cancel is requested before IsSampleInFlight is cleared, because
            // CancelSamplesInFlight raises its event only while that flag is still true.
            CancelSamplesInFlight();
            IsSampleInFlight = false;
            _compareClosed = true;
            IsComparing = false;
            IsOnTally = false;
            RaiseCompareCommandStates();
        }
        FirstSceneTickLit = false;
        VersionInUseLine = null;
        RaiseCompareAvailability();
    }

    public string? FirstScenePath
    {
        get => _firstScenePath;
        private set
        {
            // Raises the frame, horizon and accent properties that read the path. It also passes
            // the new platinum combination to CrownStacking.Enforce and re-signals both the
            // full-size command and compare availability.
            if (SetProperty(ref _firstScenePath, value))
            {
                OnPropertyChanged(nameof(HorizonStanding));
                OnPropertyChanged(nameof(FirstSceneFrameShown));
                OnPropertyChanged(nameof(CompareUsesAccent));
                OnPropertyChanged(nameof(CompareStaysOutline));
                RaisePlatinumChanged();
                ShowFirstSceneFullSizeCommand.NotifyCanExecuteChanged();
                RaiseCompareAvailability();
            }
        }
    }

    /// <summary>While compare runs the frame is hidden; close puts the standing image back.</summary>
    public bool FirstSceneFrameShown => FirstScenePath is not null && !IsComparing;

    public IReadOnlyList<string> Candidates
    {
        get => _candidates;
        private set
        {
            // No equality check: every assignment raises Candidates and compare availability, even
            // when the list is unchanged.
            _candidates = value;
            OnPropertyChanged(nameof(Candidates));
            RaiseCompareAvailability();
        }
    }

    /// <summary>
    /// Publicly settable, unlike most state here; any change rewrites the training summary.
    /// </summary>
    public int PhotographCount
    {
        get => _photographCount;
        set
        {
            if (SetProperty(ref _photographCount, value))
            {
                OnPropertyChanged(nameof(TrainingDoneCopy));
            }
        }
    }

    /// <summary>How long training took, the photographs counted, and where the brain was made.</summary>
    public string TrainingDoneCopy
    {
        get
        {
            // Joins up to three parts with a middle dot. The duration is left out until it is set,
            // and the count until it is positive; the machine phrase is always last. Example: 75
            // minutes, 20 photographs and the owner's own machine give "1 hour 15 minutes · 20
            // photographs · made on this computer".
            var parts = new List<string>(3);
            if (_trainingDuration is { } elapsed)
            {
                parts.Add(DurationPhrase(elapsed));
            }

            if (PhotographCount > 0)
            {
                // Singular only for exactly one; the invariant culture keeps the digits
                // independent of the user's locale.
                parts.Add(PhotographCount == 1
                    ? "1 photograph"
                    : string.Create(CultureInfo.InvariantCulture, $"{PhotographCount} photographs"));
            }

            parts.Add(_trainedOnARentedCard ? MadeOnARentedCard : MadeOnThisComputer);
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// LikenessName and NameplateName both read the same likeness name.
    /// </summary>
    public string LikenessName => _likeness.Name;

    public string NameplateName => _likeness.Name;

    /// <summary>"Name · day Month year" so preserved results remain distinguishable without prose claims.</summary>
    public string? NameplateText
        => _crownedAt is { } crowned && !string.IsNullOrWhiteSpace(NameplateName)
            ? $"{NameplateName} · " + crowned.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)
            : null;

    public bool HorizonRevealed
    {
        get => _horizonRevealed;
        private set => SetProperty(ref _horizonRevealed, value);
    }

    /// <summary>The crown constellation during the ceremony — while no first scene is shown.</summary>
    public bool HorizonStanding => FirstScenePath is null;

    public bool EngravedShown
    {
        get => _engravedShown;
        private set
        {
            if (SetProperty(ref _engravedShown, value))
            {
                RaisePlatinumChanged();
            }
        }
    }

    public bool FirstSceneTickLit
    {
        get => _firstSceneTickLit;
        private set
        {
            if (SetProperty(ref _firstSceneTickLit, value))
            {
                // Raises the platinum combination, so the first-scene point follows the tick. That
                // point counts only while a first-scene path is also set.
                RaisePlatinumChanged();
            }
        }
    }

    /// <summary>
    /// Which points of the frame are platinum on-screen right now; CrownStacking checks the combination.
    /// </summary>
    public CrownPlatinum ActivePlatinum =>
        (HorizonStanding ? CrownPlatinum.Horizon : 0)
        | (EngravedShown ? CrownPlatinum.Engraved : 0)
        | (FirstSceneTickLit && FirstScenePath is not null ? CrownPlatinum.FirstScene : 0);

    /// <summary>How many points are platinum, for the assistive description of the drawing — so the
    /// surface names the same value the drawing carries.</summary>
    public int ActivePlatinumCount => CrownStacking.Count(ActivePlatinum);

    /// <summary>
    /// Every setter that feeds ActivePlatinum calls this, so CrownStacking.Enforce sees each new
    /// combination before the bindings are told. Those setters are FirstScenePath, EngravedShown
    /// and FirstSceneTickLit.
    /// </summary>
    private void RaisePlatinumChanged()
    {
        CrownStacking.Enforce(ActivePlatinum);
        OnPropertyChanged(nameof(ActivePlatinum));
        OnPropertyChanged(nameof(ActivePlatinumCount));
    }

    /// <summary>A ceremony ending early still carries its earned crown; Everyday and defeats do not.</summary>
    public bool CrownEarned
    {
        get => _crownEarned;
        private set
        {
            // Switches the mark between ceremony and everyday, updates the success copy, and
            // re-signals train-again availability.
            if (SetProperty(ref _crownEarned, value))
            {
                OnPropertyChanged(nameof(ShowsCeremonyMark));
                OnPropertyChanged(nameof(ShowsEverydayMark));
                OnPropertyChanged(nameof(ShowsSuccessCopy));
                RaiseTrainAgainState();
            }
        }
    }

    /// <summary>The newest kept checkpoint path, or null when none was kept.</summary>
    public string? RecommendedCheckpoint
    {
        // Always the last candidate, so with two checkpoints it is the newer one, matching the
        // column marked as recommended.
        get => _recommendedCheckpoint;
        private set => SetProperty(ref _recommendedCheckpoint, value);
    }

    /// <summary>True while the first scene is being made — the card is told it will follow.</summary>
    public bool FirstSceneRendering
    {
        get => _firstSceneRendering;
        private set
        {
            // While rendering, train-again is disabled, so its state is re-signalled on every
            // change.
            if (SetProperty(ref _firstSceneRendering, value))
            {
                RaiseTrainAgainState();
            }
        }
    }

    /// <summary>
    /// The owner-facing notice when the first scene could not be made; the likeness remains kept
    /// either way.
    /// </summary>
    public string? FirstSceneNotice
    {
        get => _firstSceneNotice;
        private set => SetProperty(ref _firstSceneNotice, value);
    }

    /// <summary>The per-picture wait estimate offered before compare, from the first scene's time.</summary>
    public string? CompareOptInWaitCopy =>
        _firstSceneDuration is { } elapsed
            ? "Pictures across ten scenes for both versions, going by how long the first one took ("
              + WaitPhrase(elapsed) + " each)."
            : null;

    /// <summary>
    /// The compare opt-in wait copy stays null until a duration is given; compare availability is
    /// re-signalled along with it.
    /// </summary>
    public void SetFirstSceneDuration(TimeSpan? elapsed)
    {
        if (_firstSceneDuration == elapsed)
        {
            return;
        }

        _firstSceneDuration = elapsed;
        OnPropertyChanged(nameof(CompareOptInWaitCopy));
        RaiseCompareAvailability();
    }

    /// <summary>
    /// "about 5 minutes" — the per-picture wait in the compare opt-in copy.
    /// </summary>
    internal static string WaitPhrase(TimeSpan elapsed)
    {
        // Anything under 90 seconds reads as one minute. From there the minutes round half away
        // from zero, with a floor of two. Examples: 90 seconds gives "about 2 minutes", and 7
        // minutes 29 seconds gives "about 7 minutes".
        if (elapsed < TimeSpan.FromSeconds(90))
        {
            return "about a minute";
        }

        var minutes = Math.Max(2, (int)Math.Round(elapsed.TotalMinutes, MidpointRounding.AwayFromZero));
        return string.Create(CultureInfo.InvariantCulture, $"about {minutes} minutes");
    }

    /// <summary>
    /// Reduced motion, asked once from the app's motion settings: animations show their final state
    /// at once, the facts stay the same.
    /// </summary>
    public bool ReducedMotion { get; }

    /// <summary>How long the crown facets take to appear.</summary>
    public TimeSpan HorizonDuration { get; }

    /// <summary>How long the in-place tick change is shown to be read.</summary>
    public TimeSpan TickDuration { get; }

    /// <summary>The crossfade used when motion is reduced.</summary>
    public TimeSpan ReducedCrossfade { get; }

    /// <summary>The easing for entrance animations.</summary>
    public Easing EntranceEasing { get; }

    /// <summary>The band says how much training happened. Idempotent for the reducer.</summary>
    public void SetTrainingDuration(TimeSpan? elapsed)
    {
        // Raises TrainingDoneCopy only when the value actually changes, so replays of the same
        // duration raise nothing.
        if (_trainingDuration != elapsed)
        {
            _trainingDuration = elapsed;
            OnPropertyChanged(nameof(TrainingDoneCopy));
        }
    }

    private static string DurationPhrase(TimeSpan elapsed)
    {
        // Under a minute reads as a fixed phrase; under an hour the time is rounded to whole
        // minutes.
        if (elapsed < TimeSpan.FromMinutes(1))
        {
            return "under a minute";
        }

        if (elapsed < TimeSpan.FromHours(1))
        {
            var minutes = (int)Math.Round(elapsed.TotalMinutes, MidpointRounding.AwayFromZero);
            // A time under an hour that rounds to 60 minutes, such as 59 minutes 40 seconds, reads
            // as "1 hour".
            return minutes < 60 ? Plural(minutes, "minute") : Plural(1, "hour");
        }

        // From an hour up, whole hours are truncated and the leftover minutes are rounded. A
        // leftover that rounds to 60 carries into the hour: 2 hours 59 minutes 45 seconds reads "3
        // hours" rather than "2 hours 60 minutes".
        var hours = (int)elapsed.TotalHours;
        var rest = (int)Math.Round(
            elapsed.Subtract(TimeSpan.FromHours(hours)).TotalMinutes,
            MidpointRounding.AwayFromZero);
        if (rest == 60)
        {
            hours++;
            rest = 0;
        }

        return rest != 0
            ? string.Create(CultureInfo.InvariantCulture, $"{Plural(hours, "hour")} {Plural(rest, "minute")}")
            : Plural(hours, "hour");
    }

    /// <summary>
    /// Adds an "s" for every count except exactly one, zero included.
    /// </summary>
    private static string Plural(int count, string unit)
        => string.Create(CultureInfo.InvariantCulture, $"{count} {unit}{(count == 1 ? string.Empty : "s")}");

    /// <summary>
    /// Called at the training tick to earn the standing result (facets lit, engraved line shown) and
    /// to record the newest one or two kept checkpoints as the compare candidates. Idempotent for
    /// the reducer's replays.
    /// </summary>
    public LikenessCeremony RecordCrown(IReadOnlyList<string> checkpoints)
    {
        ArgumentNullException.ThrowIfNull(checkpoints);
        // CompletePassage(true) is called on every call, replays included; the crown counts only
        // when the likeness answers Crowned.
        var result = _likeness.CompletePassage(true);
        CrownEarned = result == LikenessCeremony.Crown;
        // Keeps at most the two newest checkpoints, oldest first. Example: with paths a, b, c and
        // d the candidates are c then d, and d becomes the recommended checkpoint.
        Candidates = checkpoints.Count switch
        {
            0 => [],
            1 => [checkpoints[0]],
            _ => [checkpoints[^2], checkpoints[^1]],
        };
        RecommendedCheckpoint = Candidates.Count > 0 ? Candidates[^1] : null;
        // With fewer than two candidates no rows are built here; OpenCompare or BindMatrixCell
        // builds them later if needed.
        if (Candidates.Count >= 2)
        {
            PrepareComparisonRows();
        }

        if (CrownEarned)
        {
            // The crown time comes from the injected clock, so tests can fix the nameplate date.
            _crownedAt = _clock.GetLocalNow();
            OnPropertyChanged(nameof(NameplateText));
            // Perforation, horizon and engraved line light only on an earned crown; any other
            // result leaves them as they were.
            PerforationWarming = true;
            HorizonRevealed = true;
            EngravedShown = true;
        }

        return result;
    }
}
