/*
 * Mirrors the shared draft's photographs as review tiles, narrows and orders them into the grid
 * the view shows, and drives repair, close-up copies, best-set selection and optional model
 * re-reading through injected services. Control always runs one way: a command writes into the
 * draft, the draft's Changed event reaches OnDraftChanged, SyncTiles reconciles the tiles with the
 * draft's images, and Recompute refreshes readiness, the visible grid and navigation. IsFixing is
 * the one shared gate: each long-running command sets it first, clears it in a finally block, and
 * every command that changes photographs waits on it. Reasons from the last automatic selection
 * are kept by path and marked stale once the draft changes after them. Thumbnails and worker
 * progress arrive off the UI thread and are posted back through the dispatcher.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.Licensing;
using DradeDor.Navigation;
using DradeDor.Wizard.FolderBrowsing;
using DradeDor.Viewer;
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;

namespace DradeDor.Wizard.Steps;

/// <summary>Examines every kept photograph and lets the user keep or drop each one.</summary>
public sealed partial class ValidateStep : ObservableObject, IMainWizardStep
{
    /// <summary>The one label both levels use for the same finish.</summary>
    public const string FixEverythingLabel = "Fix everything that can be fixed";

    // Why there is no close-up crop, by what was actually known about the photograph - because lying
    // here is the same harm as offering one.
    internal const string NoDetectorReason = "No face detector was available when this photograph was examined, so there " +
        "is no close-up crop to take.";

    /// <summary>
    /// NoCloseUpReason picks this sentence over NoDetectorReason only when a negative face count
    /// comes with FaceDetectFailed set.
    /// </summary>
    internal const string DetectorFailedReason = "The face detector could not examine this photograph, so there is no " +
        "close-up crop to take.";

    /// <summary>The label for taking a photograph out of the set.</summary>
    public const string RemoveLabel = "Remove from this set";

    /// <summary>What removing a photograph from the set costs - said where it is taken, not buried under settings.</summary>
    public const string RemoveNote = "Not keeping a photograph leaves it here to think about again. This takes it " +
        "out of Calletec altogether. The file stays where it is on this computer.";

    /// <summary>How many times "Fix everything that can be fixed" runs, counting the first.</summary>
    public const int ThoroughRoundLimit = 4;

    /// <summary>Said when the drive the work is kept on has no room left.</summary>
    internal const string DriveFullReason = "The drive Calletec keeps its work on is full. Free some space on it, then try again.";

    // Small decodes for every tile thumbnail, and a large one for the examined image.

    /// <summary>Pixel width every tile thumbnail is decoded at. Enough to cross-fade on a two-column grid.</summary>
    public const int TileDecodeWidth = 360;

    /// <summary>Pixel width the examined image is decoded at. Close-ups stay legible at full scale.</summary>
    public const int DetailDecodeWidth = 800;
    /// <summary>
    /// Single source of truth for the photographs. Tiles wrap its images, and every change this
    /// step makes is written back into it, so the tiles are rebuilt from the draft rather than
    /// edited directly.
    /// </summary>
    private readonly IWizardProjectDraft _draft;
    /// <summary>
    /// Runs single repairs and re-readings. Its RepairRoot also decides whether repair is offered
    /// at all, because a null root withholds both repair availabilities.
    /// </summary>
    private readonly IDatasetFixService _fixer;
    /// <summary>
    /// Runs the whole-set pass behind the fix-everything button. When none is supplied, the
    /// constructor builds one over the same fixer, cropper and case rule.
    /// </summary>
    private readonly IDatasetPreparer _preparer;
    /// <summary>
    /// The folds-case verdict the draft was built under. Every path comparison this step makes
    /// against a path read back out of the draft uses it.
    /// </summary>
    internal bool FoldsCase { get; }

    /// <summary>
    /// Used for the reasons dictionary and path sets. On a case-folding platform "A.jpg" and
    /// "a.jpg" then count as one photograph, matching how the draft was built.
    /// </summary>
    private StringComparer PathComparer => FoldsCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// The same rule as PathComparer, for the string.Equals lookups that match a service result
    /// back to its tile by path.
    /// </summary>
    private StringComparison PathComparison => FoldsCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// Progress callbacks and decoded thumbnails reach the view model through Post, so bound
    /// properties only change on the UI thread.
    /// </summary>
    private readonly IUiDispatcher _dispatcher;
    // Tile and detail thumbnails are produced on a background thread and must be inserted on the UI thread.
    private readonly IThumbnailLoader _thumbnails;
    /// <summary>
    /// Predicts where a close-up copy would be written and writes it. A null prediction means there
    /// is no data root, and every crop check reads that as "cannot".
    /// </summary>
    private readonly ICropCopyService _cropper;
    /// <summary>
    /// Asked for an optional model's path every time a staged property is read. A non-null path
    /// means the model is present.
    /// </summary>
    private readonly IStagedModelLocator _stagedModels;
    /// <summary>
    /// Optional. While it is null, CanShowFullSize is false for every tile, so the full-size
    /// command never runs.
    /// </summary>
    private readonly IImageViewer? _viewer;
    /// <summary>
    /// Optional. While it is null, Entitlement reads every feature as available and ShowPassCommand
    /// is null.
    /// </summary>
    private readonly IEntitlementWatch? _entitlements;
    // The expression pass runs once per set of files, not on every rebuild - reclassifying forty
    // photographs takes long enough to be worth remembering the answer rather than repeating it.
    private bool _reexaminedExpression;
    /// <summary>
    /// The face-usability counterpart of _reexaminedExpression. SyncTiles resets both flags
    /// whenever a path that was not there before appears.
    /// </summary>
    private bool _reexaminedFaceQuality;
    // At most one detail load is in flight: a newer one cancels the older, and the check after the await
    // guards a load that finished just as its successor began.
    private CancellationTokenSource? _detailLoad;

    // Why each photograph was or was not kept by the last automatic selection, keyed by path.
    private Dictionary<string, SelectionDetail> _reasons;

    /// <summary>
    /// Rebuilt from the draft on every Recompute. Validate reads its ReadyToTrain flag and its
    /// first blocking issue.
    /// </summary>
    [ObservableProperty]
    private ReadinessSummaryViewModel _readiness;

    /// <summary>
    /// The tile open in the detail panel. OnSelectedChanged clears the detail image and messages
    /// and starts a new detail load. RebuildVisible and SyncTiles clear it when its tile leaves the
    /// grid or the set.
    /// </summary>
    [ObservableProperty]
    private ValidateTileViewModel? _selected;

    /// <summary>
    /// The large decode of the selected tile. It stays null while loading, for a missing file, and
    /// when nothing is selected.
    /// </summary>
    [ObservableProperty]
    private IImage? _detailImage;

    // Backing the hand-written selection properties, which refuse a cleared selection.
    private ValidateSortOption _selectedSort;
    private ValidateVerdictTab _selectedVerdict;
    private ValidateKeptTab _selectedKept;

    /// <summary>
    /// When on, and some file really is missing, it replaces the verdict filter in RebuildVisible.
    /// Turning it on also resets the verdict tab to All.
    /// </summary>
    [ObservableProperty]
    private bool _missingOnly;

    /// <summary>
    /// Only affects MoreFiltersNote, which is null while the panel is open because the chips are
    /// then in view.
    /// </summary>
    [ObservableProperty]
    private bool _moreFiltersOpen;

    /// <summary>
    /// Set while a repair, crop or reading runs; every command that changes photographs waits on it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AutoFixAllCommand))]
    [NotifyCanExecuteChangedFor(nameof(AutoFixImageCommand))]
    [NotifyCanExecuteChangedFor(nameof(KeepBestSetCommand))]
    [NotifyCanExecuteChangedFor(nameof(CropCopyCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReexamineCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveImageCommand))]
    private bool _isFixing;

    /// <summary>
    /// Status line of the running operation. Progress snapshots replace it, a snapshot with an
    /// empty message leaves it as it is, and every operation clears it in finally.
    /// </summary>
    [ObservableProperty]
    private string? _fixMessage;

    /// <summary>
    /// Kept within 0 to 100 by the progress handlers. It is reset to 0 at the start and the end of
    /// each operation.
    /// </summary>
    [ObservableProperty]
    private double _fixPercent;

    /// <summary>
    /// Success sentence of the last repair, crop, removal or reading. It is cleared when an
    /// operation starts and whenever the selection changes.
    /// </summary>
    [ObservableProperty]
    private string? _repairOutcome;

    /// <summary>
    /// Failure sentence of the last operation, built through NormalizeReason. It is cleared on the
    /// same occasions as RepairOutcome.
    /// </summary>
    [ObservableProperty]
    private string? _repairError;

    /// <summary>
    /// Summary of the last KeepBestSet. OnDraftChanged clears it, because any later change to the
    /// draft means the counts no longer describe the set.
    /// </summary>
    [ObservableProperty]
    private string? _selectionOutcome;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReasonAgeNote))]
    private bool _reasonsAreStale;

    /// <summary>
    /// Recomputed on every read. OnEntitlementsChanged raises it again so bindings re-query it
    /// after an unlock changes.
    /// </summary>
    public Availability RepairAllAvailability => RepairAvailability("repair.all");

    /// <summary>
    /// The single-photograph counterpart, gated by its own feature id but by the same data-root
    /// rule.
    /// </summary>
    public Availability RepairOneAvailability => RepairAvailability("repair.one");

    // Withheld when the feature is locked, or when there is no data root for repaired photographs to live under.
    private Availability RepairAvailability(string featureId) => Entitlement(featureId) is { IsAvailable: false } found
        ? found
        : _fixer.RepairRoot is null
            ? Availability.Withheld("Repaired photographs need a chosen data root to live under.")
            : Availability.Available;

    /// <summary>
    /// Unlike repair, this depends only on the entitlement and not on RepairRoot.
    /// </summary>
    public Availability ReexamineAvailability => Entitlement("expression.reread");

    /// <summary>
    /// Handed straight through from the entitlement watch. It is null when there is no watch.
    /// </summary>
    public IRelayCommand? ShowPassCommand => _entitlements?.ShowPass;

    /// <summary>
    /// A missing watch and a null answer both fall back to Available, so without an entitlement
    /// watch every feature is open.
    /// </summary>
    private Availability Entitlement(string featureId) => _entitlements?.ForFeature(featureId) ?? Availability.Available;

    /// <summary>
    /// Every availability here is computed on read, so after an unlock change each dependent
    /// property and command is raised again, or the bindings would keep the old answers.
    /// </summary>
    private void OnEntitlementsChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(RepairAllAvailability));
        OnPropertyChanged(nameof(RepairOneAvailability));
        OnPropertyChanged(nameof(ReexamineAvailability));
        OnPropertyChanged(nameof(CropCopyAvailability));
        OnPropertyChanged(nameof(FixEverythingNote));
        OnPropertyChanged(nameof(CanReexamine));
        AutoFixAllCommand.NotifyCanExecuteChanged();
        AutoFixImageCommand.NotifyCanExecuteChanged();
        CropCopyCommand.NotifyCanExecuteChanged();
        ReexamineCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Names what <see cref="FixEverythingLabel"/> now does under the unlock it is running under.</summary>
    public string? FixEverythingNote => (RepairAllAvailability.IsAvailable, Entitlement("crop.closeup").IsAvailable) switch
    {
        (true, true) => "This repairs what can be repaired, crops a close-up copy of every photograph with the room "
                      + "and the pixels for one, and then repairs those copies. Nothing is removed and no original is changed.",
        (true, false) => "This repairs what can be repaired. Nothing is removed and no original is changed.",
        (false, true) => "This crops a close-up copy of every photograph with the room and the pixels for one. "
                       + "Nothing is removed and no original is changed.",
        _ => null,
    };

    /// <summary>Said where the button is, so Pass is asked for before anyone clicks rather than from inside the click.</summary>
    public Availability CropCopyAvailability => Selected switch
    {
        null or { IsMissing: true } => Availability.Available,

        // A closer crop that would still fall below the minimums says why rather than being offered.
        { OffersCropCopy: false } tile => tile.CropAdvice is { Tightens: true } && tile.CopyForecast is { } copy && !copy.WouldTrain
            ? Availability.Withheld(CopyTooSmallReason(copy))
            : tile.CropAdvice is not null
                ? Availability.Withheld("The face already fills this frame, so a closer crop would gain nothing.")
                : Availability.Withheld(NoCloseUpReason(tile.Image.Analysis)),

        // The entitlement gates first so Pass is asked for before the path itself checks can say no.
        var tile when Entitlement("crop.closeup") is { IsAvailable: false } locked => locked,

        // No predicted path means there is no data root for the copy to live under.
        var tile when _cropper.PredictedCropPath(tile.Image) is { } predicted
            => HasCropCopyFor(predicted) ? Availability.Withheld(AlreadyHasCropCopy) : Availability.Available,
        _ => Availability.Withheld("The copy needs a chosen data root to live under."),
    };

    /// <summary>Why there is no close-up crop, by what the examination recorded about the face.</summary>
    private static string NoCloseUpReason(ImageAnalysis analysis) =>
        analysis.FaceCount < 0
            ? analysis.FaceDetectFailed ? DetectorFailedReason : NoDetectorReason
            : analysis.FaceCount == 0 || analysis.FaceW <= 0 || analysis.FaceH <= 0 || analysis.Width <= 0 || analysis.Height <= 0
                ? "No face was measured here, so there is no close-up crop to take."
                : "This photograph was examined before face positions were recorded, " +
                  "so there is no close-up crop to take. Import it again to measure one.";

    /// <summary>Why a close-up copy of this photograph would be below the minimum.</summary>
    private static string CopyTooSmallReason(CroppedCopyForecast copy)
    {
        // Chooses one of three sentences by which minimums fail. For example, with ShortSide 700,
        // FaceShortSide 150 and minimums 1024 and 256, both fail and it reads "700px on the short
        // side with a 150px face, under the 1024px and 256px a close-up must reach". The last
        // branch covers a large-enough frame carrying a face below its minimum.
        string size = !copy.MeetsResolutionMin && !copy.MeetsFaceSizeMin
            ? $"{copy.ShortSide}px on the short side with a {copy.FaceShortSide}px face, under " +
              $"the {copy.ResolutionMin}px and {copy.FaceSizeMin}px a close-up must reach"
            : !copy.MeetsResolutionMin
                ? $"{copy.ShortSide}px on the short side, under the {copy.ResolutionMin}px a " +
                  "photograph must reach"
                : $"{copy.ShortSide}px on the short side carrying a {copy.FaceShortSide}px face, " +
                  $"under the {copy.FaceSizeMin}px a close-up must reach";

        // The chosen size clause is set inside one fixed sentence, so all three cases end the same
        // way.
        return $"Cropping adds no pixels, so a close-up copy would be {size}. It could not train, so there is " +
               "no close-up copy to take.";
    }

    /// <summary>Said when the close-up copy of a photograph is already in the set.</summary>
    private const string AlreadyHasCropCopy = "This photograph already has its close-up copy.";

    /// <param name="draft">The shared draft validated images are read from and change.</param>
    public ValidateStep(IWizardProjectDraft draft)
        : this(draft, InertDatasetFixService.Instance, new AvaloniaUiDispatcher(),
            InertThumbnailLoader.Instance, InertCropCopyService.Instance, InertStagedModelLocator.Instance)
    {
    }

    /// <param name="draft">The shared draft validated images are read from and change.</param>
    /// <param name="fixer">Repairs and judges the whole set. In production, the report-applying wrapper.</param>
    /// <param name="dispatcher">Marshals worker progress back onto the UI thread.</param>
    public ValidateStep(IWizardProjectDraft draft, IDatasetFixService fixer, IUiDispatcher dispatcher, IThumbnailLoader thumbnails, ICropCopyService cropper, IStagedModelLocator stagedModels, IImageViewer? viewer = null, IEntitlementWatch? entitlements = null, IDatasetPreparer? preparer = null)
        : this(draft, fixer, dispatcher, thumbnails, cropper, stagedModels,
            BackendPhotographReader.PlatformFoldsCase, viewer, entitlements, preparer)
    {
    }

    /// <summary>
    /// Every constructor ends here. It is the only one that takes the case-folding verdict
    /// directly; the public ones pass the platform's verdict. The six services are required, while
    /// viewer, entitlements and preparer may be null.
    /// </summary>
    internal ValidateStep(IWizardProjectDraft draft, IDatasetFixService fixer, IUiDispatcher dispatcher, IThumbnailLoader thumbnails, ICropCopyService cropper, IStagedModelLocator stagedModels, bool foldCase, IImageViewer? viewer = null, IEntitlementWatch? entitlements = null, IDatasetPreparer? preparer = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(fixer);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(thumbnails);
        ArgumentNullException.ThrowIfNull(cropper);
        ArgumentNullException.ThrowIfNull(stagedModels);

        FoldsCase = foldCase;
        // Created after FoldsCase is set, because PathComparer reads FoldsCase.
        _reasons = new Dictionary<string, SelectionDetail>(PathComparer);
        _draft = draft;
        _fixer = fixer;
        // The default preparer shares this step's fixer, cropper and case rule, so its path
        // decisions agree with the ones made here.
        _preparer = preparer ?? new DatasetPreparer(fixer, cropper, foldCase);
        _dispatcher = dispatcher;
        _thumbnails = thumbnails;
        _cropper = cropper;
        _stagedModels = stagedModels;
        _viewer = viewer;
        _entitlements = entitlements;
        // With a watch attached, any later unlock change refreshes the availabilities through
        // OnEntitlementsChanged.
        if (_entitlements is not null)
        {
            _entitlements.Changed += OnEntitlementsChanged;
        }

        // The first option is the default, and Filename is the fallback branch of the sort switch
        // in RebuildVisible.
        SortOptions = new[]
        {
            new ValidateSortOption("Most ideal first", ValidateSortMode.BestFirst),
            new ValidateSortOption("Needs work first", ValidateSortMode.NeedsWorkFirst),
            new ValidateSortOption("File name", ValidateSortMode.Filename),
        };
        // Assigned to the backing field so that no RebuildVisible runs before any tiles exist.
        _selectedSort = SortOptions[0];

        // Each chip's value is a Framing enum name, which RebuildVisible compares ordinally with
        // EffectiveFraming.ToString(). The tooltips state the face-span bands.
        FramingChips = new[]
        {
            new FilterChipViewModel("Close-up", nameof(Framing.Closeup), RebuildVisible,
                "The face spans more than 33 percent of the frame."),
            new FilterChipViewModel("Medium", nameof(Framing.Medium), RebuildVisible,
                "The face spans 15 to 33 percent of the frame."),
            new FilterChipViewModel("Full body", nameof(Framing.Full), RebuildVisible,
                "The face spans less than 15 percent of the frame."),
            new FilterChipViewModel("Unclear", nameof(Framing.Unknown), RebuildVisible,
                "No single face could be measured."),
        };

        // These values are compared ordinally with each tile's FaceDirection string, so they must
        // match its case exactly.
        DirectionChips = new[]
        {
            new FilterChipViewModel("Front", "front", RebuildVisible),
            new FilterChipViewModel("Left", "left", RebuildVisible),
            new FilterChipViewModel("Right", "right", RebuildVisible),
            new FilterChipViewModel("Up", "up", RebuildVisible),
            new FilterChipViewModel("Down", "down", RebuildVisible),
        };

        // RebuildVisible maps each scope to tile statuses. AtLeastMinimum includes Ideal, and
        // BelowMinimum is its catch-all branch that matches Reject.
        VerdictTabs = new[]
        {
            new ValidateVerdictTab("All", ValidateVerdictScope.All,
                "Every photograph, whatever the verdict."),
            new ValidateVerdictTab("Meets ideal", ValidateVerdictScope.Ideal,
                "Every criterion reads ideal."),
            new ValidateVerdictTab("Meets minimum", ValidateVerdictScope.AtLeastMinimum,
                "Clears every hard gate. The ideal ones are here too."),
            new ValidateVerdictTab("Below minimum", ValidateVerdictScope.BelowMinimum,
                "Fails at least one hard gate."),
        };
        // Starts on All, so at first no verdict narrows the grid.
        _selectedVerdict = VerdictTabs[0];

        // Compared ordinally with each tile's Expression value, the same way the direction chips
        // are.
        ExpressionChips = new[]
        {
            new FilterChipViewModel("Neutral", "neutral", RebuildVisible),
            new FilterChipViewModel("Happy", "happy", RebuildVisible),
            new FilterChipViewModel("Surprised", "surprised", RebuildVisible),
            new FilterChipViewModel("Sad", "sad", RebuildVisible),
            new FilterChipViewModel("Angry", "angry", RebuildVisible),
            new FilterChipViewModel("Other", "other", RebuildVisible,
                "An uncommon expression the classifier could not read as one of the usual five."),
        };

        // A null Kept means no narrowing. True and false are compared with each tile's Include
        // flag.
        KeptTabs = new[]
        {
            new ValidateKeptTab("Either", null, "Kept and not kept together."),
            new ValidateKeptTab("Kept", true, "Photographs you are keeping in the training set."),
            new ValidateKeptTab("Not kept", false, "Photographs you have taken out of the training set."),
        };
        _selectedKept = KeptTabs[0];

        // Each value is a SelectionReason name, matched against the recorded detail's
        // Reason.ToString().
        ReasonChips = new[]
        {
            new FilterChipViewModel("Near-duplicate", nameof(SelectionReason.SetAsideNearDuplicate), RebuildVisible,
                "Nearly the same shot as one that scored higher."),
            new FilterChipViewModel("Below minimum", nameof(SelectionReason.BelowMinimum), RebuildVisible,
                "Fails at least one hard gate, so it was never eligible."),
            new FilterChipViewModel("Places filled", nameof(SelectionReason.PlacesFilled), RebuildVisible,
                "Its framing already had enough better-scoring photographs."),
            new FilterChipViewModel("Look filled", nameof(SelectionReason.LookFilled), RebuildVisible,
                "Its look already had its share of the set."),
            new FilterChipViewModel("Unframed", nameof(SelectionReason.Unframed), RebuildVisible,
                "No face was measured, so it has no framing to place."),
        };

        // Assigned to the backing field, so Validate has a readiness to read even before Enter or
        // any draft change.
        _readiness = new ReadinessSummaryViewModel(draft.EvaluateReadiness());
    }

    /// <summary>Raised when what the wizard may do next could have changed.</summary>
    public event EventHandler? NavigationChanged;

    /// <summary>The shared draft this step reads and changes.</summary>
    public IWizardProjectDraft Draft => _draft;

    /// <summary>
    /// The slot is fixed, and Id derives from it.
    /// </summary>
    public WizardSlot Slot => WizardSlot.Validate;

    /// <summary>
    /// The slot's enum name doubles as the step's identifier.
    /// </summary>
    public string Id => Slot.ToString();

    public string Title => "Your photographs, examined";

    /// <summary>Opening line. Assigned once.</summary>
    public string Lead { get; } =
        "Calletec looked at every photograph and judged it against what a good likeness needs. " +
        "Keep the ones that help, and let it fix what it can.";

    /// <summary>One tile per kept photograph, rebuilt as the draft changes. A fix replaces elements in place.</summary>
    public ObservableCollection<ValidateTileViewModel> Tiles { get; } = [];

    /// <summary>The tiles the current filters and sort settle on. The grid binds this, never <see cref="Tiles"/>.</summary>
    public ObservableCollection<ValidateTileViewModel> VisibleTiles { get; } = [];

    /// <summary>What an ideal photograph and an ideal set look like, one line each.</summary>
    public IReadOnlyList<string> IdealLessons { get; } =
    [
        "A short side of 1600 pixels or more.",
        "The face filling about half of a close-up frame.",
        "Crisp at full size. Blur cannot be repaired.",
        "Exactly one face in the photograph.",
        "A clean JPG or PNG with no added text.",
        "A natural portrait or landscape frame.",
        "Across the set: mostly close-ups, with medium and full-body shots too.",
    ];

    /// <summary>The sort menu's options, in display order.</summary>
    public IReadOnlyList<ValidateSortOption> SortOptions { get; }

    /// <summary>Multi-select. Empty means every framing is shown.</summary>
    public IReadOnlyList<FilterChipViewModel> FramingChips { get; }

    /// <summary>Multi-select. Empty means every direction is shown.</summary>
    public IReadOnlyList<FilterChipViewModel> DirectionChips { get; }

    /// <summary>
    /// Single-select, with All first. A tab other than All turns MissingOnly off.
    /// </summary>
    public IReadOnlyList<ValidateVerdictTab> VerdictTabs { get; }

    /// <summary>Whether any tile's file has gone missing. Decides whether the missing-files filter is offered at all.</summary>
    public bool HasMissing => Tiles.Any(t => t.IsMissing);

    /// <summary>
    /// Names what is missing and why it can no longer be judged. <c>null</c> when nothing is missing, so a
    /// caller cannot show a note that says nothing.
    /// </summary>
    public string? MissingNote
    {
        // Counted from the tiles on every read. SyncTiles raises it whenever the set changes.
        get
        {
            int missing = Tiles.Count(t => t.IsMissing);
            // Three missing files read "3 photographs are no longer on this computer. They are not
            // counted.", with the count formatted in the invariant culture.
            return missing switch
            {
                0 => null,
                1 => "1 photograph is no longer on this computer. It is not counted.",
                _ => $"{missing.ToString(CultureInfo.InvariantCulture)} photographs are no longer on " +
                     "this computer. They are not counted.",
            };
        }
    }

    /// <summary>Multi-select. Empty means the expression criterion is not filtered on.</summary>
    public IReadOnlyList<FilterChipViewModel> ExpressionChips { get; }

    /// <summary>Single-select. Narrows the grid to kept photographs, photographs not kept, or both.</summary>
    public IReadOnlyList<ValidateKeptTab> KeptTabs { get; }

    /// <summary>
    /// SyncTiles raises this after each rebuild. ExpressionSignpost also returns null while it is
    /// false.
    /// </summary>
    public bool HasImages => Tiles.Count > 0;

    /// <summary>
    /// Raised from OnSelectedChanged, since it is derived from Selected.
    /// </summary>
    public bool HasSelection => Selected is not null;

    /// <summary>
    /// A label-balance note about the expressions, or <c>null</c> when there is nothing actionable to say.
    /// </summary>
    public string? ExpressionHint
    {
        get
        {
            // Only kept photographs that carry a reading are counted, so unticked or unread
            // photographs cannot trigger the hint.
            List<string> expressions = Tiles.Where(t => t.Include && t.Expression is not null)
                .Select(t => t.Expression!)
                .ToList();

            // Fewer than eight readings are too few to judge balance, so nothing is said.
            if (expressions.Count < 8)
            {
                return null;
            }

            // For example, 10 readings with 9 neutral give 2 distinct values and a top count of 9,
            // which is at least 8.5, so the hint shows. With 8 neutral, 8 is below 8.5 and the
            // hint stays null. A single distinct value always shows the hint.
            int distinct = expressions.Distinct(StringComparer.Ordinal).Count();
            int mostCommon = expressions.GroupBy(e => e, StringComparer.Ordinal).Max(g => g.Count());
            if (distinct > 1 && mostCommon < expressions.Count * 0.85)
            {
                return null;
            }

            return "Nearly every kept photograph wears the same expression. Add variety.";
        }
    }

    /// <summary>
    /// Whether this step is listening to <see cref="_draft"/>'s changes.
    /// </summary>
    internal bool IsFollowingTheDraft { get; private set; }

    /// <summary>
    /// Attach to <see cref="_draft"/> and adopt the tiles, building none if its images are already there.
    /// </summary>
    public void Initialize() => Follow();

    /// <summary>
    /// The grid is refreshed on every arrival, and staged-model properties are raised again because
    /// a model may have been fetched elsewhere since the last visit.
    /// </summary>
    public void Enter(WizardDirection direction)
    {
        // A no-op once attached.
        Follow();
        // Runs even straight after Follow's own sync. When nothing changed it only starts
        // thumbnail loads that are still outstanding.
        SyncTiles();
        // Re-evaluates readiness, so Validate reflects the draft as it stands on arrival.
        Recompute();
        OnPropertyChanged(nameof(IsExpressionModelStaged));
        OnPropertyChanged(nameof(IsFaceQualityModelStaged));
        OnPropertyChanged(nameof(ExpressionSignpost));
        OnPropertyChanged(nameof(OffersReexamine));
        OnPropertyChanged(nameof(CanReexamine));
        ReexamineCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Blocks with the first blocking issue when there is one, or a general sentence when readiness
    /// fails without naming one.
    /// </summary>
    public WizardValidation Validate()
    {
        bool ready = Readiness.ReadyToTrain;

        return ready ? WizardValidation.Valid : WizardValidation.Blocked(
            Readiness.BlockingIssues.Count > 0 ? Readiness.BlockingIssues[0] : "This set is not ready to train yet.");
    }

    /// <summary>
    /// Leaving this step is never held back, in either direction.
    /// </summary>
    public LeaveVerdict Leave(WizardDirection direction) => LeaveVerdict.Allow;

    /// <summary>
    /// The flag is set before subscribing, so a second call, from Initialize and then Enter, never
    /// adds a second handler.
    /// </summary>
    private void Follow()
    {
        if (IsFollowingTheDraft)
        {
            return;
        }

        IsFollowingTheDraft = true;
        _draft.Changed += OnDraftChanged;
        SyncTiles();
    }

    /// <summary>This slot is never skipped.</summary>
    /// <returns>Always <c>false</c>.</returns>
    public bool ShouldSkip() => false;

    /// <summary>
    /// The selector needs at least one present, passing, framed photograph to place. Without one
    /// the command stays disabled.
    /// </summary>
    private bool CanKeepBestSet()
    {
        return !IsFixing && Tiles.Any(t => !t.IsMissing && !t.IsFail && t.EffectiveFraming != Framing.Unknown);
    }

    /// <summary>
    /// Ticks the offered set and reports why.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanKeepBestSet))]
    private void KeepBestSet()
    {
        RepairOutcome = null;
        RepairError = null;

        // Missing files are left out of the candidates. The loop below then unticks them, because
        // their paths can never be in the kept set.
        List<ValidateTileViewModel> candidates = Tiles.Where(t => !t.IsMissing).ToList();
        List<DraftImage> looked = new();
        looked.AddRange(candidates.Select(t => t.Image));
        // Looks are computed over the same candidates, so every candidate's path has an entry to
        // read below.
        Dictionary<string, string> looks = DraftLooks.Of(new ReadOnlyCollection<DraftImage>(looked));
        // Each candidate passes its framing, score, facing, whether it clears the hard gates, its
        // perceptual hash and expression, together with the draft's readiness targets.
        AutoSelectOutcome outcome = DatasetAutoSelector.Select(candidates
            .Select(t => new AutoSelectCandidate(
                t.Path,
                t.EffectiveFraming,
                t.Score,
                t.FaceDirection,
                !t.IsFail,
                t.Image.Analysis.Phash,
                t.Expression,
                looks[t.Image.Path]))
            .ToList(), _draft.EvaluateReadiness().Targets);

        // Copied with this step's comparer, so lookups by tile path follow the platform's case
        // rule. A null reason map leaves the dictionary empty.
        _reasons = outcome.Reasons is null
            ? new Dictionary<string, SelectionDetail>(PathComparer)
            : new Dictionary<string, SelectionDetail>(outcome.Reasons, PathComparer);

        HashSet<string> kept = outcome.KeptPaths.ToHashSet(PathComparer);
        using (_draft.DeferChanges())
        {
            foreach (ValidateTileViewModel tile in Tiles)
            {
                // Every tile, missing ones included, is set, so the ticks match the selector's
                // choice exactly.
                tile.Include = kept.Contains(tile.Path);
            }
        }

        // For example, 12 close-ups, 5 medium and 3 full-body give "Kept 20 photographs: 12
        // close-up, 5 medium, 3 full-body."
        int total = outcome.Closeup + outcome.Medium + outcome.Full;
        string noun = total == 1 ? "photograph" : "photographs";
        string line = string.Format(CultureInfo.InvariantCulture,
            "Kept {0} {1}: {2} close-up, {3} medium, {4} full-body.",
            total, noun, outcome.Closeup, outcome.Medium, outcome.Full);
        // The near-duplicate clause is added only when something was set aside, in its singular or
        // plural form.
        if (outcome.SetAside > 0)
        {
            line += outcome.SetAside == 1
                ? " Set aside 1 near-duplicate."
                : string.Format(CultureInfo.InvariantCulture, " Set aside {0} near-duplicates.", outcome.SetAside);
        }

        // Set only after the deferral block has closed. Any draft change raised as it closes would
        // otherwise clear this summary and mark the fresh reasons stale.
        SelectionOutcome = line;
        ReasonsAreStale = false;
        OnPropertyChanged(nameof(SelectedReason));
        OnPropertyChanged(nameof(ReasonAgeNote));
        OnPropertyChanged(nameof(HasReasonData));
        // The kept and why-not-kept filters depend on what was just written, so the grid is
        // rebuilt.
        RebuildVisible();
    }

    /// <summary>
    /// Also the command's CanExecute, so the button is disabled during any other operation.
    /// </summary>
    private bool CanCropCopy(ValidateTileViewModel? tile) =>
        !IsFixing && tile is not null && CanCropCopyFor(tile);

    /// <summary>Whether any visible tile's file name is the copy the cropper would name, by the one rule both use.</summary>
    private bool HasCropCopyFor(string predictedPath)
    {
        // Checks every tile in the set, filtered or not, so a copy hidden by a filter still counts
        // as already taken.
        return CropCopyRule.AlreadyInSet(Tiles.Select(t => t.Path), predictedPath);
    }

    /// <summary>The reason the shown score was given, in words, or <c>null</c> when there is none to show.</summary>
    public string? SelectedReason =>
        Selected is { } tile && _reasons.TryGetValue(tile.Path, out SelectionDetail? detail)
            ? SelectionReasonText.For(detail)
            : null;

    /// <summary>Said when the recorded reasons describe a set that has changed since they were given.</summary>
    public string? ReasonAgeNote =>
        !ReasonsAreStale || !HasReasonData
            ? null
            : "These reasons describe the last automatic selection, not the current set.";

    /// <summary>
    /// The verified crop that becomes its own photograph. The copy runs the checks from the outside, so
    /// it can still end up below minimum - then it is shown and flagged like any other tile, but kept off.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCropCopy))]
    private async Task CropCopyAsync(ValidateTileViewModel? tile)
    {
        // Checked again because the command can be invoked while another operation holds IsFixing.
        if (tile is null || IsFixing)
        {
            return;
        }

        // Claims the shared gate before the first await, so every changing command is disabled for
        // the whole crop.
        IsFixing = true;
        FixPercent = 0;
        FixMessage = "Cropping a close-up copy.";
        RepairOutcome = null;
        RepairError = null;

        try
        {
            // Each snapshot is posted to the UI thread, because the cropper may report from a
            // worker.
            var report = new SynchronousProgress<JobProgress>(
                snapshot => _dispatcher.Post(() => ApplyFixProgress(snapshot)));

            // ConfigureAwait(true) resumes on the UI context, where the draft and the bound
            // properties are touched next.
            DraftImage? copy = await _cropper
                .CropCopyAsync(_draft.SubjectClass, _draft.TrainingSettings.Resolution, tile.Image, report,
                    CancellationToken.None)
                .ConfigureAwait(true);

            if (copy is null)
            {
                // The buttons only offer a copy the cropper can write and that does not already exist,
                // so this is the loser of a race rather than a refusal worth working out.
                RepairError = "The crop could not run for this photograph.";
                return;
            }

            // Read from the copy before it is added. The copy carries its own verdict, and a copy
            // below minimum arrives unticked.
            bool passes = copy.Include && !copy.IsMissing;
            // The lookup below expects the draft's change handling to have run SyncTiles and
            // RebuildVisible already, so a copy that passes the current filters is in VisibleTiles
            // by now.
            _draft.AddImage(copy);

            // Matched by the same DraftImage instance rather than by path.
            ValidateTileViewModel? copyTile = VisibleTiles.FirstOrDefault(t => ReferenceEquals(t.Image, copy));
            if (copyTile is not null)
            {
                Selected = copyTile;
            }

            // The score is formatted in the invariant culture, so it reads the same in every
            // locale.
            string verdict = string.Format(CultureInfo.InvariantCulture,
                "Added a close-up copy. It scores {0}", copy.Score);
            RepairOutcome = passes
                ? verdict + ". The original is kept as well."
                : verdict + " and reads below minimum, so it is not kept. The original is unchanged.";

            // Said here rather than left for the tile grid to catch up to, because a tile filtered
            // elsewhere is no tile at all when the new photograph is the one on screen.
            if (copyTile is null)
            {
                RepairOutcome += " The filter is hiding the copy.";
            }

            // The original now has its copy, so its offer is asked again and can turn to
            // AlreadyHasCropCopy.
            OnPropertyChanged(nameof(CropCopyAvailability));
        }
        catch (Exception failure) when (failure is InvalidOperationException or IOException
            or UnauthorizedAccessException or JsonException)
        {
            // Only these four failure types become a sentence here. Any other exception leaves the
            // command, though finally still releases the gate.
            RepairError = "The crop did not finish. " + NormalizeReason(failure,
                "Calletec could not finish preparing your photographs. Your photographs are unchanged, and nothing left this machine.");
        }
        finally
        {
            // Releases the gate on every path, including the early return for a null copy.
            IsFixing = false;
            FixPercent = 0;
            FixMessage = null;
        }
    }

    /// <summary>
    /// Requires the tile to still be in the set, so a stale tile whose image has been replaced is
    /// refused.
    /// </summary>
    private bool CanRemoveImage(ValidateTileViewModel? tile) =>
        !IsFixing && tile is not null && Tiles.Contains(tile);

    /// <summary>
    /// Takes this photograph out of the set and remembers that it was taken out. The file is not deleted.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveImage))]
    private void RemoveImage(ValidateTileViewModel? tile)
    {
        // Checked again because the command can be invoked directly while a run holds the gate.
        if (!CanRemoveImage(tile))
        {
            return;
        }

        // Captured before removal, because the tile is detached once the draft drops its image.
        string removedFile = tile!.FileName;
        string removedPath = tile.Path;
        RepairError = null;

        bool removed;
        // Removing and remembering happen in one deferral. The taken-out list is what CanBulkCrop
        // reads, so a removed copy is not cropped again by the whole-set pass.
        using (_draft.DeferChanges())
        {
            removed = _draft.RemoveImage(tile.Image);
            if (removed)
            {
                _draft.RememberTakenOut(tile.Image);
            }
        }

        // A draft that did not hold the image changes nothing and reports nothing.
        if (!removed)
        {
            return;
        }

        // The reason goes too, so HasReasonData and the why-not-kept filter stop counting the
        // photograph.
        _reasons.Remove(removedPath);

        RepairOutcome = $"Removed {removedFile} from this set. The file is still on this computer.";
        OnPropertyChanged(nameof(CropCopyAvailability));
        OnPropertyChanged(nameof(HasReasonData));
        OnPropertyChanged(nameof(ReasonAgeNote));
    }

    /// <summary>
    /// Needs a viewer, a present file and a non-blank path.
    /// </summary>
    private bool CanShowFullSize(ValidateTileViewModel? tile) =>
        _viewer is not null && tile is not null && !tile.IsMissing && !string.IsNullOrWhiteSpace(tile.Path);

    [RelayCommand(CanExecute = nameof(CanShowFullSize))]
    private void ShowFullSize(ValidateTileViewModel? tile)
    {
        // Checked again because the command can run without CanExecute having been consulted.
        if (!CanShowFullSize(tile))
        {
            return;
        }

        _viewer!.Show(tile!.Path, PathLeaf.Of(tile.Path));
    }

    /// <summary>
    /// The setter refuses null and rebuilds the grid only on a real change.
    /// </summary>
    public ValidateSortOption SelectedSort
    {
        get => _selectedSort;
        set
        {
            if (RefusedDeselection(value, nameof(SelectedSort)))
            {
                return;
            }

            if (SetProperty(ref _selectedSort, value))
            {
                RebuildVisible();
            }
        }
    }

    /// <summary>
    /// As with SelectedSort, a null value is refused and an unchanged value does nothing.
    /// </summary>
    public ValidateVerdictTab SelectedVerdict
    {
        get => _selectedVerdict;
        set
        {
            if (RefusedDeselection(value, nameof(SelectedVerdict)))
            {
                return;
            }

            if (!SetProperty(ref _selectedVerdict, value))
            {
                return;
            }

            // Selecting a verdict tab leaves missing-files mode.
            if (value.Scope is not ValidateVerdictScope.All)
            {
                // MissingOnly's change handler resets the verdict only when turned on, so turning
                // it off here does not undo this tab.
                MissingOnly = false;
            }

            RebuildVisible();
        }
    }

    /// <summary>
    /// Refuses null like the other tab selectors, then rebuilds on a real change.
    /// </summary>
    public ValidateKeptTab SelectedKept
    {
        get => _selectedKept;
        set
        {
            if (RefusedDeselection(value, nameof(SelectedKept)))
            {
                return;
            }

            if (SetProperty(ref _selectedKept, value))
            {
                RebuildVisible();
            }
        }
    }

    /// <summary>Multi-select. Empty means no "why not kept" criterion is applied.</summary>
    public IReadOnlyList<FilterChipViewModel> ReasonChips { get; }

    /// <summary>Whether any tile carries a recorded reason. Hides the panel the same way <see cref="HasDirectionData"/> does.</summary>
    public bool HasReasonData => _reasons.Count > 0 && Tiles.Any(t => _reasons.ContainsKey(t.Path));

    /// <summary>Whether any tile has been classified, so the expression filter is offered rather than dead.</summary>
    public bool HasExpressionData => Tiles.Any(t => t.Expression is not null);

    /// <summary>Whether any tile has been given a direction, so the panel is shown rather than an empty filter.</summary>
    public bool HasDirectionData => Tiles.Any(t => t.FaceDirection is not null);

    /// <summary>Said below the grid while anything narrows it, so a filtered-down view is never mistaken for the whole set.</summary>
    public string? FilterSummary =>
        AnyFilterIsOn
            ? string.Format(CultureInfo.InvariantCulture, "Showing {0} of {1} photographs.", VisibleTiles.Count, Tiles.Count)
            : null;

    /// <summary>Whether anything the user switched on is narrowing <see cref="VisibleTiles"/>.</summary>
    private bool AnyFilterIsOn =>
        SelectedVerdict.Scope is not ValidateVerdictScope.All
        || SelectedKept.Kept is not null
        || HasMissing && MissingOnly
        || AnyMoreFilterIsOn;

    /// <summary>
    /// Whether anything sitting behind <see cref="MoreFiltersOpen"/> is carrying weight. Pairs with
    /// <see cref="MoreFiltersNote"/> so a closed panel never hides a set narrowing <see cref="VisibleTiles"/>.
    /// </summary>
    private bool AnyMoreFilterIsOn =>
        FramingChips.Any(c => c.IsSelected)
        || (HasDirectionData && DirectionChips.Any(c => c.IsSelected))
        || (HasExpressionData && ExpressionChips.Any(c => c.IsSelected))
        || (HasReasonData && ReasonChips.Any(c => c.IsSelected));

    /// <summary>
    /// While the panel is closed, names every filter behind it that is on, so a narrowed grid always says where to look.
    /// </summary>
    public string? MoreFiltersNote
    {
        get
        {
            if (MoreFiltersOpen)
            {
                return null;
            }

            List<string> switchedOn = new();
            if (FramingChips.Any(c => c.IsSelected))
            {
                switchedOn.Add("framing");
            }

            if (HasDirectionData && DirectionChips.Any(c => c.IsSelected))
            {
                switchedOn.Add("facing");
            }

            if (HasExpressionData && ExpressionChips.Any(c => c.IsSelected))
            {
                switchedOn.Add("expression");
            }

            if (HasReasonData && ReasonChips.Any(c => c.IsSelected))
            {
                switchedOn.Add("why-not-kept");
            }

            return switchedOn.Count switch
            {
                0 => null,
                1 => $"The {switchedOn[0]} filter is on.",
                _ => $"The {string.Join(", ", switchedOn.Take(switchedOn.Count - 1))} and {switchedOn[^1]} filters are on.",
            };
        }
    }

    /// <summary>
    /// Filters in a fixed order and then sorts. Missing-only excludes the verdict tab, and each
    /// chip filter applies only while its data exists, so a chip left selected after its data
    /// vanished cannot empty the grid.
    /// </summary>
    private void RebuildVisible()
    {
        HashSet<string> framing = FramingChips.Where(c => c.IsSelected).Select(c => c.Value).ToHashSet(StringComparer.Ordinal);
        HashSet<string> facing = DirectionChips.Where(c => c.IsSelected).Select(c => c.Value).ToHashSet(StringComparer.Ordinal);

        IEnumerable<ValidateTileViewModel> query = Tiles;

        // HasMissing guards against a MissingOnly left on after the last missing file was removed,
        // which would otherwise show an empty grid.
        if (HasMissing && MissingOnly)
        {
            query = query.Where(t => t.IsMissing);
        }
        else if (SelectedVerdict.Scope is not ValidateVerdictScope.All)
        {
            // The verdict tabs never show missing files, because those can no longer be judged.
            query = query.Where(t =>
                !t.IsMissing && SelectedVerdict.Scope switch
                {
                    ValidateVerdictScope.Ideal => t.Status == EvaluationStatus.Ideal,
                    ValidateVerdictScope.AtLeastMinimum => t.Status is EvaluationStatus.Ideal or EvaluationStatus.Min,
                    _ => t.Status == EvaluationStatus.Fail,
                });
        }

        if (framing.Count > 0)
        {
            // Framing chips apply even without measured data; an unmeasured face has the Unknown
            // framing, which has its own chip.
            query = query.Where(t => framing.Contains(t.EffectiveFraming.ToString()));
        }

        if (facing.Count > 0 && HasDirectionData)
        {
            query = query.Where(t => t.FaceDirection is { } direction && facing.Contains(direction));
        }

        HashSet<string> expression = ExpressionChips.Where(c => c.IsSelected).Select(c => c.Value).ToHashSet(StringComparer.Ordinal);
        if (expression.Count > 0 && HasExpressionData)
        {
            query = query.Where(t => t.Expression is { } value && expression.Contains(value));
        }

        if (SelectedKept.Kept is { } wantKept)
        {
            query = query.Where(t => t.Include == wantKept);
        }

        // "Why not kept" is a lookup into what the last automatic selection recorded.
        HashSet<string> dropped = ReasonChips.Where(c => c.IsSelected).Select(c => c.Value).ToHashSet(StringComparer.Ordinal);
        if (dropped.Count > 0 && HasReasonData)
        {
            // While reason chips are on, a tile with no recorded reason is excluded along with
            // those whose reason was not picked.
            query = query.Where(t => _reasons.TryGetValue(t.Path, out SelectionDetail? detail)
                && dropped.Contains(detail.Reason.ToString()));
        }

        // Ties on score fall back to file name, ignoring case. For example, scores 80 for "b.jpg",
        // 80 for "A.jpg" and 60 for "c.jpg" sort as A.jpg, b.jpg, c.jpg under BestFirst and as
        // c.jpg, A.jpg, b.jpg under NeedsWorkFirst.
        IOrderedEnumerable<ValidateTileViewModel> ordered;
        switch (SelectedSort.Mode)
        {
            case ValidateSortMode.BestFirst:
                ordered = query.OrderByDescending(t => t.Score)
                    .ThenBy(t => t.FileName, StringComparer.OrdinalIgnoreCase);
                break;
            case ValidateSortMode.NeedsWorkFirst:
                ordered = query.OrderBy(t => t.Score)
                    .ThenBy(t => t.FileName, StringComparer.OrdinalIgnoreCase);
                break;
            default:
                ordered = query.OrderBy(t => t.FileName, StringComparer.OrdinalIgnoreCase);
                break;
        }

        // Materialised once, so the filters and sort run a single time before the comparison
        // below.
        List<ValidateTileViewModel> next = ordered.ToList();

        // The sort settles the order; rewriting the collection only when it changed spares the grid a
        // rebuild on every recompute.
        if (!next.SequenceEqual(VisibleTiles))
        {
            VisibleTiles.Clear();
            foreach (ValidateTileViewModel tile in next)
            {
                VisibleTiles.Add(tile);
            }

            // The selected tile may be the one the new filters dropped.
            if (Selected is not null && !VisibleTiles.Contains(Selected))
            {
                // Cleared rather than advanced, because the caption under the grid speaks for it now.
                Selected = null;
            }
        }

        // Raised on every rebuild, because the counts and active filters can change even when the
        // visible sequence does not.
        OnPropertyChanged(nameof(FilterSummary));
        OnPropertyChanged(nameof(MoreFiltersNote));
    }

    /// <summary>
    /// Declines a selection that would leave nothing selected: the review grid's only way to open an item is
    /// its single selection, and ListBox lets a click clear it, which would leave these remembered choices
    /// driving a sort none of them is on.
    /// </summary>
    private bool RefusedDeselection<T>(T value, string property) where T : class
    {
        // Raising the change with the stored value unchanged makes the bound control read its old
        // selection back in.
        if (value is not null)
        {
            return false;
        }

        OnPropertyChanged(property);
        return true;
    }

    /// <summary>
    /// Non-null when the expression and face-usability passes need re-reading over photographs imported before
    /// they existed, since neither is stored on a draft. Names whichever was asked for, and says where a model
    /// that cannot be fetched here is not - rather than silently doing nothing.
    /// </summary>
    public string? ExpressionSignpost
    {
        get
        {
            if (!HasImages)
            {
                return null;
            }

            // Outstanding means a model is here, some present photograph lacks its reading, and
            // that pass has not run since the set last gained a file.
            bool expressionOutstanding = ExpressionNeedsReading && !_reexaminedExpression;
            bool qualityOutstanding = FaceQualityNeedsReading && !_reexaminedFaceQuality;
            // Missing means some present photograph lacks a reading and the model for it is not on
            // this machine.
            bool expressionMissing = AnyReadablePhotographLacksExpression && !IsExpressionModelStaged;
            bool qualityMissing = AnyReadablePhotographLacksFaceQuality && !IsFaceQualityModelStaged;

            string? available = (expressionOutstanding, qualityOutstanding) switch
            {
                (true, true) => "The expression and face usability models are here. Read these photographs again to use them.",
                (true, false) => "The expression model is here. Read these photographs again to use it.",
                (false, true) => "The face usability model is here. Read these photographs again to use it.",
                _ => null,
            };

            string? missing = (expressionMissing, qualityMissing) switch
            {
                (true, true) => "Reading expression and face usability needs the optional models. Fetch them in Settings.",
                (true, false) => "Reading expression needs an optional model. Fetch it in Settings.",
                (false, true) => "Reading face usability needs an optional model. Fetch it in Settings.",
                _ => null,
            };

            // The two halves are joined with a space when both apply, so one line can say what can
            // be read now and what needs fetching.
            return (available, missing) switch
            {
                (null, null) => null,
                (_, null) => available,
                (null, _) => missing,
                _ => available + " " + missing,
            };
        }
    }

    /// <summary>Whether any photograph still on this computer carries no expression reading.</summary>
    private bool AnyReadablePhotographLacksExpression => Tiles.Any(t => !t.IsMissing && t.Expression is null);

    /// <summary>
    /// The face-usability counterpart of the line above, read from each tile's FaceQuality.
    /// </summary>
    private bool AnyReadablePhotographLacksFaceQuality => Tiles.Any(t => !t.IsMissing && t.FaceQuality is null);

    /// <summary>
    /// Whether the optional expression model is on this machine. Read afresh every time the step becomes
    /// visible, because Settings may have just fetched it.
    /// </summary>
    public bool IsExpressionModelStaged => _stagedModels.PathIfStaged("expression-ferplus") is not null;

    /// <summary>
    /// The same presence check for the face-usability model, read afresh on each access.
    /// </summary>
    public bool IsFaceQualityModelStaged => _stagedModels.PathIfStaged("face-quality-ediffiqa") is not null;

    /// <summary>
    /// True only when a reading could actually be taken now: the model is present and there is a
    /// photograph without one.
    /// </summary>
    private bool ExpressionNeedsReading => IsExpressionModelStaged && AnyReadablePhotographLacksExpression;

    /// <summary>
    /// The face-usability counterpart of ExpressionNeedsReading.
    /// </summary>
    private bool FaceQualityNeedsReading => IsFaceQualityModelStaged && AnyReadablePhotographLacksFaceQuality;

    /// <summary>
    /// Whether there is still something left for <see cref="ReexamineCommand"/> to do that has not already been done.
    /// </summary>
    public bool OffersReexamine => !IsFixing
        && ((ExpressionNeedsReading && !_reexaminedExpression)
            || (FaceQualityNeedsReading && !_reexaminedFaceQuality));

    /// <summary>
    /// Also withheld while the feature itself is locked, so the button is never offered for a click that
    /// could only be refused.
    /// </summary>
    public bool CanReexamine => OffersReexamine && ReexamineAvailability.IsAvailable;

    /// <summary>
    /// Offered while a repair is unlocked and some photograph is fixable, or while a close-up copy can still be taken.
    /// </summary>
    private bool CanAutoFixAll() =>
        !IsFixing
        && (RepairAllAvailability.IsAvailable && Tiles.Any(t => t.IsFixable) || Tiles.Any(CanBulkCrop));

    /// <summary>
    /// A tile the bulk crop could copy, unless that copy was once taken out of the set.
    /// </summary>
    private bool CanBulkCrop(ValidateTileViewModel tile) =>
        CanCropCopyFor(tile, out string? predicted)
        && !CropCopyRule.WasTakenOut(_draft.TakenOut, predicted);

    /// <summary>
    /// For callers that need only the answer and not the predicted path.
    /// </summary>
    private bool CanCropCopyFor(ValidateTileViewModel tile) => CanCropCopyFor(tile, out _);

    /// <summary>
    /// Checks run cheapest first: entitlement, then whether the tile offers a crop, then the
    /// predicted path, then whether that copy already exists. The out path is non-null only when it
    /// returns true.
    /// </summary>
    private bool CanCropCopyFor(ValidateTileViewModel tile, [NotNullWhen(true)] out string? predictedPath)
    {
        predictedPath = null;
        if (!Entitlement("crop.closeup").IsAvailable || !tile.OffersCropCopy)
        {
            return false;
        }

        predictedPath = _cropper.PredictedCropPath(tile.Image);
        return predictedPath is not null && !HasCropCopyFor(predictedPath);
    }

    /// <summary>
    /// Needs the single-repair unlock and a tile the fixer can repair.
    /// </summary>
    private bool CanAutoFixImage(ValidateTileViewModel? tile) =>
        !IsFixing && RepairOneAvailability.IsAvailable && tile is { IsFixable: true };

    /// <summary>
    /// The whole-set button hands everything to the preparer rather than repairing tile by tile.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAutoFixAll))]
    private Task AutoFixAllAsync() => RunThoroughAsync();

    /// <summary>
    /// A null tile completes at once and starts nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAutoFixImage))]
    private Task AutoFixImageAsync(ValidateTileViewModel? tile) =>
        tile is not null ? RunFixAsync([tile]) : Task.CompletedTask;

    /// <summary>
    /// Reads the photographs again with whichever optional models are here.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReexamine))]
    private Task ReexamineAsync() => RunReexamineAsync();

    /// <summary>
    /// Runs the expression and, when present, the face-usability pass over every non-missing image and
    /// keeps what was read for each photograph it could. This changes what is known about a photograph
    /// without rewriting its file.
    /// </summary>
    private async Task RunReexamineAsync()
    {
        // Missing files are never sent to be read. With none left, nothing starts and the gate
        // stays free.
        List<ValidateTileViewModel> targets = Tiles.Where(t => !t.IsMissing).ToList();
        if (IsFixing || targets.Count == 0)
        {
            return;
        }

        IsFixing = true;
        FixPercent = 0;
        FixMessage = "Reading the photographs again.";
        RepairOutcome = null;
        RepairError = null;

        // What each model pass ran for, snapshotted before the pass can change it.
        bool forExpression = ExpressionNeedsReading;
        bool forQuality = FaceQualityNeedsReading;

        // A reading is taken only from a model that was there when the pass was asked. A model fetched
        // while the pass was running enriches the next pass instead.
        bool expressionModelStaged = IsExpressionModelStaged;
        // Taken before the await, so the gating below reflects the models that were present when
        // the pass was asked for.
        bool qualityModelStaged = IsFaceQualityModelStaged;

        try
        {
            List<DraftImage> images = targets.Select(t => t.Image).ToList();
            var report = new SynchronousProgress<JobProgress>(
                snapshot => _dispatcher.Post(() => ApplyFixProgress(snapshot)));

            // The results are matched back by their original path, and a photograph the fixer
            // could not read may have no result at all.
            IReadOnlyList<FixedImage> results = await _fixer
                .ReexamineAsync(_draft.SubjectClass, _draft.TrainingSettings.Resolution, images, report, CancellationToken.None)
                .ConfigureAwait(true);

            // A pass whose model was absent keeps the earlier reading, so a result computed
            // without that model never erases one.
            ApplyReexamineResults(results, keepExpression: !expressionModelStaged, keepFaceQuality: !qualityModelStaged);
            // Or-assigned so that a flag once set stays set until SyncTiles sees a new path, and
            // it is set only for a pass whose model was there.
            _reexaminedExpression |= expressionModelStaged;
            _reexaminedFaceQuality |= qualityModelStaged;
            RepairOutcome = DescribeReexamine(results, images.Count, forExpression, forQuality);
        }
        catch (Exception failure) when (failure is InvalidOperationException or IOException
            or UnauthorizedAccessException or JsonException)
        {
            RepairError = $"The photographs could not be read again. {NormalizeReason(failure, "Calletec could not finish examining your photographs. Your photographs are unchanged, and nothing left this machine.")}";
        }
        finally
        {
            IsFixing = false;
            FixPercent = 0;
            FixMessage = null;
            // The reexamined flags may have changed, and these properties are computed from them,
            // so they are raised after the gate has been released.
            OnPropertyChanged(nameof(OffersReexamine));
            OnPropertyChanged(nameof(CanReexamine));
            OnPropertyChanged(nameof(ExpressionSignpost));
            ReexamineCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Names what was actually read, which differs from what was asked for when a photograph had no face.</summary>
    private string DescribeReexamine(IReadOnlyList<FixedImage> results, int readCount, bool forExpression, bool forQuality)
    {
        // The counts below come from the tiles after the results were applied, not from the
        // results themselves. With no results there is nothing to count.
        if (results.Count == 0)
        {
            return "Nothing could be read again.";
        }

        int expressionKept = Tiles.Count(t => !t.IsMissing && t.Expression is not null);
        int qualityKept = Tiles.Count(t => !t.IsMissing && t.FaceQuality is not null);
        // With neither pass asked for, the wording falls back to the expression sentences.
        string subject = (forExpression, forQuality) switch
        {
            (true, true) => "an expression and a face usability reading",
            (false, true) => "a face usability reading",
            _ => "an expression",
        };
        string none = (forExpression, forQuality) switch
        {
            (true, true) => "no expression and no face usability reading",
            (false, true) => "no face usability reading",
            _ => "no expression",
        };
        int kept = (forExpression, forQuality) switch
        {
            (true, true) => Tiles.Count(t => !t.IsMissing && t.Expression is not null && t.FaceQuality is not null),
            (false, true) => qualityKept,
            _ => expressionKept,
        };
        // Example with 10 photographs and both passes: 8 carry an expression and 6 a face reading,
        // 6 carry both. Kept is 6 and read is 8, so the split sentence says "8 of 10" and "6 of
        // 10".
        int read = (forExpression, forQuality) switch
        {
            (true, true) => Math.Max(expressionKept, qualityKept),
            (false, true) => qualityKept,
            _ => expressionKept,
        };

        if (read == 0)
        {
            return $"Read again. No readable face was found, so these carry {none}.";
        }

        // Every present photograph carries what was asked for, so the sentence is chosen by
        // singular or plural.
        if (kept >= readCount)
        {
            return readCount == 1
                ? $"Read again. The photograph now carries {subject}."
                : $"Read again. All {readCount} photographs now carry {subject}.";
        }

        return (forExpression, forQuality) switch
        {
            (true, true) when kept != expressionKept || kept != qualityKept =>
                $"Read again. {expressionKept} of {readCount} photographs carry an expression " +
                $"and {qualityKept} of {readCount} a face usability reading.",
            _ => $"Read again. {kept} of {readCount} photographs carry {subject}. The rest have no readable face.",
        };
    }

    /// <summary>
    /// Each result replaces the draft's record in place, carrying the user's choices over, so the
    /// draft's change handling rebuilds the tiles around the new records.
    /// </summary>
    private void ApplyReexamineResults(IReadOnlyList<FixedImage> results, bool keepExpression, bool keepFaceQuality)
    {
        string? selectedPath = Selected?.Path;
        foreach (FixedImage result in results)
        {
            // Results whose path no longer matches a tile, for example a photograph removed during
            // the pass, are skipped.
            ValidateTileViewModel? tile = Tiles.FirstOrDefault(t => string.Equals(t.Path, result.OriginalPath, PathComparison));
            if (tile is null)
            {
                continue;
            }

            DraftImage current = tile.Image;

            // A pass whose model was not there when it was asked keeps the photograph's earlier reading,
            // whatever this one returned.
            ImageAnalysis analysis = result.Analysis;
            ImageEvaluation evaluation = result.Evaluation;
            bool changed = false;

            if (keepExpression && current.Analysis.Expression is not null)
            {
                analysis = analysis with { Expression = current.Analysis.Expression };
                changed = true;
            }

            if (keepFaceQuality && current.Analysis.FaceQuality is not null)
            {
                analysis = analysis with { FaceQuality = current.Analysis.FaceQuality };
                changed = true;
            }

            // A kept earlier reading is judged again, so the verdict matches what the photograph carries.
            if (changed)
            {
                // Judged again only when an earlier reading was kept. Otherwise the fixer's own
                // evaluation stands.
                evaluation = ImageEvaluator.Evaluate(analysis, _draft.SubjectClass, _draft.TrainingSettings.Resolution);
            }

            // The new analysis and verdict come from the pass, while ticks, captions, overrides
            // and prepared paths are the user's or earlier work and carry over unchanged.
            var replacement = new DraftImage(analysis, evaluation)
            {
                Include = current.Include,
                Choice = current.Choice,
                Caption = current.Caption,
                FramingOverride = current.FramingOverride,
                FacingOverride = current.FacingOverride,
                PreparedPath = current.PreparedPath,
                FrameSource = current.FrameSource,
            };

            // Found by the current instance, so a record already replaced elsewhere is skipped
            // rather than overwritten.
            int index = _draft.Images.IndexOf(current);
            if (index >= 0)
            {
                _draft.Images[index] = replacement;
            }
        }

        // The tile objects were replaced in place by SyncTiles, so the one in selection now wraps a
        // stale image even though its path is unchanged.
        if (selectedPath is not null)
        {
            Selected = Tiles.FirstOrDefault(t => string.Equals(t.Path, selectedPath, PathComparison));
        }
    }

    /// <summary>
    /// Hands the whole set to <see cref="IDatasetPreparer"/> in one run: it repairs what can be repaired and
    /// crops close-up copies where that is allowed. The originals are never replaced, and a copy that would
    /// not train is dropped rather than kept.
    /// </summary>
    private async Task RunThoroughAsync()
    {
        // Drives the whole-set pass under the shared gate and turns its outcome into one sentence.
        if (IsFixing)
        {
            return;
        }

        IsFixing = true;
        FixPercent = 0;
        FixMessage = "Looking for everything that can be fixed.";
        RepairOutcome = null;
        RepairError = null;

        // The run adds and replaces tiles, which is what deselects the review grid's one selection.
        ValidateTileViewModel? openedTile = Selected;
        // The selection is remembered by its position in the draft, because the run can replace
        // the record it wraps.
        int selectedIndex = openedTile is null ? -1 : _draft.Images.IndexOf(openedTile.Image);

        try
        {
            var report = new SynchronousProgress<PreparationStep>(
                step => _dispatcher.Post(() => ApplyPreparationStep(step)));

            PreparationOutcome outcome;
            try
            {
                // Permissions are derived from the entitlements and the fixer, so the preparer
                // repairs and crops only what is unlocked and has a root to write under.
                outcome = await _preparer
                    .PrepareAsync(_draft, PreparationPermissions.For(_entitlements, _fixer),
                        PreparationScope.WholeSet, report, CancellationToken.None)
                    .ConfigureAwait(true);
            }
            finally
            {
                // Runs even when the pass fails, because tiles may already have changed before the
                // failure.
                RestoreSelection(selectedIndex);
            }

            // For example, 3 repaired, 2 cropped, 1 declined and exhausted reads as the
            // repaired-and-added sentence, followed by the scores note, "One more could not train
            // and was left out.", the originals note and "Nothing further can be fixed
            // automatically."
            RepairOutcome = DescribeThorough(outcome.Repaired, outcome.Cropped, outcome.Declined, outcome.NothingLeft);
        }
        catch (DatasetPreparationException failure)
        {
            // Prepared before the failure keeps its tiles, so naming them beats a bare error.
            string prefix = failure.Outcome is { Repaired: 0, Cropped: 0, Declined: 0 }
                ? string.Empty
                : DescribeThorough(failure.Outcome.Repaired, failure.Outcome.Cropped, failure.Outcome.Declined, false) + " ";
            // The outcome prefix is passed as not exhausted, so a failed run always ends by
            // suggesting another try.
            RepairError = prefix + "The pass did not finish. " + NormalizeReason(failure,
                "Calletec could not finish preparing your photographs. Your photographs are unchanged, and nothing left this machine.");
        }
        finally
        {
            IsFixing = false;
            FixPercent = 0;
            FixMessage = null;

            // The selected photograph may now have a copy, so its crop offer is asked again.
            OnPropertyChanged(nameof(CropCopyAvailability));
        }
    }

    /// <summary>Puts the selection back onto the same photograph when one could still be opened, so a pass that grew the grid never undoes what the user had open.</summary>
    private void RestoreSelection(int index)
    {
        // Any position outside the draft, including -1 for "nothing was open", leaves the
        // selection as it is.
        if (index < 0 || index >= _draft.Images.Count)
        {
            return;
        }

        DraftImage image = _draft.Images[index];
        // Takes whichever tile now wraps the image at that position in the draft.
        ValidateTileViewModel? restored = Tiles.FirstOrDefault(t => ReferenceEquals(t.Image, image));
        if (restored is not null)
        {
            Selected = restored;
        }
    }

    private void ApplyPreparationStep(PreparationStep step)
    {
        // Values outside 0 to 100 are clamped, so the bar never overflows.
        FixPercent = Math.Clamp(step.Percent, 0, 100);
        if (!string.IsNullOrEmpty(step.Message))
        {
            FixMessage = step.Message;
        }
    }

    /// <summary>Counts what the run changed and says plainly when there was nothing left to do.</summary>
    private static string DescribeThorough(int repaired, int cropped, int declined, bool exhausted)
    {
        // All counts are formatted in the invariant culture, and nouns switch between singular and
        // plural on exactly 1.
        CultureInfo invariant = CultureInfo.InvariantCulture;

        // With nothing repaired or cropped, only declined copies are worth naming. Otherwise
        // "exhausted" tells apart a set with nothing to fix from a run that found nothing to do
        // this time.
        if (repaired == 0 && cropped == 0)
        {
            if (declined > 0)
            {
                string copies = declined == 1 ? "copy" : "copies";
                return string.Create(invariant, $"Cropped {declined} close-up {copies}. None could train, so none were kept.");
            }

            return exhausted ? "Nothing needed fixing." : "Nothing could be fixed this time.";
        }

        string words = repaired == 1 ? "photograph" : "photographs";
        string copiesWord = cropped == 1 ? "copy" : "copies";
        string what = repaired > 0 && cropped > 0
            ? string.Create(invariant, $"Repaired {repaired} {words} and added {cropped} close-up {copiesWord}.")
            : repaired > 0
                ? string.Create(invariant, $"Repaired {repaired} {words}.")
                : string.Create(invariant, $"Added {cropped} close-up {copiesWord}.");

        string result = what;
        if (repaired > 0)
        {
            result += repaired == 1
                ? " The score here still describes your photograph."
                : " The scores here still describe your photographs.";
        }

        if (declined > 0)
        {
            result += declined == 1 ? " One more could not train and was left out." : string.Create(invariant, $" {declined} more could not train and were left out.");
        }

        if (cropped > 0)
        {
            result += " Every original is still here.";
        }

        // Always ends by saying whether another run could do more, so the user knows whether to
        // press again.
        return result + (exhausted ? " Nothing further can be fixed automatically." : " There is still more that can be fixed, so run it again.");
    }

    /// <summary>
    /// Repairs only the given tiles, under the same gate and failure handling as the other
    /// operations.
    /// </summary>
    private async Task RunFixAsync(IReadOnlyList<ValidateTileViewModel> targets)
    {
        if (IsFixing || targets.Count == 0)
        {
            return;
        }

        IsFixing = true;
        FixPercent = 0;
        FixMessage = targets.Count == 1 ? "Repairing this photograph." : "Repairing photographs.";
        RepairOutcome = null;
        RepairError = null;

        try
        {
            List<DraftImage> images = targets.Select(t => t.Image).ToList();
            var report = new SynchronousProgress<JobProgress>(
                snapshot => _dispatcher.Post(() => ApplyFixProgress(snapshot)));

            IReadOnlyList<FixedImage> results = await _fixer
                .FixAsync(_draft.SubjectClass, _draft.TrainingSettings.Resolution, images, report, CancellationToken.None)
                .ConfigureAwait(true);

            // Only results written into the draft are counted, so the outcome never claims a
            // repair that was not applied.
            List<FixedImage> applied = ApplyFixResults(results);
            RepairOutcome = DescribeOutcome(applied);
        }
        catch (Exception failure) when (failure is InvalidOperationException or IOException
            or UnauthorizedAccessException or JsonException)
        {
            RepairError = $"The repair did not finish. {NormalizeReason(failure, "Calletec could not finish preparing your photographs. Your photographs are unchanged, and nothing left this machine.")}";
        }
        finally
        {
            IsFixing = false;
            FixPercent = 0;
            FixMessage = null;
        }
    }

    /// <summary>
    /// The count is the number of results applied. Zero says nothing needed repairing.
    /// </summary>
    private static string DescribeOutcome(List<FixedImage> results)
    {
        if (results.Count == 0)
        {
            return "Nothing needed repairing.";
        }

        return results.Count == 1
            ? "Repaired. Training will read the repaired file, and the score here still describes your photograph."
            : $"Repaired {results.Count} photographs. Training will read the repaired files, and the scores here still describe your photographs.";
    }

    /// <summary>
    /// Reduces a failure to one readable sentence, with the owner's reason for it when one is known.
    /// </summary>
    private static string NormalizeReason(Exception failure, string couldNotFinish)
    {
        // Line breaks in the owner's reason become spaces and the result is trimmed, so the
        // message stays on one line.
        string reason = DatasetFixService.OwnerReasonFor(failure, couldNotFinish,
                ValidateStep.DriveFullReason)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();

        // A reason that opens with the same "could not finish" sentence the caller is about to say drops
        // that first sentence, unless nothing would be left after it.
        if (reason.StartsWith(SaidAgain, StringComparison.Ordinal))
        {
            int end = reason.IndexOf(". ", StringComparison.Ordinal);
            // Drops the shared opening sentence only when there is text after its ". ". A reason
            // that is that sentence alone is kept whole.
            if (end > 0 && end + 2 < reason.Length)
            {
                reason = reason[(end + 2)..].TrimStart();
            }
        }

        // An empty reason falls back to the caller's own could-not-finish sentence.
        if (reason.Length == 0)
        {
            return couldNotFinish;
        }

        // Ends every reason with a full stop, because callers place it mid-message.
        return !reason.EndsWith('.') ? reason + "." : reason;
    }

    /// <summary>
    /// The opening words of the sentence <see cref="NormalizeReason"/> drops when it would be said twice.
    /// </summary>
    private const string SaidAgain = "Calletec could not finish ";
    /// <summary>
    /// The JobProgress counterpart of ApplyPreparationStep, with the same clamp and the same rule
    /// for empty messages.
    /// </summary>
    private void ApplyFixProgress(JobProgress snapshot)
    {
        FixPercent = Math.Clamp(snapshot.Percent, 0, 100);
        if (!string.IsNullOrEmpty(snapshot.Message))
        {
            FixMessage = snapshot.Message;
        }
    }

    /// <summary>
    /// Swaps each fixed image into the draft and reports <b>only</b> those that were actually applied.
    /// </summary>
    private List<FixedImage> ApplyFixResults(IReadOnlyList<FixedImage> results)
    {
        // Counts only the results that were written into the draft.
        List<FixedImage> applied = new(results.Count);

        string? selectedPath = Selected?.Path;
        foreach (FixedImage result in results)
        {
            ValidateTileViewModel? tile = Tiles.FirstOrDefault(
                t => string.Equals(t.Path, result.OriginalPath, PathComparison));
            if (tile is null)
            {
                continue;
            }

            DraftImage current = tile.Image;
            // The repaired record is built from the current record and the result, so the user's
            // choices survive the swap.
            DraftImage replacement = RepairedRecord.Replacing(current, result);

            int index = _draft.Images.IndexOf(current);
            if (index >= 0)
            {
                _draft.Images[index] = replacement;
                applied.Add(result);
            }
        }

        // The tile objects were replaced in place by SyncTiles, so the one in selection now wraps a
        // stale image even though its path is unchanged.
        if (selectedPath is not null)
        {
            Selected = Tiles.FirstOrDefault(t => string.Equals(t.Path, selectedPath, PathComparison));
        }

        return applied;
    }

    /// <summary>
    /// Any change to the draft makes the last selection summary wrong, so the summary is dropped
    /// and the tiles and readiness are rebuilt.
    /// </summary>
    private void OnDraftChanged(object? sender, EventArgs e)
    {
        SelectionOutcome = null;

        // What the tiles are judged against changed, so what was recorded for them describes a set that is gone.
        if (_reasons.Count > 0)
        {
            ReasonsAreStale = true;
        }

        SyncTiles();
        Recompute();
    }

    /// <summary>
    /// Readiness is rebuilt first, because the grid and navigation listeners read it.
    /// </summary>
    private void Recompute()
    {
        Readiness = new ReadinessSummaryViewModel(_draft.EvaluateReadiness());

        RebuildVisible();
        OnPropertyChanged(nameof(ExpressionHint));
        NavigationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reconciles tiles with the draft by DraftImage instance. A retained instance keeps its tile
    /// and thumbnail, and a new or replaced record gets a fresh tile.
    /// </summary>
    private void SyncTiles()
    {
        Dictionary<DraftImage, ValidateTileViewModel> existing = Tiles.ToDictionary(t => t.Image);
        HashSet<string> pathsBefore = Tiles.Select(t => t.Path).ToHashSet(PathComparer);

        List<ValidateTileViewModel> desired = new(_draft.Images.Count);
        foreach (DraftImage image in _draft.Images)
        {
            if (existing.Remove(image, out ValidateTileViewModel? tile))
            {
                // Retained, so a thumbnail already decoded stays.
                desired.Add(tile);
            }
            else
            {
                desired.Add(new ValidateTileViewModel(image));
            }
        }

        // The collection is rewritten, and everything derived from it raised, only when membership
        // or order changed.
        if (desired.Count != Tiles.Count || !desired.SequenceEqual(Tiles))
        {
            if (desired.Any(t => !pathsBefore.Contains(t.Path)))
            {
                // A file the passes have not seen yet is on screen, so "Check again" has something to offer.
                _reexaminedExpression = false;
                _reexaminedFaceQuality = false;
            }

            foreach (ValidateTileViewModel removed in existing.Values)
            {
                // Tiles left in the dictionary wrap images the draft no longer holds.
                removed.Detach();
            }

            Tiles.Clear();
            foreach (ValidateTileViewModel tile in desired)
            {
                Tiles.Add(tile);
            }

            // The selected tile may wrap an image that has just left the draft.
            if (Selected is not null && !Tiles.Contains(Selected))
            {
                Selected = null;
            }

            OnPropertyChanged(nameof(HasImages));
            OnPropertyChanged(nameof(HasDirectionData));
            OnPropertyChanged(nameof(HasExpressionData));
            OnPropertyChanged(nameof(HasReasonData));
            OnPropertyChanged(nameof(ReasonAgeNote));
            OnPropertyChanged(nameof(ExpressionSignpost));
            OnPropertyChanged(nameof(OffersReexamine));
            OnPropertyChanged(nameof(CanReexamine));
            OnPropertyChanged(nameof(HasMissing));
            OnPropertyChanged(nameof(MissingNote));
            AutoFixAllCommand.NotifyCanExecuteChanged();
            KeepBestSetCommand.NotifyCanExecuteChanged();
            ReexamineCommand.NotifyCanExecuteChanged();
            RebuildVisible();
        }

        // Retained across rebuilds so a refreshed collection does not discard thumbnails already decoded.
        foreach (ValidateTileViewModel tile in Tiles)
        {
            // Runs on every sync, so a tile whose earlier load came back empty is tried again.
            if (tile.Thumbnail is null && !tile.IsMissing)
            {
                // Not awaited. Each load posts its own result, so the sync does not wait on
                // decoding.
                _ = LoadThumbnailAsync(tile);
            }
        }
    }

    /// <summary>
    /// Decodes the stored thumbnail when there is one, or else the file itself, at tile width.
    /// </summary>
    private async Task LoadThumbnailAsync(ValidateTileViewModel tile)
    {
        // Post marshals the assignment onto the UI thread.
        IImage? image = await _thumbnails
            .LoadAsync(tile.Image.ThumbPath ?? tile.Path, TileDecodeWidth, CancellationToken.None)
            .ConfigureAwait(false);

        // A null decode leaves Thumbnail null, so a later sync tries again.
        if (image is not null)
        {
            _dispatcher.Post(() =>
            {
                // The tile may have left the set while decoding, or another load may have finished
                // first, so the image is applied only to a tile still present and still without
                // one.
                if (tile.Thumbnail is null && Tiles.Contains(tile))
                {
                    tile.Thumbnail = image;
                }
            });
        }
    }

    /// <summary>
    /// Only the newest request may set DetailImage. Each call cancels and disposes the previous
    /// source before starting its own.
    /// </summary>
    private async Task LoadDetailAsync(ValidateTileViewModel tile)
    {
        _detailLoad?.Cancel();
        _detailLoad?.Dispose();
        CancellationTokenSource load = new();
        _detailLoad = load;

        IImage? image;
        try
        {
            image = await _thumbnails
                .LoadAsync(tile.Image.ThumbPath ?? tile.Path, DetailDecodeWidth, load.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled load belongs to a selection that has already moved on.
            return;
        }

        // A load that completed just as its successor started still lands here, so it must not overwrite
        // what the newer load is about to deliver.
        if (image is not null && !load.IsCancellationRequested)
        {
            _dispatcher.Post(() =>
            {
                // The user may have selected another tile while the decode ran.
                if (ReferenceEquals(Selected, tile))
                {
                    DetailImage = image;
                }
            });
        }
    }

    /// <summary>
    /// Every selection change resets the detail panel and its messages, since they describe the
    /// previous photograph.
    /// </summary>
    partial void OnSelectedChanged(ValidateTileViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        DetailImage = null;
        RepairOutcome = null;
        RepairError = null;
        OnPropertyChanged(nameof(CropCopyAvailability));
        OnPropertyChanged(nameof(SelectedReason));
        ShowFullSizeCommand.NotifyCanExecuteChanged();
        // A missing file has nothing to decode, so its panel stays without an image.
        if (value is not null && !value.IsMissing)
        {
            _ = LoadDetailAsync(value);
        }
    }

    partial void OnMissingOnlyChanged(bool value)
    {
        if (value)
        {
            // Resets the verdict to All. Its setter rebuilds the grid too, and does nothing
            // further if All was already selected.
            SelectedVerdict = VerdictTabs[0];
        }

        RebuildVisible();
    }

    partial void OnMoreFiltersOpenChanged(bool value)
    {
        // Reopening or closing the panel changes whether the note should speak, even though no
        // filter changed.
        OnPropertyChanged(nameof(MoreFiltersNote));
    }
}
