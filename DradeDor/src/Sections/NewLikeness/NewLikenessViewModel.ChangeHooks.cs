/*
 * Change hooks of the new-job screen's observable state (the fields stand in the main file): starting
 * an import records whether the shot and facing rows had more than one value, and retargeting the
 * context menu moves a PropertyChanged subscription from the old tile to the new one.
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
}
