/*
 * Decides where training runs on the new-likeness screen and wires the controls that lead to cloud
 * setup or settings. The screen keeps its own switch position. At submit it writes the chosen side
 * into the execution-choice store and reads it back to confirm the store agrees. Returning the
 * switch to this computer changes only that local position and clears any rented-card list; the
 * store is not written there. OpenCloudGpu and CanOpenCloudGpu share one branch structure, so the
 * control is enabled exactly when a click would reach a surface. Every change of choice goes
 * through AnnounceExecutionChoiceChanged, which raises each dependent property and re-queries the
 * commands.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony;
using DradeDor.Ceremony.Passage;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Library;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Wizard;
using Calletec.Core.Cloud;
using Calletec.Core.Evaluation;
using DradeDor.Sections.Work;
using MsLogging = Microsoft.Extensions.Logging;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel
    : ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, IScreenWithSteps, IWindowRecordingHost
{
    /// <summary>
    /// A switch thrown where it used to be typed "auto" or "cloud". Beyond the parse, the word
    /// is gone: choosing writes the choice, setting up re-reads it, and nobody compares a word
    /// that could be misspelled.
    /// Returns false when the choice could not be recorded or came back other than asked; the
    /// caller must notice. Nothing else has happened yet.
    /// </summary>
    private bool RecordWhereTrainingRunsForTheSubmit()
    {
        if (_executionChoice is null)
        {
            // Without a place to keep the choice there is nothing to record, and the run goes
            // on as asked.
            return true;
        }
        // The side being submitted is read once and used for both the write and the comparison, so
        // the two cannot disagree.
        var choice = WhereTrainingRuns;
        var recorded = _executionChoice.TrySetChoice(choice);
        // Only the Cloud side is tested, so any choice other than Cloud counts as asking for this
        // computer.
        var asked = choice is RemoteExecutionChoice.OnARentedGpu;
        // True only when the store accepted the write and its read-back lands on the same side.
        // For example, asking for Cloud and reading ThisComputer back gives false, even if
        // TrySetChoice returned true.
        return recorded && (_executionChoice.Choice == RemoteExecutionChoice.OnARentedGpu) == asked;
    }

    // The switch is put back on this computer when this machine can host the training, and
    // the screen is told.
    private void ReturnTheSwitchToThisComputer()
    {
        // With no store, or a machine that cannot host CUDA, the switch stays where it is and
        // nothing is announced.
        if (_executionChoice is null || !_machineCanHostCuda)
        {
            return;
        }
        // Already on this computer: returning here keeps the announcement and the rented-card
        // reset from firing for a non-change.
        if (_switchPosition == RemoteExecutionChoice.OnThisMachine)
        {
            return;
        }
        // Only the screen's own position moves; the execution-choice store is not written here.
        _switchPosition = RemoteExecutionChoice.OnThisMachine;
        AnnounceExecutionChoiceChanged();
        // Nothing asks for the rented card while this machine is the one training.
        ForgetRentedCards();
    }

    /// <summary>
    /// The branches run in order: settings when cloud-only and off while signed in, then turning
    /// the cloud on, then the cloud GPU surface.
    /// </summary>
    private void OpenCloudGpu()
    {
        // Cloud-only and switched off while signed in: the settings are where it is turned on.
        if (IsCalletecCloudOffOnCloudOnly && !OffersThisComputer && !IsCalletecCloudSignedOutOnCloudOnly)
        {
            _settingsSurface?.Show();
            return;
        }
        // Signed in but switched off: this is the control named to turn it on.
        if (IsCalletecCloudOffButSignedIn)
        {
            TurnOnCalletecCloud();
            return;
        }
        // Every remaining case lands here, and with no surface attached the click does nothing.
        _cloudGpuSurface?.Show();
    }

    /// <summary>
    /// Mirrors OpenCloudGpu's branches, so the command is enabled only when its click would reach
    /// something.
    /// </summary>
    private bool CanOpenCloudGpu()
    {
        // This is the negation of OpenCloudGpu's first test, so it covers every case that does not
        // lead to the settings.
        if (!IsCalletecCloudOffOnCloudOnly || OffersThisComputer || IsCalletecCloudSignedOutOnCloudOnly)
        {
            // Switched off: when that is because the person turned it off, this is the control
            // named to turn it back on — it reads the same as the switch's own cloud side.
            return IsCalletecCloudOffButSignedIn || _cloudGpuSurface != null;
        }

        // Otherwise the control leads to the settings, so it needs them to be there.
        return _settingsSurface is not null;
    }

    /// <summary>Opens the settings screen.</summary>
    private void OpenSettings()
    {
        _settingsSurface?.Show();
    }

    /// <summary>
    /// Kept in step with OpenSettings: without a surface the click would do nothing, so the command
    /// is disabled.
    /// </summary>
    private bool CanOpenSettings()
    {
        return _settingsSurface is not null;
    }

    // Everything derived from where training runs is told together when the choice changes.
    private void AnnounceExecutionChoiceChanged()
    {
        // The availability and setup flags are raised first, since none of them depends on the
        // sides being redrawn.
        OnPropertyChanged(nameof(OffersThisComputer));
        OnPropertyChanged(nameof(IsCloudGpuSetUp));
        OnPropertyChanged(nameof(OffersRentedGpu));
        OnPropertyChanged(nameof(OffersCloudGpuSetup));
        OnPropertyChanged(nameof(IsCalletecCloudOffOnCloudOnly));
        OnPropertyChanged(nameof(IsCalletecCloudUnavailableOnCloudOnly));
        OnPropertyChanged(nameof(IsCalletecCloudSignedOutOnCloudOnly));
        OnPropertyChanged(nameof(CloudGpuSetupLineText));
        OnPropertyChanged(nameof(CloudGpuSetupLinkLabel));
        OnPropertyChanged(nameof(WhereTrainingRunsOptions));
        // The sides are drawn again before anything that reads them is told.
        RefreshTheSides();
        OnPropertyChanged(nameof(WhereTrainingRunsSides));
        OnPropertyChanged(nameof(SelectedWhereTrainingRunsSide));
        OnPropertyChanged(nameof(IsCalletecCloudOffButSignedIn));
        OnPropertyChanged(nameof(LocalToolsAreStillDue));
        OnPropertyChanged(nameof(SetupOwnsDownloadFootprint));
        OnPropertyChanged(nameof(HasWhereTrainingRunsOptions));
        OnPropertyChanged(nameof(ShowsWhereTrainingRunsLabel));
        OnPropertyChanged(nameof(WhereTrainingRuns));
        OnPropertyChanged(nameof(SelectedWhereTrainingRuns));
        OnPropertyChanged(nameof(TrainsOnThisMachine));
        OnPropertyChanged(nameof(TrainsOnARentedGpu));
        // The runs-on rows are re-read together, once, here.
        RaiseTheRunsOnRows();
        OnPropertyChanged(nameof(ShowsCloudTrainEstimate));
        OnPropertyChanged(nameof(ShowsCloudTrainAdvice));
        OnPropertyChanged(nameof(WhereTrainingRunsNote));
        OnPropertyChanged(nameof(NeedsCloudGpuSetup));
        OnPropertyChanged(nameof(StartLabel));
        OnPropertyChanged(nameof(LocalModelsAreStillDue));
        OnPropertyChanged(nameof(OffersRentedCardChoice));
        OnPropertyChanged(nameof(RentedCards));
        OnPropertyChanged(nameof(HasRentedCards));
        OnPropertyChanged(nameof(ShowsRentedCardPicker));
        OnPropertyChanged(nameof(RentedCardQuietLine));
        OnPropertyChanged(nameof(RentedModelFetchLine));
        OnPropertyChanged(nameof(SelectedRentedCard));
        OnPropertyChanged(nameof(IsReadingRentedCards));
        OnPropertyChanged(nameof(RentedCardShortfall));
        OnPropertyChanged(nameof(NeedsRentedCardInStock));
        OnPropertyChanged(nameof(RentedCardStartRefusal));
        OnPropertyChanged(nameof(RunInFlightLine));
        OnPropertyChanged(nameof(RunInFlightLineShort));
        // CanOpenCloudGpu reads the cloud flags raised above, so both commands are re-queried only
        // after those flags have been announced.
        _openCloudGpuCommand.NotifyCanExecuteChanged();
        _openSettingsCommand.NotifyCanExecuteChanged();
        // The estimate, start permission, train-step lines, age warning and consent wording are
        // refreshed last, once all of the choice's own properties have been raised.
        RaiseEstimate();
        RaiseCanStart();
        RaiseTheTrainStepLines();
        RaiseAgeWarningPlace();
        RefreshConsentWording();
    }

}
