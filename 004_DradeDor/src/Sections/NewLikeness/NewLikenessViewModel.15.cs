/*
 * Holds the observable state of the new-job screen: import progress, dialog flags, the tile whose
 * context menu is open and the pending removal sweep. CommunityToolkit generates a property for
 * each field, and a change raises notices for the computed properties that depend on it and
 * re-checks which commands can run. Setting the import flag alone refreshes most start, removal,
 * filter and drop-zone state. Change hooks keep side effects in step: starting an import records
 * whether the shot and facing rows had more than one value, and retargeting the context menu moves
 * a PropertyChanged subscription from the old tile to the new one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony.Passage;
using DradeDor.Navigation;
using DradeDor.Sections.Work;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch,
    WindowRecording.IWindowRecordingHost, INamesItsTab, IScreenWithSteps, IDisposable
{
    /// <summary>
    /// A change here raises ReplyLine, the same line that _choiceRefusal feeds.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReplyLine))]
    private string? _preparationNotice;

    /// <summary>A folder import is running.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanResetToCalletecsPicks))]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    [NotifyPropertyChangedFor(nameof(StartRefusal))]
    [NotifyPropertyChangedFor(nameof(StartFirstReason))]
    [NotifyPropertyChangedFor(nameof(ShowStartRefusal))]
    [NotifyPropertyChangedFor(nameof(ShowNameNote))]
    [NotifyPropertyChangedFor(nameof(ShowNameAdvice))]
    [NotifyPropertyChangedFor(nameof(PreparingLine))]
    [NotifyPropertyChangedFor(nameof(PreparingLineShort))]
    [NotifyPropertyChangedFor(nameof(ShowPreparingLine))]
    [NotifyPropertyChangedFor(nameof(ShowEstimate))]
    [NotifyPropertyChangedFor(nameof(ShowAdvice))]
    [NotifyPropertyChangedFor(nameof(HasFilters))]
    [NotifyPropertyChangedFor(nameof(HasShotFacets))]
    [NotifyPropertyChangedFor(nameof(HasFacingFacets))]
    [NotifyPropertyChangedFor(nameof(HasCheckFacets))]
    [NotifyPropertyChangedFor(nameof(CanClear))]
    [NotifyPropertyChangedFor(nameof(CanAskToRemoveMissing))]
    [NotifyPropertyChangedFor(nameof(CanAskToRemoveUnusable))]
    [NotifyPropertyChangedFor(nameof(CanAskToRemoveMarked))]
    [NotifyPropertyChangedFor(nameof(CanAskToClearAndStartAgain))]
    [NotifyPropertyChangedFor(nameof(CanTileContextFavourite))]
    [NotifyPropertyChangedFor(nameof(ShowRemovalActions))]
    [NotifyPropertyChangedFor(nameof(CanRemoveFromWalk))]
    [NotifyPropertyChangedFor(nameof(CanAcceptPhotographs))]
    [NotifyPropertyChangedFor(nameof(ShowsChooseArriving))]
    [NotifyPropertyChangedFor(nameof(ShowsChooseDropZone))]
    [NotifyCanExecuteChangedFor(nameof(ChooseFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddPhotographsCommand))]
    [NotifyCanExecuteChangedFor(nameof(AskToRemoveMissingCommand))]
    [NotifyCanExecuteChangedFor(nameof(AskToRemoveUnusableCommand))]
    [NotifyCanExecuteChangedFor(nameof(AskToRemoveMarkedCommand))]
    [NotifyCanExecuteChangedFor(nameof(AskToClearAndStartAgainCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmSweepCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveTileFromSetCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTileContextMarkCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTileContextFavouriteCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [NotifyCanExecuteChangedFor(nameof(AskToResetToCalletecsPicksCommand))]
    private bool _isImporting;

    /// <summary>
    /// Each change recomputes ImportReading and ImportHasFigure, so the view never shows a stale
    /// percentage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImportReading))]
    [NotifyPropertyChangedFor(nameof(ImportHasFigure))]
    private double _importPercent;

    /// <summary>
    /// Null is allowed here and kept apart from zero; ArrivingLine is raised on every change,
    /// including a change to or from null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ArrivingLine))]
    private int? _arrivingCount;

    [ObservableProperty]
    private string? _importMessage;

    [ObservableProperty]
    private string? _importFailure;

    [ObservableProperty]
    private string? _importOutcome;

    [ObservableProperty]
    private bool _isFilterOpen;

    [ObservableProperty]
    private bool _isStartRefusalOpen;

    [ObservableProperty]
    private bool _isFavouriteNoticeOpen;

    /// <summary>The tile the context menu is open for; setting it opens the menu.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTileContextOpen))]
    [NotifyPropertyChangedFor(nameof(TileContextTitle))]
    [NotifyPropertyChangedFor(nameof(TileContextFacts))]
    [NotifyPropertyChangedFor(nameof(TileContextMarkLabel))]
    [NotifyPropertyChangedFor(nameof(TileContextFavouriteLabel))]
    [NotifyPropertyChangedFor(nameof(CanTileContextFavourite))]
    [NotifyPropertyChangedFor(nameof(TileContextOffersFavourite))]
    [NotifyCanExecuteChangedFor(nameof(RemoveTileFromSetCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTileContextMarkCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleTileContextFavouriteCommand))]
    private NewLikenessTileViewModel? _tileContextTarget;

    /// <summary>
    /// The generated setter calls this only after storing a value that differs from the old one, so
    /// repeating the same flag does nothing.
    /// </summary>
    partial void OnIsImportingChanged(bool value)
    {
        // The snapshot is taken only when an import begins and is left as it was when the import
        // ends. For example, with _kindsInTheSet at 2 the shot row is recorded as present; at 1 it
        // is recorded as absent.
        if (value)
        {
            _shotRowAsTheArrivalFoundIt = _kindsInTheSet > 1;
            _facingRowAsTheArrivalFoundIt = _facingsInTheSet > 1;
        }
        // These steps run on both edges, when an import starts and when it ends.
        AnswerTheRefusalIfNothingIsInTheWay();
        RaiseChooseReason();
        OnPropertyChanged(nameof(ShowsVoiceOffer));
    }

    /// <summary>
    /// Without the removal step, a tile that is no longer the target would keep calling
    /// OnTileContextTileChanged. Setting the target to null leaves no tile subscribed. Assigning
    /// the same tile again never subscribes twice, because the generated setter skips equal values.
    /// </summary>
    partial void OnTileContextTargetChanged(NewLikenessTileViewModel? oldValue, NewLikenessTileViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= OnTileContextTileChanged;
        }
        if (newValue is not null)
        {
            newValue.PropertyChanged += OnTileContextTileChanged;
        }
    }

    /// <summary>
    /// The sweep heading, question, button labels and open flags all derive from this one field, so
    /// setting or clearing it refreshes the whole dialog together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRemoveMissingOpen))]
    [NotifyPropertyChangedFor(nameof(IsSweepOpen))]
    [NotifyPropertyChangedFor(nameof(SweepHeading))]
    [NotifyPropertyChangedFor(nameof(SweepQuestion))]
    [NotifyPropertyChangedFor(nameof(SweepConfirmLabel))]
    [NotifyPropertyChangedFor(nameof(SweepCancelLabel))]
    private RemovalSweep? _sweepAsked;

    /// <summary>
    /// This shares ReplyLine with _preparationNotice, so a change to either one refreshes that
    /// line.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReplyLine))]
    private string? _choiceRefusal;
}
