/*
 * Decides whether training can start and says why not, then moves the screen through its steps.
 * CanStart and StartGatesHold hold the yes-or-no test, while ComposeStartRefusalCauses turns much
 * the same state into plain sentences in a fixed order; StartRefusal joins them, and
 * ExplainRefusal shows them as a notice. Start asks about any left-out favourites first and then
 * goes through the age-check path into Begin. Begin records the identity, where training runs, the
 * rented card, the consent and the agreement, stopping at the first failure, before handing off to
 * the cloud or to the local run. The step fields _onFirstStep and _chosenStep decide Step, and
 * each change is written into the draft so the next visit opens on the same step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony.Passage;
using DradeDor.Composition;
using DradeDor.Likeness;
using DradeDor.Sections.Consent;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Settings;
using DradeDor.Sections.Work;
using DradeDor.Wizard;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Runtime;
using Microsoft.Win32;

using TrainingPlace = Calletec.Core.Consent.PicturedTrainingPlace;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// Working on a new likeness: choose the photographs, review them, then train.
/// </summary>
public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, Navigation.IScreenWithSteps, IWindowRecordingHost
{
    /// <summary>
    /// Waits for this screen's reading of the shared folder to finish, against a canceller of its own.
    /// </summary>
    /// <param name="cancellationToken">Abandons only this wait.</param>
    /// <remarks>
    /// Once the screen is disposed the wait ends quietly instead of reporting a cancellation.
    /// </remarks>
    internal async Task FlushSourcePresenceAsync(CancellationToken cancellationToken = default)
    {
        // The wait uses the probe read here, even if the field is replaced while it runs.
        var probe = _sourcePresenceProbe;
        if (probe != null)
        {
            try
            {
                // WaitAsync gives up only this wait; the probe itself keeps running after the
                // caller's token fires.
                await probe.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_disposed && !cancellationToken.IsCancellationRequested)
            {
                // Reached only when the screen was disposed and the caller's own token was not
                // cancelled, so a cancellation caused by disposal ends quietly while a caller's
                // own cancellation still throws.
                return;
            }
        }

        // Once disposed, nothing is posted to the dispatcher for a screen that has been torn down.
        if (_disposed)
        {
            return;
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
        // TrySetResult on the dispatcher thread.
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The pending sync runs on the UI dispatcher instead of this thread; the task completes
        // only after that posted work has run.
        _dispatcher.Post(() =>
        {
            try
            {
                if (_syncPending)
                {
                    RunPendingSync();
                }

                settled.TrySetResult();
            }
            catch (Exception failure)
            {
                // A failing sync reaches the awaiting caller as an exception instead of being lost
                // on the dispatcher.
                settled.TrySetException(failure);
            }
        });
        // The caller's token can abandon this wait, but the posted work still runs once the
        // dispatcher reaches it.
        await settled.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether Start is ready. <see cref="StartRefusal"/> carries the same condition in words.
    /// </summary>
    public bool CanStart =>
        !IsRunInFlight && StartGatesHold(AgeWarning.Place) && PicturedConsent.PermitsStart && TakenBy(Name, true) == null &&
        !HasNoCalletecCloudCredits;

    /// <summary>
    /// Whether everything Start needs is in order, judged for <paramref name="place"/> rather than today's choice.
    /// </summary>
    private bool StartGatesHold(TrainingPlace place) =>
        !IsImporting && CanTrainOn(_draft) && HasSomewhereToRun && !IsReadingRentedCards &&
        !NeedsRentedCardInStock && HasChosenSubjectClass && UploadAgreement.CanContinue &&
        AgreementCovers(place) && AgeWarning.PermitsStartAt(place) && !AgeQuestion.HoldsStart;

    /// <summary>
    /// Why training this likeness again cannot start, or null when it can.
    /// </summary>
    public string? TrainAgainRefusal
    {
        get
        {
            // Judged at the place a second training would use, which can differ from
            // AgeWarning.Place, the place today's Start is judged at.
            var place = TrainsAgainOnCalletecCloud ? TrainingPlace.Cloud : TrainingPlace.ThisComputer;
            // The shared gates come first; TrainAgainHeldBy turns a failed gate into its first
            // worded reason.
            if (!StartGatesHold(place))
            {
                return TrainAgainHeldBy(place);
            }

            // Null when there is no identity service or no current identity; PicturedConsent
            // receives that null as it is.
            var picturedId = _identities?.Current?.Id;
            if (!PicturedConsent.PermitsTrainingAgainAs(picturedId))
            {
                return "Tick the consent box for the person pictured on the Choose step before these photographs are uploaded.";
            }

            // Consent can permit training again and still not be the draft of this identity; that
            // case gets its own wording.
            if (!PicturedConsent.IsTheDraftOf(picturedId))
            {
                return TrainAgainNewLikenessRefusal;
            }

            return null;
        }
    }

    /// <summary>
    /// The first reason training again at <paramref name="place"/> is held, leaving out the run line and
    /// the pictured consent.
    /// </summary>
    private string? TrainAgainHeldBy(TrainingPlace place)
    {
        // Age and agreement are tested here at the train-again place, because StartRefusalCauses
        // judges them only at AgeWarning.Place and could miss them.
        if (!AgeWarning.PermitsStartAt(place))
        {
            return "Training in the cloud needs every photograph age-checked on this computer first. Choose This computer under Where it trains to train here.";
        }

        if (!AgreementCovers(place))
        {
            return CloudAgreementNotGivenRefusal;
        }

        // The run line and the pictured-consent sentence are filtered out of the causes.
        // StartGatesHold does not test the run, and TrainAgainRefusal checks pictured consent
        // itself once the gates hold. When no other worded cause remains, TrainAgainHeldRefusal is
        // returned.
        var running = RunInFlightLine;
        return StartRefusalCauses().FirstOrDefault(
            cause => !string.Equals(cause, running, StringComparison.Ordinal) &&
                     !string.Equals(cause, "Tick the consent box for the person pictured on the Choose step before these photographs are uploaded.",
                       StringComparison.Ordinal))
               ?? TrainAgainHeldRefusal;
    }

    /// <summary>Tells the patron why training again is not available.</summary>
    internal void SayTrainAgainRefusal(string refusal)
    {
        // A null or blank refusal throws before any notice is raised.
        ArgumentException.ThrowIfNullOrWhiteSpace(refusal);

        // Shown as a dead-end notice under the gesture-failed heading.
        RaiseAndLatch(Controls.Notice.DeadEnd(GestureFailedHeading, refusal));
    }

    /// <summary>Why Start would not begin, in words; null when it would begin.</summary>
    public string? StartRefusal
    {
        get
        {
            // An empty list gives null, so StartRefusal is null exactly when no cause, including a
            // taken name, is found.
            var causes = StartRefusalCausesWithTheName();
            return causes is { Count: > 0 } ? string.Join(' ', causes) : null;
        }
    }

    /// <summary>
    /// Every reason Start would give for refusing right now, with a taken name first. Empty when Start
    /// would begin. <see cref="StartRefusal"/> is this set read as one sentence.
    /// </summary>
    private List<string> StartRefusalCausesWithTheName()
    {
        // Each call builds a fresh list, so inserting at the front changes no other caller's list.
        var causes = StartRefusalCauses();

        var taken = TakenBy(Name, true);
        if (taken != null)
        {
            // Put first so the joined sentence opens with the name clash.
            causes.Insert(0, ComposeNameTaken(taken));
        }

        return causes;
    }

    /// <summary>
    /// The cloud line is picked by a cascade: unavailable outranks signed out, which outranks off.
    /// The models and tools flags count only when no rented GPU is offered. The agreement-covering
    /// line is passed only once the upload agreement is given, so the two never show together.
    /// AnythingCanTrain is passed as a delegate and read only when nothing is included.
    /// </summary>
    private List<string> StartRefusalCauses() =>
        ComposeStartRefusalCauses(IsImporting, _draft.IncludedCount, () => AnythingCanTrain, _draft.Trigger,
            NeedsCloudGpuSetup, NeedsSubjectClassChoice, RunInFlightLine, RentedCardStartRefusal,
            !UploadAgreement.CanContinue, AgeCheckRefusal, AgeQuestionRefusal, !PicturedConsent.PermitsStart,
            LocalModelsAreStillDue && !OffersRentedGpu, IsCalletecCloudUnavailableOnCloudOnly ? "Calletec Cloud can't train right now." : IsCalletecCloudSignedOutOnCloudOnly ? "Sign in to Calletec Cloud to train there." : IsCalletecCloudOffOnCloudOnly ? "Turn on Calletec Cloud before you start." : null,
            HasNoCalletecCloudCredits ? NoCreditsStartRefusal : null,
            LocalToolsAreStillDue && !OffersRentedGpu,
            UploadAgreement.CanContinue && !AgreementCovers(AgeWarning.Place) ? CloudAgreementNotGivenRefusal : null);

    /// <summary>
    /// Whether anything in the draft could train at all.
    /// </summary>
    private bool AnythingCanTrain => _anythingCanTrain;

    /// <summary>
    /// The reasons Start will not begin, joined into one sentence, or null when there are none.
    /// </summary>
    internal static string? ComposeStartRefusal(bool isImporting, int included, Func<bool> anythingCanTrain, string? trigger,
        bool needsCloudGpuSetup = false, bool needsSubjectClassChoice = false, string? runRefusal = null,
        string? rentedCardRefusal = null, bool needsUploadAgreement = false,
        string? ageCheckRefusal = null, string? ageQuestionRefusal = null, bool needsPicturedConsent = false,
        bool needsLocalModels = false, string? cloudSetupRefusal = null)
    {
        // No credits, tools or agreement-covering causes are passed, so for the same state this
        // sentence can be shorter than StartRefusal.
        var causes = ComposeStartRefusalCauses(isImporting, included, anythingCanTrain, trigger, needsCloudGpuSetup,
            needsSubjectClassChoice, runRefusal, rentedCardRefusal, needsUploadAgreement, ageCheckRefusal,
            ageQuestionRefusal, needsPicturedConsent, needsLocalModels, cloudSetupRefusal);
        // The causes are joined with single spaces into one sentence; no causes gives null rather
        // than an empty string.
        return causes.Count == 0 ? null : string.Join(' ', causes);
    }

    /// <summary>
    /// The reasons <see cref="ComposeStartRefusal"/> joins, kept apart, in the order a patron meets them.
    /// </summary>
    internal static List<string> ComposeStartRefusalCauses(bool isImporting, int included, Func<bool> anythingCanTrain, string? trigger,
        bool needsCloudGpuSetup = false, bool needsSubjectClassChoice = false, string? runRefusal = null,
        string? rentedCardRefusal = null, bool needsUploadAgreement = false,
        string? ageCheckRefusal = null, string? ageQuestionRefusal = null, bool needsPicturedConsent = false,
        bool needsLocalModels = false, string? cloudSetupRefusal = null, string? noCreditsRefusal = null, bool needsLocalTools = false,
        string? agreementNotCoveringRefusal = null)
    {
        // A null delegate throws at once, even though the delegate is called only when nothing is
        // included.
        ArgumentNullException.ThrowIfNull(anythingCanTrain);

        // A capacity of 8 is only the starting size; the list grows if more causes apply.
        var causes = new List<string>(8);

        // A running training comes first, ahead of the name and photograph causes.
        if (runRefusal != null)
        {
            causes.Add(runRefusal);
        }

        // Worked example: null or whitespace has trimmed length 0 and gives NameAbsentRefusal, "
        // Al " trims to 2 and gives NameTooShortRefusal, and "Ann" gives neither. The limit of 3
        // matches CanTrainOn and ShowsNameNoteRoom.
        var trimmed = trigger?.Trim().Length ?? 0;
        if (trimmed == 0)
        {
            causes.Add(NameAbsentRefusal);
        }
        else if (trimmed < 3)
        {
            causes.Add(NameTooShortRefusal);
        }

        if (included == 0)
        {
            // With nothing included, the delegate picks the wording: something in the draft could
            // train gives NothingToTrainOnRefusal, otherwise NothingUsableRefusal.
            causes.Add(anythingCanTrain() ? NothingToTrainOnRefusal : NothingUsableRefusal);
        }

        if (needsUploadAgreement)
        {
            causes.Add(UploadAgreementRefusal);
        }

        if (agreementNotCoveringRefusal != null)
        {
            causes.Add(agreementNotCoveringRefusal);
        }

        if (needsPicturedConsent)
        {
            causes.Add("Tick the consent box for the person pictured on the Choose step before these photographs are uploaded.");
        }

        if (isImporting)
        {
            causes.Add(PreparingNotice);
        }

        if (needsSubjectClassChoice)
        {
            causes.Add("Choose whether this likeness is a man or a woman.");
        }

        // At most one setup line is added: missing models outrank missing tools, which outrank
        // cloud GPU setup.
        if (needsLocalModels)
        {
            causes.Add("Install the models from Settings, or set up Cloud GPU, before you start.");
        }
        else if (needsLocalTools)
        {
            causes.Add("Install the training tools before you start.");
        }
        else if (needsCloudGpuSetup)
        {
            // cloudSetupRefusal is said only under needsCloudGpuSetup; with that flag false, a
            // non-null cloudSetupRefusal is dropped.
            causes.Add(cloudSetupRefusal ?? "Set up Cloud GPU before you start.");
        }

        if (rentedCardRefusal != null)
        {
            causes.Add(rentedCardRefusal);
        }

        if (ageCheckRefusal != null)
        {
            causes.Add(ageCheckRefusal);
        }

        if (ageQuestionRefusal != null)
        {
            causes.Add(ageQuestionRefusal);
        }

        // The credits line is always the last cause.
        if (noCreditsRefusal != null)
        {
            causes.Add(noCreditsRefusal);
        }

        return causes;
    }

    /// <summary>
    /// Whether the screen asks if this likeness is a man or a woman and the choice has not been made.
    /// </summary>
    private bool NeedsSubjectClassChoice => ShowsSubjectClassChoice && !HasChosenSubjectClass;

    /// <summary>True while the refusal is open on the run action.</summary>
    public bool ShowStartRefusal => IsStartRefusalOpen && StartRefusal != null;

    /// <summary>True while the preparing line has something to say and nothing else holds its place.</summary>
    public bool ShowPreparingLine => PreparingLine != null && !ShowStartRefusal && !IsRunInFlight;

    /// <summary>
    /// True while there is something to say about the likeness's name on its own and no refusal is showing.
    /// </summary>
    public bool ShowNameNote => ShowsNameNoteRoom && !ShowStartRefusal;

    /// <summary>
    /// True while the name is still shorter than the shortest one Start accepts.
    /// </summary>
    public bool ShowsNameNoteRoom => (_draft.Trigger?.Trim().Length ?? 0) < 3;

    /// <summary>Opens the refusal's answer on the gesture; does nothing when nothing is in the way.</summary>
    [RelayCommand]
    private void ExplainRefusal()
    {
        // This includes a taken name, so a name clash alone is enough to open the refusal.
        var refusal = StartRefusal;
        if (refusal == null)
        {
            return;
        }

        // While the running age check is the only cause, the refusal stays closed and no notice is
        // raised.
        if (IsOnlyWaitingOnTheAgeCheck)
        {
            return;
        }

        // The open flag is set before the notice is raised, so ShowStartRefusal is already true
        // when it appears.
        IsStartRefusalOpen = true;
        // Missing pictured consent gets a decision with a way to the Choose step, missing credits
        // gets NoCreditsNotice, and anything else gets a plain answer. The consent check wins when
        // both apply.
        RaiseAndLatch(NeedsPicturedConsent
            ? Controls.Notice.Decision(StartRefusedHeading, refusal, "Give consent on Choose",
                () => GoToConsentCommand.Execute(null), "Not now")
            : HasNoCalletecCloudCredits
                ? NoCreditsNotice(refusal)
                : Controls.Notice.Answer(StartRefusedHeading, refusal));
    }

    /// <summary>
    /// True while Start's only unmet cause is the age check still running.
    /// </summary>
    private bool IsOnlyWaitingOnTheAgeCheck => _ageQuestion.IsChecking
        && StartRefusalCausesWithTheName() is { Count: 1 } causes
        && causes[0] is { } cause
        && string.Equals(cause, AgeQuestionRefusal, StringComparison.Ordinal);

    /// <summary>
    /// Only clears the open flag; ShowStartRefusal reads false after it.
    /// </summary>
    [RelayCommand]
    private void DismissStartRefusal() => IsStartRefusalOpen = false;

    /// <summary>
    /// Closes an open refusal once Start would no longer refuse, and refreshes the age-check line.
    /// </summary>
    private void AnswerTheRefusalIfNothingIsInTheWay()
    {
        // Only closes the refusal; it never opens one. The age-check line is refreshed either way.
        if (StartRefusal == null)
        {
            IsStartRefusalOpen = false;
        }

        RaiseAgeCheckLine();
    }

    /// <summary>
    /// The button's CanExecute follows CanStart, yet the body checks again, because it can still be
    /// reached when CanStart is false.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private void Start()
    {
        // When a kept cloud training is being watched, that takes the gesture and nothing new
        // starts.
        if (WatchesKeptCloudTrain())
        {
            return;
        }

        // A Start that gets through while blocked explains the refusal instead of beginning.
        if (!CanStart)
        {
            ExplainRefusal();
            return;
        }

        // ShouldSpeakForFavourites marks each left-out favourite as spoken for, so the question
        // comes back only when a new favourite is left out.
        var favourites = ShouldSpeakForFavourites();
        if (favourites != null)
        {
            // Asked once: a second Start begins.
            FavouriteNotice = favourites;
            // FavouriteNotice has a private setter with no notification of its own, so the change
            // is raised by hand.
            OnPropertyChanged(nameof(FavouriteNotice));
            IsFavouriteNoticeOpen = true;
            RaiseAndLatch(Controls.Notice.Decision(FavouriteQuestionHeading, favourites,
                StartAnywayLabel, StartAnyway, BackToPhotographsLabel, BackToThePhotographs));
            return;
        }

        // Begin is reached only through the age-check path, never directly from here.
        BeginOnceTheAgesAreChecked();
    }

    /// <param name="ageConfirmed">
    /// The photographs whose age has already been confirmed, or null when no answered set is to hand.
    /// </param>
    private void Begin(IReadOnlySet<string>? ageConfirmed = null)
    {
        FlushRecaption();

        // Clearing this stops a later GoTo from calling KeepTheAskedName for a rename that this
        // start replaces.
        _renamingId = null;

        // The name is checked again here because the patron can reach Begin after Start's check
        // has passed.
        var taken = TakenBy(Name, true);
        if (taken != null)
        {
            RaiseAndLatch(Controls.Notice.DeadEnd(GestureFailedHeading, ComposeNameTaken(taken)));
            return;
        }

        // Only these two exceptions become notices; any other failure in StartNewWithParts
        // propagates. Pictures is always added to the chosen parts.
        try
        {
            // With no identity service nothing is started here and Begin carries on.
            _identities?.StartNewWithParts(Name.Trim(), ChosenParts | LikenessParts.Pictures);
        }
        catch (NotSupportedException)
        {
            RaiseAndLatch(Controls.Notice.DeadEnd(GestureFailedHeading, PartsNotKeptRefusal));
            return;
        }
        catch (IOException)
        {
            RaiseAndLatch(Controls.Notice.DeadEnd(GestureFailedHeading, LikenessRecordUnreadableRefusal));
            return;
        }

        // Each recording step that fails returns before anything starts, so later steps never run
        // on a half-recorded submit.
        if (!RecordWhereTrainingRunsForTheSubmit())
        {
            RaiseAndLatch(Controls.Notice.DeadEnd(GestureFailedHeading, ExecutionChoiceNotSavedRefusal));
            return;
        }

        // Short-circuit order: the rented card is recorded whenever this is not a Calletec Cloud
        // training, but a failed record blocks only when the choice is CloudGpu.
        if (!AsksForCalletecCloudTrain && !RecordRentedCardForTheSubmit() && WhereTrainingRuns == RemoteExecutionChoice.OnARentedGpu)
        {
            RaiseAndLatch(Controls.Notice.DeadEnd(GestureFailedHeading, RentedCardNotSavedRefusal));
            return;
        }

        var identity = _identities?.Current;
        // Without a current identity, both consent adoptions are skipped.
        if (identity != null)
        {
            // With &&, AdoptTheAgreement runs only after the pictured consent has taken the
            // identity.
            var agreementReadied =
                PicturedConsent.AdoptTrainedIdentity(identity.Id) && AdoptTheAgreement(identity.Id);
            if (!agreementReadied)
            {
                RaiseAndLatch(Controls.Notice.DeadEnd(GestureFailedHeading, ConsentRecordsNotSavedRefusal));
                return;
            }
        }

        // The cloud path starts, remembers the cloud as the last place, and on a CUDA-capable
        // machine resets the stored choice to ThisComputer.
        if (AsksForCalletecCloudTrain)
        {
            BeginCalletecCloudTrain(true);
            _lastTrainAskedForCalletecCloud = true;
            _calletecTrainLane?.RememberWhereLastTrainRan(true);
            if (_machineCanHostCuda)
            {
                _executionChoice?.TrySetChoice(RemoteExecutionChoice.OnThisMachine);
            }

            ReturnTheSwitchToThisComputer();
            return;
        }

        // The local path hands the run its agreement and the age-confirmed set, which may be null.
        _runAsked.Ask(AgreementForTheRun(), ageConfirmed);
        _lastTrainAskedForCalletecCloud = false;
        _calletecTrainLane?.RememberWhereLastTrainRan(false);
        ReturnTheSwitchToThisComputer();
    }

    /// <summary>
    /// Whether any framing warning says the set falls short of its target.
    /// </summary>
    public bool HasFramingBelowTarget => Advice.Warnings.Any(IsFramingBelowTargetWarning);

    /// <summary>What the Train step's button says: Start, or Start anyway once framing is short.</summary>
    public string StartLabel =>
        HasFramingBelowTarget && !IsRunInFlight && !AsksForCalletecCloudTrain && !NeedsCloudGpuSetup
            ? StartAnywayLabel
            : "Start training";

    /// <summary>
    /// The shortfalls <see cref="StartLabel"/> is quoting, one figure sentence per shortfall, joined.
    /// Null when the label is still plain Start.
    /// </summary>
    public string? StartAnywayReason =>
        !string.Equals(StartLabel, StartAnywayLabel, StringComparison.Ordinal)
            ? null
            : string.Join(' ', Advice.Warnings.Where(IsFramingBelowTargetWarning).Select(ShortfallFigure));

    /// <summary>
    /// True while <see cref="StartAnywayReason"/> is all the refusal area holds: only once nothing else
    /// holds Start and no other line owns the room.
    /// </summary>
    public bool ShowsStartAnywayLine =>
        StartAnywayReason is { Length: > 0 }
        && StartFirstReason == null
        && !ShowPreparingLine
        && !ShowRunInFlightLine
        && !ShowAgeCheckLine
        && !ShowStartRefusal;

    /// <summary>
    /// One shortfall's first sentence, the rest of the warning dropped.
    /// </summary>
    private static string ShortfallFigure(string warning)
    {
        // Worked example: "Only 3 close-ups. Aim for 8." splits at index 16 and keeps "Only 3
        // close-ups.", including the period. A warning with no ". " is returned whole.
        var split = warning.IndexOf(". ", StringComparison.Ordinal);
        return split >= 0 ? warning[..(split + 1)] : warning;
    }

    /// <summary>
    /// The sentence about favourites that will not make the run, read aloud before Start begins.
    /// </summary>
    public string? FavouriteNotice { get; private set; }

    /// <summary>
    /// Favourites whose picture is on this draft but which will not train.
    /// </summary>
    private List<DraftImage> FavouritesLeftOut() =>
        _draft.Images.Where(image => image.IsFavourite && !image.IsMissing && !image.WillTrain).ToList();

    /// <summary>
    /// The one sentence the run should say about favourites it will leave out, or null when there are
    /// none to say or the patron has already been asked about each of them.
    /// </summary>
    /// <returns>
    /// The sentence to put to the patron, or null when there is none to say or the patron has already heard it.
    /// </returns>
    private string? ShouldSpeakForFavourites()
    {
        // Each call re-reads the draft, so images included or removed since the last call are
        // counted.
        var left = FavouritesLeftOut();
        // Null when nothing is left out or when every left-out path is already in
        // _favouritesSpokenFor.
        if (left.Count == 0 || left.TrueForAll(image => _favouritesSpokenFor.Contains(image.Path)))
        {
            return null;
        }

        // Every left-out favourite is marked, not just the new ones, and the count covers them
        // all: with 3 left out and 1 new, the sentence says 3 favourites.
        foreach (var image in left)
        {
            _favouritesSpokenFor.Add(image.Path);
        }

        return ComposeFavouriteNotice(left.Count);
    }

    /// <summary>The sentence the refusal area puts to a patron about favourites the run would leave out.</summary>
    /// <returns>The sentence naming the favourite or favourites the run would leave out.</returns>
    internal static string ComposeFavouriteNotice(int count) => count == 1
        ? "1 favourite is not in this training set, so this run is made without it."
        : $"{count.ToString(CultureInfo.InvariantCulture)} favourites are not in this training set, so this run is made without them.";

    /// <summary>The patron accepts the change and the run begins.</summary>
    [RelayCommand]
    private void StartAnyway()
    {
        // The notice is closed first, and CanStart is read again because the state may have
        // changed while it was open.
        IsFavouriteNoticeOpen = false;
        if (CanStart)
        {
            // Favourites are not asked about again, since ShouldSpeakForFavourites already marked
            // them.
            BeginOnceTheAgesAreChecked();
        }
        else
        {
            ExplainRefusal();
        }
    }

    /// <summary>
    /// Takes the patron to the photographs to decide about the favourite: sends the Review grid
    /// to everything and opens the first left-out favourite's preview when it can be shown.
    /// </summary>
    [RelayCommand]
    private void BackToThePhotographs()
    {
        IsFavouriteNoticeOpen = false;
        // The filters are reset to their "every" values through the backing fields, so each change
        // is raised by hand below.
        _selectedShot = _everyShot;
        _selectedFacing = _everyFacing;
        _selectedCheck = _everyCheck;
        OnPropertyChanged(nameof(SelectedShot));
        OnPropertyChanged(nameof(SelectedFacing));
        OnPropertyChanged(nameof(SelectedCheck));
        // The step change comes before Sync, and the tile lookup comes after both.
        GoTo(NewLikenessStep.Review);
        Sync();
        // The list pattern takes the first left-out favourite; its preview opens only when a tile
        // exists for it and CanShowFullSize allows it.
        if (FavouritesLeftOut() is [{ } first, ..] && _tilesByImage.TryGetValue(first, out var tile) && CanShowFullSize(tile))
        {
            ShowFullSize(tile);
        }
    }

    /// <summary>
    /// Whether <paramref name="draft"/> has photographs to train on and a name long enough.
    /// </summary>
    /// <param name="draft">
    /// The saved new-likeness draft to check.
    /// </param>
    internal static bool CanTrainOn(IWizardProjectDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Worked example: 5 included with trigger "Al" fails, 5 with "Ann" passes, and 0 included
        // always fails. A null trigger counts as length 0.
        return draft.IncludedCount > 0 && (draft.Trigger?.Trim().Length ?? 0) >= 3;
    }

    /// <summary>
    /// Which step shows: the parts step while it is open, else the chosen step while there are
    /// photographs, else the Choose step. An open preview always shows the Choose step.
    /// </summary>
    public NewLikenessStep Step => _onFirstStep && !Preview.IsOpen
        ? NewLikenessStep.Parts
        : HasPhotographs && !Preview.IsOpen
            ? _chosenStep
            : NewLikenessStep.Choose;

    /// <summary>The current step, as <see cref="Step"/> says it.</summary>
    object Navigation.IScreenWithSteps.CurrentStep => Step;

    /// <summary>
    /// True while the Choose step shows.
    /// </summary>
    public bool IsChooseStep => Step == NewLikenessStep.Choose;

    /// <summary>
    /// True while the Review step shows: the staged photographs themselves, in a browsable grid.
    /// </summary>
    public bool IsReviewStep => Step == NewLikenessStep.Review;

    /// <summary>
    /// True while the Train step shows.
    /// </summary>
    public bool IsTrainStep => Step == NewLikenessStep.Train;

    /// <summary>Whether the screen shows the choices of step - never while a photograph is open full size.</summary>
    public bool ShowsChooseBar => ShowsChoosePage && !Preview.IsOpen;

    /// <summary>Whether the screen shows the step bar at all.</summary>
    public bool ShowsStepBar => IsPartsStep || ShowsChooseBar || ShowsWindowRecording || IsReviewStep || IsTrainStep;

    /// <summary>Whether the heading over the gathered photographs shows instead of the invitation.</summary>
    public bool ShowsChooseHeader => !ShowsChooseInvitation;

    /// <summary>
    /// What holds <i>Continue…</i> back, in words - or null when nothing does. While photographs are
    /// being read in, <see cref="ReviewOpensWhenReadReason"/> is said instead.
    /// </summary>
    public string? ChooseReason
    {
        get
        {
            // Null when the choose bar is hidden or Continue is already allowed.
            if (!ShowsChooseBar || CanGoNext())
            {
                return null;
            }

            if (!UploadAgreement.CanContinue)
            {
                // Pictured consent holds Continue only when it is connected and not given.
                var picturedConsentHolding = PicturedConsent is { IsConnected: true, Consents: false };
                // Four wordings: photographs present or not, crossed with whether one box or both
                // are still unticked.
                return HasPhotographs
                    ? picturedConsentHolding ? TickBothBoxesToGoOn : TickTheAgreementToGoOn
                    : picturedConsentHolding ? TickBothBoxesThenAdd : TickTheAgreementThenAdd;
            }

            // Importing is reported as a wait, and only once the agreement is ticked.
            if (IsImporting)
            {
                return ReviewOpensWhenReadReason;
            }

            // This is reached only when nothing blocks Continue except missing consent or missing
            // photographs.
            if (!PicturedConsentGiven)
            {
                return TickTheConsentThenAdd;
            }

            return AddPhotographsToGoOn;
        }
    }

    /// <summary>True while <see cref="ChooseReason"/> is <see cref="ReviewOpensWhenReadReason"/>.</summary>
    public bool ChooseReasonIsAWait =>
        string.Equals(ChooseReason, ReviewOpensWhenReadReason, StringComparison.Ordinal);

    /// <summary>Raises <see cref="ChooseReason"/> and <see cref="ChooseReasonIsAWait"/> together.</summary>
    private void RaiseChooseReason()
    {
        OnPropertyChanged(nameof(ChooseReason));
        OnPropertyChanged(nameof(ChooseReasonIsAWait));
    }

    /// <summary>
    /// True while at least one photograph has been gathered and no preview is open.
    /// </summary>
    public bool ShowsGathered => HasPhotographs && !Preview.IsOpen;

    /// <summary>True while no photograph has been gathered: the drop zone holds the screen.</summary>
    public bool ShowsChooseInvitation => !HasPhotographs && !Preview.IsOpen;

    /// <summary>True while <see cref="ShowsChooseInvitation">nothing is gathered</see> and photographs are still being brought in.</summary>
    public bool ShowsChooseArriving => ShowsChooseInvitation && IsImporting;

    /// <summary>True while <see cref="ShowsChooseInvitation"/> and nothing is being brought in.</summary>
    public bool ShowsChooseDropZone => ShowsChooseInvitation && !IsImporting;

    /// <summary>
    /// What the patron has gathered, in words, read straight off the draft.
    /// </summary>
    public string GatheredLine => ComposeGatheredLine(_draft.Images.Count);

    /// <summary>The <see cref="GatheredLine"/> wording for a count: singular and plural agree by construction.</summary>
    internal static string ComposeGatheredLine(int gathered) => gathered switch
    {
        <= 0 => null!,
        1 => "1 photograph",
        _ => $"{gathered.ToString(CultureInfo.InvariantCulture)} photographs",
    };

    /// <summary>Takes the work on one step - from choosing to review, then on to training.</summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next()
    {
        // The guard repeats CanExecute, so a direct call made on the wrong step does nothing.
        if (!CanGoNext())
        {
            return;
        }

        // Choose leads to Review, and Review leads to Train.
        GoTo(Step == NewLikenessStep.Choose ? NewLikenessStep.Review : NewLikenessStep.Train);
    }

    /// <summary>
    /// The upload agreement gates only leaving Choose; once past it, only photographs, a closed
    /// preview and not being on Train matter.
    /// </summary>
    private bool CanGoNext() =>
        HasPhotographs && !Preview.IsOpen && Step != NewLikenessStep.Train && (Step != NewLikenessStep.Choose || UploadAgreement.CanContinue);

    /// <summary>Takes the work back one step - photographs to tidy, then back to choosing them.</summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        if (!CanGoBack())
        {
            return;
        }

        // Train goes back to Review, and any other step goes back to Choose.
        GoTo(Step == NewLikenessStep.Train ? NewLikenessStep.Review : NewLikenessStep.Choose);
    }

    /// <summary>
    /// Back is refused on Choose and whenever the set is empty or a preview is open.
    /// </summary>
    private bool CanGoBack() => HasPhotographs && !Preview.IsOpen && Step != NewLikenessStep.Choose;

    /// <summary>Goes to a step the patron has reached: anywhere back, only forward as far as the one ahead.</summary>
    [RelayCommand(CanExecute = nameof(CanGoToStep))]
    private void GoToStep(NewLikenessStepItem item)
    {
        // A null item is refused here before CanGoToStep is consulted.
        if (item == null || !CanGoToStep(item))
        {
            return;
        }

        GoTo(item.Step);
    }

    /// <summary>
    /// Relies on the enum's numeric order: any earlier step is allowed, but only the very next one
    /// forward, and leaving Choose still needs the upload agreement.
    /// </summary>
    private bool CanGoToStep(NewLikenessStepItem item) =>
        item != null
        && HasPhotographs
        && !Preview.IsOpen
        && (item.Step < Step
            || (item.Step == Step + 1 && (Step != NewLikenessStep.Choose || UploadAgreement.CanContinue)));

    /// <summary>
    /// Moves to <paramref name="step"/> and records it, for whichever entry point reaches the step.
    /// </summary>
    internal void GoTo(NewLikenessStep step)
    {
        // Only the Parts step sets _onFirstStep; every other step becomes _chosenStep.
        var first = step == NewLikenessStep.Parts;
        // Returns without raising anything when nothing would change: already on Parts, or already
        // off Parts on the same chosen step.
        if (_onFirstStep == first && (first || _chosenStep == step))
        {
            return;
        }

        _onFirstStep = first;
        // Parts is never recorded, so leaving it returns to the remembered _chosenStep.
        if (!first)
        {
            _chosenStep = step;
            RecordTheStep();
        }

        // A pending rename is kept when moving to Choose or Review; Parts, Name (where it is
        // typed) and Train leave it pending.
        if (_renamingId != null && step is not (NewLikenessStep.Parts or NewLikenessStep.Name or NewLikenessStep.Train))
        {
            KeepTheAskedName();
            _renamingId = null;
        }

        // Raised even when only _onFirstStep changed, since Step reads both fields.
        RaiseStep();
    }

    /// <summary>Where a visit finds the screen: the step the draft remembers, else what its contents decide.</summary>
    private NewLikenessStep OpeningStep() => HasPhotographs
        ? ReadStep(_draft.PhotographsStep) ?? NewLikenessStep.Review
        : NewLikenessStep.Choose;

    /// <summary>The step a recorded step name stands for.</summary>
    /// <param name="recorded">The step name recorded in the saved draft.</param>
    /// <returns>The step <paramref name="recorded"/> names, or null when nothing reads.</returns>
    internal static NewLikenessStep? ReadStep(string? recorded) => recorded switch
    {
        ChooseStepTitle => NewLikenessStep.Choose,
        ReviewStepTitle => NewLikenessStep.Review,
        TrainStepTitle => NewLikenessStep.Train,
        _ => null,
    };

    /// <summary>
    /// Any step but Review or Train, Parts included, is recorded as Choose; ReadStep reverses this,
    /// so only Choose, Review and Train survive a round trip.
    /// </summary>
    private static string RecordedName(NewLikenessStep step) => step switch
    {
        NewLikenessStep.Review => ReviewStepTitle,
        NewLikenessStep.Train => TrainStepTitle,
        _ => ChooseStepTitle,
    };

    /// <summary>Remembers the step the patron is on, in the draft, for the next visit to open on.</summary>
    private void RecordTheStep() => _draft.PhotographsStep = RecordedName(_chosenStep);

    /// <summary>
    /// Follows the staged set's emptiness with the step: back to the Choose step once the set empties,
    /// and off the parts step once a set first arrives.
    /// </summary>
    private void FollowTheSetWithTheStep()
    {
        // _stepSawASet holds the emptiness seen last time, so the step follows only a change, not
        // every call.
        var present = HasPhotographs;
        if (present == _stepSawASet)
        {
            return;
        }

        _stepSawASet = present;
        if (!present)
        {
            // Once the set empties, the step falls back to Choose.
            _chosenStep = NewLikenessStep.Choose;
        }
        else
        {
            // The first arrival of photographs leaves the Parts step and ticks Pictures for the
            // set.
            if (_onFirstStep)
            {
                _onFirstStep = false;
                TickPicturesForTheSet();
            }

            // The agreement is restored on every change from empty to non-empty, not only the
            // first.
            RestoreTheAgreement();
        }

        // The step is recorded and raised on both changes.
        RecordTheStep();
        RaiseStep();
    }

    /// <summary>Opening or closing the preview changes which step shows.</summary>
    private void OnPreviewChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only IsOpen is followed, since it is the only preview property that Step and the Show
        // properties read.
        if (string.Equals(args.PropertyName, nameof(Wizard.FolderBrowsing.FolderPreviewViewModel.IsOpen), StringComparison.Ordinal))
        {
            RaiseStep();
        }
    }

    /// <summary>The dimmed line about what is not being counted: where the shortfalls sit.</summary>
    public string TrainSummaryMore { get; private set; } = string.Empty;

    /// <summary>
    /// The line that opens the summary. Singular and plural agree by construction.
    /// </summary>
    internal static string ComposeTrainSummaryHeadline(int training) => training switch
    {
        <= 0 => "No photographs will train",
        1 => "1 photograph will train",
        _ => $"{training.ToString(CultureInfo.InvariantCulture)} photographs will train",
    };

    /// <summary>What made up the training count, by framing, kept apart so neither phrase muddles.</summary>
    internal static string ComposeTrainSummaryComposition(int closeUps, int medium, int fullBody, int unclear)
    {
        // Worked example: (2, 1, 0, 3) gives "2 close-ups, 1 medium, 3 unclear". Zero counts are
        // left out, and all zeros give an empty string.
        var parts = new List<string>(4);
        if (closeUps > 0)
        {
            // Only close-ups change form with the count; the other three phrases stay the same.
            parts.Add($"{closeUps.ToString(CultureInfo.InvariantCulture)} {(closeUps == 1 ? "close-up" : "close-ups")}");
        }

        if (medium > 0)
        {
            parts.Add($"{medium.ToString(CultureInfo.InvariantCulture)} medium");
        }

        if (fullBody > 0)
        {
            parts.Add($"{fullBody.ToString(CultureInfo.InvariantCulture)} full body");
        }

        if (unclear > 0)
        {
            parts.Add($"{unclear.ToString(CultureInfo.InvariantCulture)} unclear");
        }

        return string.Join(", ", parts);
    }
}
