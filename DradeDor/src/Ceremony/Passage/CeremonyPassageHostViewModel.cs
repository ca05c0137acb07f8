/*
 * Follows one training run from submission to its first sample pictures. StartAsync or
 * ReAttachAsync loads the run's fields, then submits or classifies the job through the worker.
 * WatchAsync streams each progress frame into the passage until a terminal frame, which OnTerminal
 * turns into a hand-over to the crown, a stop notice or nothing. AdvanceToCrown records the
 * checkpoints, chooses the recommended version and starts the first-look renders;
 * ContinueToCeremony and the renders' completion together decide when first light shows. Nearly
 * every UI change is posted through the dispatcher and checked against _jobId, so late work from
 * an earlier run is dropped, and _cts bounds all of it until Dispose.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Settings;
using DradeDor.Wizard;
using Calletec.Core.Cloud;
using Calletec.Core.Rendering;
using Calletec.Core.Rendering.Sittings;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transport;
using Calletec.Worker.Client;
using Calletec.Worker.Training;
using Microsoft.Extensions.DependencyInjection;

namespace DradeDor.Ceremony.Passage;

/// <summary>
/// The one host the app places in the window. It starts the run off the UI thread,
/// hands the run's progress to the two children one at a time, and decides when the
/// passage hands over to the ceremony.
///
/// Neither child imports the other; both are wired here and nowhere else, so the
/// passage can ship and cut back without touching the ceremony. The host is the only
/// thing that knows both exist, which is its entire reason to be.
/// </summary>
public sealed class CeremonyPassageHostViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Activity labels shown while renders run. RunSamplesAsync uses the first for owner-requested
    /// samples. MakeTheFirstLookAsync uses the plural one when the crown has two or more candidates
    /// and the singular one otherwise.
    /// </summary>
    private const string MakingASampleActivity = "Making a picture with one of the saved versions.";
    private const string MakingTheFirstPictureActivity = "Making the first picture with the saved version.";
    private const string MakingTheFirstLookActivity = "Making the first pictures with the saved versions.";

    /// <summary>
    /// Posted by StopSampleAsync when the cancel for a sample render came back unreachable; the
    /// render may still be going, so the owner is asked to press Stop again.
    /// </summary>
    internal const string SampleStopUnheardCopy =
        "The picture could not be stopped because the trainer could not be reached. Try Stop again.";

    /// <summary>
    /// Shown when a watch ends and the worker could not be reached. It always goes with
    /// RunLeftGoing being set, so the passage reports the run as not followed rather than ended.
    /// </summary>
    internal const string ReAttachUnansweredCopy =
        "The trainer did not answer, so this run cannot be followed right now. It may still be going.";

    /// <summary>
    /// QuietStartFaultReason maps WorkerUnreachableException to this sentence.
    /// </summary>
    private const string CouldNotStartReason =
        "Training could not start. The trainer on this machine could not be reached. Nothing has been lost.";

    /// <summary>
    /// The fallback OnTerminal shows for an error that is neither written for the owner nor raised
    /// on a rented card.
    /// </summary>
    private const string UnclassifiedStop =
        "This run stopped before it finished. Every hour already completed is saved, and nothing left this machine.";

    /// <summary>
    /// Chosen for ProjectDocumentWriteException by QuietStartFaultReason.
    /// </summary>
    private const string CouldNotSaveProjectReason =
        "Training could not start. The project could not be saved on this machine. Nothing has been lost.";

    /// <summary>
    /// The last arm of QuietStartFaultReason: any fault type not listed there lands here.
    /// </summary>
    internal const string CouldNotStartUnknownReason =
        "Training could not start. Something on this machine prevented it, and Calletec cannot say what. Nothing has been lost.";

    /// <summary>
    /// Chosen for WorkerNotServingException. That fault also carries a pid, so a stop button can be
    /// offered beside this sentence.
    /// </summary>
    internal const string WorkerNotAnsweringReason =
        "Training could not start. A trainer here has stopped answering, and only one can work at a time. Nothing here has been lost.";

    /// <summary>
    /// Chosen for WorkerInPreviousFolderException.
    /// </summary>
    internal const string PreviousFolderRunReason =
        "Training could not start. A run under the previous work folder is still going. Once it ends, start again and the work goes to the new folder. Nothing has been lost.";

    /// <summary>
    /// StartFaultSentence returns this ahead of every other wording when a WrongWorkerException
    /// carries a pid and no rented refusal applies.
    /// </summary>
    internal const string EarlierTrainerOtherCopyReason =
        "Training could not start. Calletec's earlier trainer for the previous work folder is still running, and another copy of Calletec answers in its place. Nothing here has been lost.";

    /// <summary>
    /// ForeignWorkerReason picks one of these three from the fault's reported activity; anything
    /// other than Idle or Busy gets the unknown one.
    /// </summary>
    internal const string ForeignWorkerIdleReason =
        "Training could not start. An idle trainer from another version of Calletec did not step aside. Nothing has been lost.";

    internal const string ForeignWorkerBusyReason =
        "Training could not start. Another version of Calletec is part way through its own run here. Nothing here has been lost.";

    internal const string ForeignWorkerUnknownReason =
        "Training could not start. Another version of Calletec is already working here. Nothing here has been lost.";

    /// <summary>
    /// Stop-button labels. StopLabelFor gives a WrongWorkerException with a pid the earlier-trainer
    /// label and a ForeignWorkerException a label by activity: Idle replaces, Busy stops the run.
    /// Every other fault, such as WorkerNotServingException, gets the plain idle label.
    /// </summary>
    private const string StopIdleLabel = "Stop it and start training";
    private const string StopRunLabel = "Stop that run and start training";
    private const string ReplaceIdleLabel = "Replace it and start training";
    private const string StopEarlierLabel = "Stop the earlier trainer and start training";

    /// <summary>
    /// Confirmation texts assembled by StopAskFor. A foreign worker reported idle gets no
    /// confirmation at all.
    /// </summary>
    internal const string StopRunAskHeading = "Stop the other version's run?";
    internal const string StopRunAskBody = "That run ends and cannot pick up where it stopped. Nothing here is lost.";
    internal const string StopUnknownAskHeading = "Stop the other trainer?";
    internal const string StopEarlierAskHeading = "Stop the earlier trainer?";

    /// <summary>
    /// Shared by the unknown-activity ask and the earlier-trainer ask, since neither case can tell
    /// whether a run is part way through.
    /// </summary>
    internal const string StopUnknownAskBody =
        "Calletec cannot tell whether it is part way through a run. If it is, that run ends and cannot pick up where it stopped. Nothing here is lost.";

    /// <summary>
    /// The decline label that every stop ask uses.
    /// </summary>
    internal const string LeaveItRunning = "Leave it running";

    /// <summary>
    /// StopBlockingWorkerAsync shows this for WorkerStopOutcome.NotPermitted and the next notice
    /// for any other outcome that is not Stopped. In both cases the block stays up.
    /// </summary>
    private const string StopNotPermittedNotice =
        "Calletec could not stop it. It may be running as another user. Nothing here has been lost.";

    private const string StopFailedNotice = "Calletec could not stop it. Nothing here has been lost.";

    /// <summary>
    /// The first four services and the two child view models are required and checked in the
    /// constructor. Every nullable service below may be absent, and each use of one goes through a
    /// null check, so the host still works with none of them.
    /// </summary>
    private readonly IWorkerLaunchOrAttach _worker;
    private readonly IJobService _jobs;
    private readonly IUiDispatcher _dispatcher;
    private readonly StatusAreaViewModel _status;
    /// <summary>
    /// Source of every timestamp and elapsed span here, so a test can supply its own TimeProvider.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ITurboPrefetch? _turboPrefetch;
    private readonly IRenderModelArrival? _renderModel;
    private readonly DownloadManagerStep? _modelDownloads;
    private readonly IChosenVersion? _chosenVersion;
    private readonly IWorkerStopper? _stopper;
    private readonly ActivityAreaViewModel? _activity;
    private readonly IWorkInProgress? _work;
    private readonly IRemoteExecutionChoiceStore? _executionChoice;
    private readonly IRentedGpuChoiceStore? _rentedGpu;
    private readonly DradeDor.Sections.CloudGpu.RentedCardPlacementReading? _placement;
    private readonly Calletec.Infrastructure.Cloud.ICloudGpuProviderChoiceStore? _providerChoice;
    /// <summary>
    /// Held for the whole of UnderWayAsync through Hold(). Null when RecordRunsIn was never called
    /// or was given none.
    /// </summary>
    private IRunInFlight? _runInFlight;
    // The seat that records the finished run the crown next turned over.
    private IPassageRecordStore? _records;
    // The rented card the run ran on, kept past the choice's clearing.
    private string? _runCloudGpuProviderId;

    /// <summary>
    /// _phase decides which child is visible; _attachState is mirrored into the passage through
    /// AttachState.
    /// </summary>
    private PassagePhase _phase;
    private ReAttachState _attachState;
    /// <summary>
    /// The request the current run was submitted with. Resume and the two start retries send it
    /// again. Its project, workDir and consent parameters also feed the sample renders and the run
    /// record.
    /// </summary>
    private JobRequest? _trainRequest;
    /// <summary>
    /// The chosen-version record AdvanceToCrown left current. CrownedLikenessRetired compares it
    /// with the history to notice a likeness that was removed. Null until a run reaches the crown.
    /// </summary>
    private ChosenVersionRecord? _crownChoice;
    /// <summary>
    /// Id of the run being followed, default until BeginPassageAsync returns. Nearly every posted
    /// callback compares against it, so work that belongs to an earlier run is dropped once this
    /// changes.
    /// </summary>
    private JobId _jobId;
    /// <summary>
    /// Id of the render job currently out, shared by owner samples and the first look. It is
    /// default between renders, so a stop with no job out only cancels the local token.
    /// </summary>
    private JobId _sampleJobId;
    /// <summary>
    /// Set only when this host submitted the run. AdvanceToCrown prefers it and falls back to
    /// _attachedDuration, which ReAttachAsync takes from the worker's own clock.
    /// </summary>
    private long? _startTimestamp;
    private string? _trigger;
    private string? _descriptor;
    private string? _baseModelKey;
    private string? _modelRecipeKey;
    /// <summary>
    /// True only after ReAttachAsync found the run already finished; AdvanceToCrown then has the
    /// crown say it is showing an earlier run.
    /// </summary>
    private bool _earlierRun;
    private TimeSpan? _attachedDuration;
    /// <summary>
    /// Pid of the process a start was blocked on. It is kept from ReportStartFailure until
    /// StopBlockingWorkerAsync stops that process or the next start resets it.
    /// </summary>
    private int? _blockingWorkerPid;
    /// <summary>
    /// The one override the last failure offered. OverrideAsync consumes it, so each offer can be
    /// taken only once.
    /// </summary>
    private RentedRefusalOverride _offeredOverride;
    /// <summary>
    /// Cancellation for owner samples, linked to _cts and replaced on every new sample request.
    /// </summary>
    private CancellationTokenSource? _sampleCts;
    /// <summary>
    /// Makes RecordCompareOutcome report once per run; StartAsync resets it.
    /// </summary>
    private bool _compareRecorded;
    private bool _disposed;
    /// <summary>
    /// True only while BeginCoreAsync awaits the submission, which is the window in which _jobId is
    /// still default.
    /// </summary>
    private bool _submitting;
    /// <summary>
    /// A stop pressed during that window; it is sent as soon as the id exists.
    /// </summary>
    private bool _stopBeforeId;
    /// <summary>
    /// Set when a reclassification proves the run missing, so ReAttachAsync does not also mark it
    /// as left going.
    /// </summary>
    private bool _watchLostProven;
    /// <summary>
    /// Counts UnderWayAsync entries, so only the newest one settles the passage when it ends.
    /// </summary>
    private int _underWay;
    /// <summary>
    /// The first look in progress, so a new run can stop it through StopTheLastLook.
    /// </summary>
    private FirstLook? _look;
    private ISettingsSurface? _settingsSurface;

    /// <summary>
    /// Host lifetime. Every worker call uses it or a token linked to it. Dispose cancels it once,
    /// which ends all pending awaits with OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// A plain directory check over both paths. Test seam: the check must not block the UI
    /// thread, so the production path offloads it.
    /// </summary>
    internal Func<string, string, bool> VersionsAreHere { get; set; } =
        (projectDir, version) => Directory.Exists(projectDir) && File.Exists(version);

    /// <summary>
    /// Each subscription made here has a matching removal in Dispose. A handler added here must
    /// also be removed there, or the children keep the host reachable and keep calling it.
    /// </summary>
    public CeremonyPassageHostViewModel(
        IWorkerLaunchOrAttach worker,
        [FromKeyedServices("worker")] IJobService jobs,
        IUiDispatcher dispatcher,
        StatusAreaViewModel status,
        PassageViewModel passage,
        CrownSurfaceViewModel crown,
        ITurboPrefetch? turboPrefetch = null,
        TimeProvider? clock = null,
        IChosenVersion? chosenVersion = null,
        IWorkerStopper? stopper = null,
        ActivityAreaViewModel? activity = null,
        IRenderModelArrival? renderModel = null,
        DownloadManagerStep? modelDownloads = null,
        IRemoteExecutionChoiceStore? executionChoice = null,
        IRentedGpuChoiceStore? rentedGpu = null,
        DradeDor.Sections.CloudGpu.RentedCardPlacementReading? placement = null,
        Calletec.Infrastructure.Cloud.ICloudGpuProviderChoiceStore? providerChoice = null,
        IWorkInProgress? work = null)
    {
        _worker = worker ?? throw new ArgumentNullException(nameof(worker));
        _jobs = jobs ?? throw new ArgumentNullException(nameof(jobs));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _status = status ?? throw new ArgumentNullException(nameof(status));
        // Without a clock the system TimeProvider is used.
        _clock = clock ?? TimeProvider.System;
        _turboPrefetch = turboPrefetch;
        _chosenVersion = chosenVersion;
        _stopper = stopper;
        _activity = activity;
        _renderModel = renderModel;
        _modelDownloads = modelDownloads;
        _executionChoice = executionChoice;
        _rentedGpu = rentedGpu;
        _placement = placement;
        _providerChoice = providerChoice;
        _work = work;

        Passage = passage ?? throw new ArgumentNullException(nameof(passage));
        Crown = crown ?? throw new ArgumentNullException(nameof(crown));

        Passage.CancelRequested += OnCancelRequested;
        Passage.ResumeRequested += OnResumeRequested;
        Passage.PauseTrainingRequested += OnPauseTrainingRequested;
        Passage.ResumeTrainingRequested += OnResumeTrainingRequested;
        Passage.BlockingWorkerStopRequested += OnBlockingWorkerStopRequested;
        Passage.OverrideRequested += OnOverrideRequested;
        // Both children raise a train-again request. Both feed the same handler, which raises it
        // again as RunAgainRequested for the window to act on.
        Passage.TrainAgainRequested += OnTrainAgainRequested;
        Passage.ContinueToCeremonyRequested += OnContinueToCeremonyRequested;
        // Besides the render-setup buttons, this binds the crown's download display to the
        // passage's prefetch row and listens for render-model arrival.
        WireRenderSetupHandlers();
        Crown.SamplesRequested += OnSamplesRequested;
        Crown.CompareCancelRequested += OnCompareCancelRequested;
        Crown.VersionChosen += OnVersionChosen;
        Crown.TrainAgainRequested += OnTrainAgainRequested;
        Crown.PropertyChanged += OnCrownPropertyChanged;
        // The chosen-version service is optional; without it the retirement of the crowned
        // likeness is never noticed.
        if (_chosenVersion is not null)
        {
            _chosenVersion.Changed += OnChosenVersionChanged;
        }
    }

    public PassageViewModel Passage { get; }

    public CrownSurfaceViewModel Crown { get; }

    /// <summary>
    /// Fires when the owner asks the ceremony to start over, so the window decides what a
    /// new run actually is.
    /// </summary>
    public event EventHandler? RunAgainRequested;

    /// <summary>
    /// Hands the records store this window reads and the seat its in-flight claim is
    /// recorded against. Without it nothing is recorded.
    /// </summary>
    internal void RecordRunsIn(IPassageRecordStore records, IRunInFlight? runInFlight)
    {
        // Replaces both. Until this is called, RecordMinted does nothing and no finished run's
        // record is cleared.
        _records = records;
        _runInFlight = runInFlight;
    }

    /// <summary>
    /// The request this host's most recent run went out with, or null before one has.
    /// </summary>
    internal JobRequest? AdoptedTrainingRequest => _trainRequest;

    public PassagePhase Phase
    {
        get => _phase;
        private set
        {
            // SetProperty reports false for an unchanged phase, so the two visibility properties
            // are raised only on a real change.
            if (!SetProperty(ref _phase, value))
            {
                return;
            }
            OnPropertyChanged(nameof(IsPassageVisible));
            OnPropertyChanged(nameof(IsCeremonyVisible));
        }
    }

    /// <summary>
    /// Only the Passage phase shows the passage; Crown, FirstLight and Compare all show the
    /// ceremony.
    /// </summary>
    public bool IsPassageVisible => Phase == PassagePhase.Passage;

    public bool IsCeremonyVisible => Phase != PassagePhase.Passage;

    public ReAttachState AttachState
    {
        get => _attachState;
        private set
        {
            // The passage's copy is written only when the value changes.
            if (SetProperty(ref _attachState, value))
            {
                Passage.AttachState = value;
            }
        }
    }

    /// <summary>
    /// Raised by name after each new submission, because _jobId is a plain field.
    /// </summary>
    public JobId JobId => _jobId;

    /// <summary>The run's observing, held here so a test can await it.</summary>
    internal Task? WatchTask { get; private set; }

    /// <summary>The first scene's work, held here so a test can await it.</summary>
    internal Task? FirstSceneTask { get; private set; }

    /// <summary>
    /// Whether this passage left its run going without following it to its end.
    /// </summary>
    internal bool RunLeftGoing { get; private set; }

    /// <summary>The verb currently in flight, internal so a test can await its effects.</summary>
    internal Task? ResumeTask { get; private set; }
    /// <summary>
    /// Each verb keeps its task so a test can await it. A newer press of the same verb replaces the
    /// task without waiting for the older one.
    /// </summary>
    internal Task? PauseVerbTask { get; private set; }
    internal Task? ResumeVerbTask { get; private set; }
    internal Task? PrefetchTask { get; private set; }
    internal Task? StopBlockingWorkerTask { get; private set; }
    internal Task? OverrideTask { get; private set; }
    internal Task? CompareTask { get; private set; }
    internal Task? StopTask { get; private set; }
    internal Task? SampleStopTask { get; private set; }

    /// <summary>
    /// Follows only IsComparing. Starting a comparison always enters Compare and keeps the
    /// passage's effort alive. Ending one returns to FirstLight only while the phase is still
    /// Compare, so a phase set elsewhere in the meantime, such as Passage by StartAsync, is not
    /// overwritten.
    /// </summary>
    private void OnCrownPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CrownSurfaceViewModel.IsComparing))
        {
            return;
        }

        if (Crown.IsComparing)
        {
            Phase = PassagePhase.Compare;
            Passage.KeepEffortAliveForCeremony(true);
            return;
        }

        if (Phase == PassagePhase.Compare)
        {
            Phase = PassagePhase.FirstLight;
            Passage.KeepEffortAliveForCeremony(false);
        }
    }

    private void OnSamplesRequested(object? sender, CompareRequestEventArgs e)
    {
        // The previous request's source is cancelled before it is replaced, so its RunSamplesAsync
        // loop breaks at its next check. The new source is linked to _cts, so Dispose stops it
        // too.
        _sampleCts?.Cancel();
        _sampleCts?.Dispose();
        _sampleCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        CompareTask = RunSamplesAsync(e.Samples, _sampleCts.Token);
    }

    private void OnCompareCancelRequested(object? sender, EventArgs e) =>
        SampleStopTask = StopSampleAsync();

    /// <summary>
    /// With no sample job out, only the local token is cancelled. Otherwise the worker is asked
    /// first: Heard or Refused cancels the token so the sample loop ends. Unreachable posts a
    /// warning, and the token is cancelled only if the crown has already left comparing; while the
    /// crown still compares, the samples keep going and Stop can be pressed again.
    /// </summary>
    private async Task StopSampleAsync()
    {
        // Read once, because SubmitRenderAsync clears the field as renders finish.
        var job = _sampleJobId;
        if (job == default)
        {
            _sampleCts?.Cancel();
            return;
        }

        CancelOutcome outcome;
        try
        {
            outcome = await JobCancel.CancelHeardAsync(_jobs, job, _cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Only the host lifetime cancels this call, so there is nothing left to report to.
            return;
        }

        if (outcome != CancelOutcome.Unreachable)
        {
            _sampleCts?.Cancel();
            return;
        }

        _dispatcher.Post(() =>
        {
            _status.Post(SampleStopUnheardCopy, ToastSeverity.Warn);
            if (!Crown.IsComparing)
            {
                _sampleCts?.Cancel();
            }
        });
    }

    private void OnTrainAgainRequested(object? sender, EventArgs e) =>
        RunAgainRequested?.Invoke(this, EventArgs.Empty);

    private void OnVersionChosen(object? sender, CompareChoiceEventArgs e)
    {
        // The outcome is recorded before anything else, so a retired likeness is still counted,
        // and only once per run.
        RecordCompareOutcome();
        // A likeness removed from the history after the crown chose it cannot be chosen again, so
        // the crown is told and no choice is written.
        if (CrownedLikenessRetired())
        {
            Crown.LikenessRetired();
            return;
        }

        // An owner pick writes the choice with the owner flag set and the project's folder as
        // artifact paths; otherwise the service retries whatever it has not yet written.
        if (e.OwnerPicked)
        {
            _chosenVersion?.Choose(
                Passage.LikenessName, e.CheckpointPath, _trigger, Crown.Candidates,
                true,
                LikenessArtifactPaths(),
                _descriptor,
                _baseModelKey,
                _modelRecipeKey);
            return;
        }

        _chosenVersion?.RetryUnwritten();
    }

    /// <summary>
    /// False whenever there is no crowned choice or no chosen-version service; true only when the
    /// history no longer holds the crowned record.
    /// </summary>
    private bool CrownedLikenessRetired() =>
        _crownChoice is { } crowned
        && _chosenVersion is { } chosen
        && !chosen.History.Contains(crowned);

    private void OnChosenVersionChanged(object? sender, EventArgs e)
    {
        // Changed may arrive on any thread, so the check runs on the dispatcher.
        _dispatcher.Post(() =>
        {
            if (CrownedLikenessRetired())
            {
                // Read before LikenessRetired, which may end the comparison; the outcome is
                // recorded only for a comparison that was open.
                var wasComparing = Crown.IsComparing;
                Crown.LikenessRetired();
                if (wasComparing)
                {
                    RecordCompareOutcome();
                }
            }
        });
    }

    private void RecordCompareOutcome()
    {
        if (_compareRecorded)
        {
            return;
        }

        _compareRecorded = true;
        PassageTelemetry.RecordCompareOutcome(Crown.Outcome);
    }

    /// <summary>
    /// Renders the requested samples one after another. The work tracker's stop callback goes to
    /// OnCompareCancelRequested, so a stop from the activity ledger reaches the worker job as well
    /// as the token.
    /// </summary>
    private async Task RunSamplesAsync(IReadOnlyList<CompareSample> samples, CancellationToken token)
    {
        using var busy = _activity?.Begin(MakingASampleActivity);
        // Tracking needs the activity area's ledger, so without an activity area no work is
        // counted.
        using var counted = _activity is null
            ? null
            : _work?.Track(WorkKind.Render, _activity.Ledger, null, () => OnCompareCancelRequested(this, EventArgs.Empty), null);

        try
        {
            foreach (var current in samples)
            {
                // Checked before each sample, so a cancel that arrives between renders starts
                // nothing new.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                _dispatcher.Post(() => Crown.BeginSample(current));
                var outcome = await RenderSampleAsync(current, token).ConfigureAwait(true);
                if (outcome.Result == FirstLightResult.Success && outcome.Path is not null)
                {
                    _dispatcher.Post(() => Crown.ShowSample(current, outcome.Path));
                }
                else
                {
                    // A failure caused by the cancel is not shown as an unavailable picture.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    _dispatcher.Post(() => Crown.SampleUnavailable(current, outcome.ErrorReason));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Posted on every way out, a cancel included, so the crown always leaves its sampling
            // state.
            _dispatcher.Post(Crown.EndSamples);
        }
    }

    private Task<RenderSampleOutcome> RenderHeroAsync(string? traceparent, CancellationToken token)
    {
        // The hero uses the recommended checkpoint with the AsItCame expression. A null request
        // can only mean a blank trigger, which is reported as NoTrigger without submitting
        // anything.
        var request = PinnedToTheRunsRecipe(BuildFirstSceneRequest(
            Crown.RecommendedCheckpoint, traceparent, Passage.LikenessName, _trigger, _descriptor,
            CompareExpression.AsItCame, TrainingRoot(), _baseModelKey, ConsentLikenessId()));
        if (request is not null)
        {
            return SubmitRenderAsync(request, token);
        }

        return Task.FromResult(new RenderSampleOutcome(FirstLightResult.NoTrigger, null, null, null));
    }

    private async Task<RenderSampleOutcome> RenderSampleAsync(
        CompareSample sample,
        CancellationToken token,
        string? traceparent = null)
    {
        // The checkpoint is looked up by the sample's epoch. A version with no path is NoPath
        // before the trigger is even checked.
        var checkpoint = Crown.CheckpointFor(sample.Epoch);
        if (string.IsNullOrWhiteSpace(checkpoint))
        {
            return new RenderSampleOutcome(FirstLightResult.NoPath, null, null, null);
        }

        var request = PinnedToTheRunsRecipe(BuildFirstSceneRequest(
            checkpoint, traceparent, Passage.LikenessName, _trigger, _descriptor,
            sample.PromptIndex, TrainingRoot(), _baseModelKey, ConsentLikenessId()));
        // With a non-blank checkpoint, a null request here means the trigger is blank.
        if (request is null)
        {
            return new RenderSampleOutcome(FirstLightResult.NoTrigger, null, null, null);
        }

        return await SubmitRenderAsync(request, token).ConfigureAwait(true);
    }

    /// <summary>
    /// Submits one render and follows it to its end, reporting the last picture it saved.
    /// </summary>
    private async Task<RenderSampleOutcome> SubmitRenderAsync(JobRequest request, CancellationToken token)
    {
        // Cleared first, so StopSampleAsync and Dispose never target the previous render's id
        // while this one is being submitted.
        _sampleJobId = default;
        try
        {
            // A token that is already cancelled throws here, so no job is submitted for a stopped
            // render.
            token.ThrowIfCancellationRequested();
            _sampleJobId = await _worker.BeginPassageAsync(request, token).ConfigureAwait(true);

            JobProgress? last = null;
            // Only the last frame matters; earlier frames are read and discarded.
            await foreach (var progress in _jobs.WatchProgress(_sampleJobId, token).ConfigureAwait(true))
            {
                last = progress;
            }

            // The render has ended, so later stops no longer target it.
            _sampleJobId = default;

            // Frames are judged in this order: no frame at all is NoWorker, then Cancelled, then
            // an error, then Done with or without a saved picture. A stream that ended without any
            // of these is Faulted as incomplete. For example, a done frame listing two pictures
            // yields the second.
            if (last is null)
            {
                return new RenderSampleOutcome(FirstLightResult.NoWorker, null, null, null);
            }

            if (last.Cancelled)
            {
                return new RenderSampleOutcome(FirstLightResult.Cancelled, null, null, null);
            }

            if (last.Error is not null)
            {
                return new RenderSampleOutcome(FirstLightResult.Faulted, null, last.Error, null);
            }

            if (last.Done)
            {
                return last.Checkpoints.Count > 0
                    ? new RenderSampleOutcome(FirstLightResult.Success, last.Checkpoints[^1], null, null)
                    : new RenderSampleOutcome(FirstLightResult.NoPath, null, null, null);
            }

            return new RenderSampleOutcome(FirstLightResult.Faulted, null, "Incomplete render", null);
        }
        catch (OperationCanceledException)
        {
            // A render that already has an id is stopped in the background, and the cancellation
            // is rethrown so the caller's loop ends.
            if (_sampleJobId != default)
            {
                StopQuietly(_sampleJobId);
            }

            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes Faulted, with the exception's type kept for the span. A
            // blank message is replaced by the type name.
            var message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            return new RenderSampleOutcome(FirstLightResult.Faulted, null, message, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Starts the run and watches its progress until it ends. Any earlier watch and
    /// its run are abandoned first, so starting again is safe while one is underway.
    /// </summary>
    public async Task StartAsync(
        JobRequest trainRequest,
        string likenessName,
        int photographCount,
        PassagePlan? plan = null,
        string? trigger = null,
        string? descriptor = null,
        string? baseModelKey = null,
        string? modelRecipeKey = null)
    {
        // Everything below changes shared state, so a null request is rejected before any of it.
        ArgumentNullException.ThrowIfNull(trainRequest);

        // A fresh run is out, so nothing of the last one survives.
        _earlierRun = false;
        _attachedDuration = null;
        _startTimestamp = null;
        // A default _jobId makes every late callback of the previous run fail its id check, and
        // lets shipping progress show again.
        _jobId = default;
        _stopBeforeId = false;
        _blockingWorkerPid = null;
        _offeredOverride = RentedRefusalOverride.None;
        _compareRecorded = false;
        _crownChoice = null;
        // Stop the last picture before the choice can move on, so it never has to choose.
        StopTheLastLook();
        _sampleCts?.Cancel();
        // The children are cleared before the phase returns to Passage, so the passage never shows
        // the previous run's state.
        Passage.ClearForNewRun();
        Passage.BeginActivityForRun();
        Crown.ClearForNewRun();
        Phase = PassagePhase.Passage;

        // Stored before BeginAsync, because BeginCoreAsync submits _trainRequest and the sample
        // renders read the trigger, descriptor and keys.
        _trainRequest = trainRequest;
        _trigger = trigger;
        _descriptor = descriptor;
        _baseModelKey = baseModelKey;
        _modelRecipeKey = modelRecipeKey;
        Passage.LikenessName = likenessName;
        Passage.PhotographCount = photographCount;
        Crown.PhotographCount = photographCount;
        // The rented card the run goes out on is latched while the run is out, so the
        // passage stays true after the choice is cleared.
        if (_executionChoice?.Choice is RemoteExecutionChoice.OnARentedGpu)
        {
            // The provider id is read at submission and kept apart from the choice, so the passage
            // still holds it for RecordMinted after the choice is cleared.
            _runCloudGpuProviderId = _providerChoice?.SelectedProviderId;
            MarkTheRunRented();
        }
        // Without a plan the passage gets no estimate or step total.
        if (plan is not null)
        {
            Passage.SetPlan(plan.EstimatedMinutes, plan.TotalSteps);
        }

        // Exceptions from the submission are not caught here and reach the caller; the stop and
        // override retries route theirs to ReportStartFailure.
        await BeginAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A fresh start runs BeginCoreAsync inside UnderWayAsync; resume runs ResumeCoreAsync the same
    /// way.
    /// </summary>
    private Task BeginAsync() => UnderWayAsync(BeginCoreAsync);

    private async Task UnderWayAsync(Func<Task> run)
    {
        // Null when no in-flight seat was given. Otherwise the hold lasts through the submission
        // and the whole watch.
        using var handle = _runInFlight?.Hold();
        var mine = ++_underWay;
        // Reset for each run, because the finally below uses RunLeftGoing to choose between
        // RunNotFollowed and RunEnded.
        RunLeftGoing = false;
        _watchLostProven = false;
        Passage.RunUnderWay();
        try
        {
            await run().ConfigureAwait(true);
        }
        finally
        {
            if (mine == _underWay)
            {
                // A stop asked for before the id came back must not leave the stopping verb
                // standing with no run for it to land on.
                if (_stopBeforeId)
                {
                    _stopBeforeId = false;
                    Passage.ClearStopping();
                }

                // Runs even when the submission threw, so the passage never stays in its under-way
                // state.
                if (RunLeftGoing)
                {
                    Passage.RunNotFollowed();
                }
                else
                {
                    Passage.RunEnded();
                }
            }
        }
    }

    private async Task BeginCoreAsync()
    {
        // Taken before submission, so the crown's duration includes the time spent sending the run
        // out.
        _startTimestamp = _clock.GetTimestamp();

        // Reports that arrive before the id exists reach the passage only while _jobId is still
        // default.
        var shipping = new ShippingProgress(this);

        _submitting = true;
        try
        {
            // The only await inside the _submitting window; a stop pressed during it is held in
            // _stopBeforeId.
            _jobId = await _worker.BeginPassageAsync(_trainRequest!, shipping, _cts.Token).ConfigureAwait(true);
        }
        finally
        {
            // Cleared on every path out of the submission, so the owner's next click goes
            // to the right verb.
            _submitting = false;
        }

        // Recorded before any early stop is sent, so the record exists even for a run stopped at
        // once; WatchMintedAsync clears it when the run ends.
        RecordMinted(_jobId);

        // Sent only now, because StopRunAsync needs the id just stored in _jobId.
        StopIfAskedBeforeId();
        Passage.ClearOverride();
        OnPropertyChanged(nameof(JobId));
        AttachState = ReAttachState.Running;
        RefreshRenderSetupReminder();

        // Prefetch starts with the run, so the picture model can arrive while training goes on.
        StartTurboPrefetch();

        // Returns only when the run ends or the watch is lost.
        await WatchMintedAsync(_jobId).ConfigureAwait(true);
    }

    /// <summary>
    /// Blocks the passage with the reason a start did not happen, and offers what the
    /// owner can do about it.
    /// </summary>
    /// <param name="fault">What the start step reported.</param>
    public void ReportStartFailure(Exception fault)
    {
        // Every part of the block is built here, and the whole block is then posted in one call.
        ArgumentNullException.ThrowIfNull(fault);

        // A rented-card refusal account, or null for any other fault; it is given the chosen card,
        // if there is one.
        var refusal = DradeDor.Sections.CloudGpu.RentedRefusalCopy.For(fault, _rentedGpu?.Choice?.Card);
        var reserved = fault is ExitReservedException;
        var reason = StartFaultSentence(fault, refusal);
        var licenseRefusal = refusal?.Kind == RentedRefusalKind.NotEntitled;
        var cloudGpuDoor = refusal?.Door == RentedRefusalDoor.CloudGpu;

        // Kept for OverrideAsync and replaced by every failure, so an offer never outlives the
        // block that showed it.
        _offeredOverride = refusal?.Override ?? RentedRefusalOverride.None;
        // Offer returns a label pair for an override that has a button, or null.
        var offeredOverride = DradeDor.Sections.CloudGpu.RentedRefusalCopy.Offer(_offeredOverride) is { } offer
            ? new BlockOverride(offer.Item1, offer.Item2)
            : null;
        // A licence refusal or an ExitReservedException gets no transcript; any other fault gets
        // the full one from FaultTranscript.
        List<string>? detail = licenseRefusal || reserved
            ? null
            : FaultTranscript(fault);

        _blockingWorkerPid = BlockingWorkerPid(fault);
        // A stop button needs both a stopper service and a pid from the fault; with either one
        // missing, no button and no ask are offered.
        var stopLabel = _stopper is not null && _blockingWorkerPid is not null
            ? StopLabelFor(fault)
            : null;

        PassageAsk? stopAsk = stopLabel is null ? null : StopAskFor(fault);

        // Only StartAnyway asks for confirmation, because that run goes out with its ceiling moved
        // to the estimate.
        var overrideAsk = _offeredOverride == RentedRefusalOverride.StartAnyway
            ? new PassageAsk(
                "Start with the credit you have?",
                "A run that goes past the estimate stops when your RunPod credit runs out, and the hours it ran are still charged.",
                "Not now")
            : null;

        // Posted, since the caller may be off the UI thread.
        _dispatcher.Post(() =>
        {
            Passage.Block(
                reason,
                stopLabel,
                detail,
                licenseRefusal,
                cloudGpuDoor,
                offeredOverride,
                stopAsk,
                overrideAsk,
                refusal?.Tip);
        });
    }

    /// <summary>
    /// The sentence a start that did not happen comes back with. Faults whose own message is
    /// written for the owner keep it; everything else gets a quiet sentence of its own.
    /// </summary>
    /// <param name="refusal">
    /// The owner-facing account of a rented-card refusal, or <c>null</c> for any other fault.
    /// </param>
    private static string StartFaultSentence(Exception fault, RentedRefusal? refusal)
    {
        // Order of choice: an earlier trainer behind another copy, with no refusal, comes first.
        // Then comes a refusal's own wording, then the fault's message for the three types whose
        // text is written for the owner, then QuietStartFaultReason. For example, a
        // WorkerUnreachableException with no refusal yields CouldNotStartReason.
        if (refusal is null && IsEarlierTrainerBehindAnotherCopy(fault))
        {
            return EarlierTrainerOtherCopyReason;
        }

        var surviving = fault is ExitReservedException
            or WorkerAccessDeniedException
            or WrongWorkerException;

        return refusal?.Shown ?? (surviving ? fault.Message : QuietStartFaultReason(fault));
    }

    /// <summary>
    /// Passes the chosen card, where the placement reading puts it, and the latched provider id;
    /// any of them may be null when those services are absent.
    /// </summary>
    private void MarkTheRunRented()
    {
        var rented = _rentedGpu?.Choice;
        Passage.SetRentedRun(
            rented?.Card,
            _placement?.PlacesCarrying(rented),
            _runCloudGpuProviderId);
    }

    /// <summary>
    /// Finds a passage that is already known and resumes watching it rather than
    /// starting a new one, so the owner can leave and return without losing their run.
    /// Returns what was found.
    /// </summary>
    public async Task<ReAttachState> ReAttachAsync(
        JobId knownJob,
        JobRequest trainRequest,
        string likenessName,
        int photographCount,
        string? trigger = null,
        string? descriptor = null,
        string? baseModelKey = null,
        bool ownerAskedToStart = false,
        string? cloudGpuProviderId = null,
        string? modelRecipeKey = null)
    {
        // Rejected before any state is touched.
        ArgumentNullException.ThrowIfNull(trainRequest);

        // Reset before the worker is asked, so a watch of this run starts from clean flags.
        RunLeftGoing = false;
        _watchLostProven = false;
        // Classification comes before anything else, so an owner's start over a finished run can
        // return without stopping the last look or replacing any field.
        var result = await _worker.ClassifyAsync(knownJob, _cts.Token).ConfigureAwait(true);

        // The owner asked to start training: a run that already finished is left as it is.
        if (ownerAskedToStart && result.State is ReAttachState.Finished)
        {
            return result.State;
        }

        // From here the run's fields are replaced as in StartAsync, but the children are not
        // cleared. _jobId becomes the known job, so callbacks posted for it apply.
        StopTheLastLook();
        _startTimestamp = null;
        _earlierRun = false;
        _attachedDuration = null;
        _trainRequest = trainRequest;
        _crownChoice = null;
        _trigger = trigger;
        _descriptor = descriptor;
        _baseModelKey = baseModelKey;
        _modelRecipeKey = modelRecipeKey;
        _runCloudGpuProviderId = cloudGpuProviderId;
        _jobId = knownJob;
        Passage.LikenessName = likenessName;
        Passage.PhotographCount = photographCount;
        Crown.PhotographCount = photographCount;

        // Set before the branch, so the passage shows the found state whatever follows.
        AttachState = result.State;

        switch (result.State)
        {
            case ReAttachState.Running:
            {
                // A run we can follow: keep watching it to completion exactly as if we had
                // started it ourselves.
                if (_executionChoice?.Choice is RemoteExecutionChoice.OnARentedGpu)
                {
                    // The rented mark is restored only while the choice still says the run went to
                    // the cloud.
                    MarkTheRunRented();
                }

                StartTurboPrefetch();

                // Watched directly, not through UnderWayAsync or WatchMintedAsync, so no in-flight
                // hold is taken and no record is cleared here.
                var watch = WatchAsync(knownJob);
                WatchTask = watch;
                var ended = await watch.ConfigureAwait(true);

                // A watch that could not reach an unanswering worker resolves null; the run
                // may still be going, so the owner is told it is not being followed.
                if (ended is null
                    && WorkerClient.IsUnanswered(result)
                    && _jobId == knownJob
                    && !RunLeftGoing
                    && !_watchLostProven)
                {
                    // Set only when the watch ended with no frame, the first classification
                    // already saw an unanswering worker, this job is still the current one, and
                    // neither a left-going mark nor a proven loss was set during the watch.
                    RunLeftGoing = true;
                    _dispatcher.Post(() =>
                        _status.Post(ReAttachUnansweredCopy, ToastSeverity.Warn));
                }
                break;
            }

            case ReAttachState.Finished:
            {
                // The earlier run's own clock, taken from the worker.
                _earlierRun = true;
                // Null when the worker lacks either instant; AdvanceToCrown then shows no
                // duration.
                _attachedDuration = EarlierRunElapsed(result);

                StartTurboPrefetch();

                // The live answer is preferred over the journal's last frame.
                var terminal = result.Live?.Progress ?? result.FromJournal?.LastProgress;
                if (terminal is not null)
                {
                    _dispatcher.Post(() => Passage.Apply(terminal));
                    // The final frame is applied first, then OnTerminal decides; a done frame
                    // without an error goes on to the crown.
                    OnTerminal(knownJob, terminal);
                }
                break;
            }

            // Missing and NotFound need nothing more here; the caller reads the state that is
            // returned.
            case ReAttachState.Missing:
                break;

            case ReAttachState.NotFound:
                break;
        }

        return result.State;
    }

    public void Dispose()
    {
        // Runs once; later calls return at once.
        if (_disposed)
        {
            return;
        }

        // Mirrors the constructor's subscriptions one for one.
        Passage.CancelRequested -= OnCancelRequested;
        Passage.ResumeRequested -= OnResumeRequested;
        Passage.PauseTrainingRequested -= OnPauseTrainingRequested;
        Passage.ResumeTrainingRequested -= OnResumeTrainingRequested;
        Passage.BlockingWorkerStopRequested -= OnBlockingWorkerStopRequested;
        Passage.OverrideRequested -= OnOverrideRequested;
        Passage.TrainAgainRequested -= OnTrainAgainRequested;
        Passage.ContinueToCeremonyRequested -= OnContinueToCeremonyRequested;
        UnwireRenderSetupHandlers();
        Crown.SamplesRequested -= OnSamplesRequested;
        Crown.CompareCancelRequested -= OnCompareCancelRequested;
        Crown.VersionChosen -= OnVersionChosen;
        Crown.TrainAgainRequested -= OnTrainAgainRequested;
        Crown.PropertyChanged -= OnCrownPropertyChanged;
        if (_chosenVersion is not null)
        {
            _chosenVersion.Changed -= OnChosenVersionChanged;
        }

        // If a comparison is still out, stop it rather than letting it finish into a
        // host that no one reads.
        if (_sampleJobId != default)
        {
            // Stopped before the tokens are cancelled. StopQuietly uses no host token, so the stop
            // is still sent.
            StopQuietly(_sampleJobId);
        }

        _sampleCts?.Cancel();
        _sampleCts?.Dispose();

        // Cancelling ends every pending worker await with OperationCanceledException, which the
        // handlers here treat as a quiet end.
        _cts.Cancel();
        _cts.Dispose();

        _disposed = true;
    }

    /// <summary>
    /// Stops a run without watching it, observing any fault so it never goes unobserved.
    /// </summary>
    private void StopQuietly(JobId job) =>
        JobCancel.CancelHeardAsync(_jobs, job, CancellationToken.None)
            .ContinueWith(
                stopped => stopped.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

    /// <summary>
    /// Streams frames into the passage and returns the last one, or null when none came.
    /// </summary>
    private async Task<JobProgress?> WatchAsync(JobId jobId)
    {
        JobProgress? last = null;
        Exception? lost = null;
        try
        {
            // Host cancellation and OperationCanceledException pass through the filter below to
            // the caller. Any other failure while the host is alive is kept and settled after the
            // loop.
            await foreach (var progress in _jobs.WatchProgress(jobId, _cts.Token).ConfigureAwait(true))
            {
                // Kept before posting, so the settling below sees the newest frame even when its
                // UI update is still queued.
                last = progress;

                // Posted rather than awaited; dispatcher order preserves arrival order. The id
                // check drops a tail that arrives after the passage moved on to another run.
                _dispatcher.Post(() =>
                {
                    if (_jobId != jobId)
                    {
                        return;
                    }
                    Passage.Apply(progress);
                });
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !_cts.IsCancellationRequested)
        {
            lost = ex;
        }

        // A lost stream is reclassified rather than judged from its last frame.
        if (lost is not null)
        {
            return await SettleAFaultedWatchAsync(jobId, last, lost).ConfigureAwait(true);
        }

        // A stream that ended normally is judged by its last frame; no frame leaves nothing to
        // decide.
        if (last is not null)
        {
            OnTerminal(jobId, last);
        }

        // Reached on the normal path; it does nothing when the last frame says how the run ended.
        SettleAStopTheStreamNeverAnswered(jobId, last);
        return last;
    }

    /// <summary>
    /// Tells apart the ways a watch can fail: the trainer gone, the run already finished,
    /// or a worker that cannot be reached while the run may still be going.
    /// </summary>
    private async Task<JobProgress?> SettleAFaultedWatchAsync(
        JobId jobId,
        JobProgress? last,
        Exception lost)
    {
        // Null means the worker could not even be asked.
        ReAttachResult? ask;

        try
        {
            // Cancellation passes on; any other failure counts as no answer.
            ask = await _worker.ClassifyAsync(jobId, _cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            ask = null;
        }

        // The job is gone, so the loss is proven. There is no left-going mark, a standing Stopping
        // line is settled, and the passage reports the run stopped.
        if (ask?.State is ReAttachState.Missing or ReAttachState.NotFound)
        {
            _watchLostProven = true;
            SettleAStopTheStreamNeverAnswered(jobId, last);
            ReportLostMidRun(jobId, lost);
            return last;
        }

        // A finished run found after the stream broke is treated as if its last frame had arrived,
        // and that terminal frame is returned in place of the partial last one.
        if (ask?.State is ReAttachState.Finished)
        {
            var terminal = ask.Live?.Progress ?? ask.FromJournal?.LastProgress;
            if (terminal is not null)
            {
                _dispatcher.Post(() =>
                {
                    if (_jobId == jobId)
                    {
                        Passage.Apply(terminal);
                    }
                });
                OnTerminal(jobId, terminal);
                return terminal;
            }
        }

        // Every other answer leaves the run possibly still going: no answer, still running, or
        // finished without a frame. It is marked left going and the owner is warned.
        RunLeftGoing = true;
        _dispatcher.Post(() => _status.Post(ReAttachUnansweredCopy, ToastSeverity.Warn));
        return last;
    }

    /// <summary>
    /// The owner sentence ReportLostMidRun shows; the technical detail goes beside it.
    /// </summary>
    internal const string LostMidRunSentence =
        "Calletec lost touch with the trainer part way through this run, and cannot say why. "
        + "Every version already saved is kept.";

    private void ReportLostMidRun(JobId jobId, Exception fault)
    {
        // The detail is the fault's full type name, extended with the worker-side type when the
        // fault carries one, so it reads like "LocalType, raised in the worker as RemoteType".
        var remote = RemoteFault.RemoteTypeName(fault);
        var reason = remote is null
            ? fault.GetType().FullName ?? fault.GetType().Name
            : fault.GetType().FullName + ", raised in the worker as " + remote;

        _dispatcher.Post(() =>
        {
            if (_jobId != jobId)
            {
                return;
            }

            // A user pause is cleared first, so the passage does not show a stopped run as paused.
            Passage.ClearUserPause();
            Passage.ReportStopped(LostMidRunSentence, reason);
        });
    }

    /// <summary>
    /// Lets the passage's "Stop it never came back" line conclude once the run's own
    /// account has ended without saying how it ended.
    /// </summary>
    private void SettleAStopTheStreamNeverAnswered(JobId jobId, JobProgress? last)
    {
        // Returns at once for a frame that says how the run ended: done, cancelled, errored or
        // credit-paused. Anything else, including no frame at all, is handled here.
        if (last is { Done: true } or { Cancelled: true } or { Error: not null } or { CreditPaused: true })
        {
            return;
        }

        _dispatcher.Post(() =>
        {
            // Acts only for the same job and only while the passage is still showing Stopping.
            if (_jobId == jobId && Passage.IsStopping)
            {
                Passage.StopEndedUnheard();
            }
        });
    }

    private void OnTerminal(JobId jobId, JobProgress last)
    {
        // Decides on the dispatcher what a run's final frame means; a frame for a job other than
        // the current one is ignored.
        _dispatcher.Post(() =>
        {
            if (_jobId != jobId)
            {
                return;
            }

            // Done without an error is the only path to the crown; Done with an error falls
            // through to the error handling.
            if (last.Done && last.Error is null)
            {
                AdvanceToCrown(last);
                return;
            }

            // A credit pause is neither a stop nor a finish, so nothing is shown here for it.
            if (!last.CreditPaused)
            {
                // A cancel is announced through the status area and never uses the stopped report.
                if (last.Cancelled)
                {
                    _status.Announce(last);
                    return;
                }

                // The sentence is the error itself when it is written for the owner, the
                // rented-card sentence when the frame came from a rented stage, and
                // UnclassifiedStop otherwise. The detail always comes from ErrorDetail.
                if (last.Error is not null && !PassageError.IsOutOfMemory(last.Error))
                {
                    // Out-of-memory has its own card, so it is not reported here as well.
                    Passage.ReportStopped(
                        TrainingErrorClassifier.IsOwnerSentence(last.Error)
                            ? last.Error
                            : last.RentedStage.HasValue
                                ? "This run stopped on the rented card before it finished. The store, and your photographs on it, existed only for the length of the run and are deleted with it. "
                                  + "Only the minutes the card ran were charged. The reason the card gave is in Calletec's record of this run."
                                : UnclassifiedStop,
                        last.ErrorDetail);
                    // Gives the passage a repair route when the error maps to a tools gap; null
                    // clears it.
                    Passage.SetStoppedToolsGap(StoppedToolsGap(last.Error));
                }
            }
        });
    }

    /// <summary>
    /// What the tools gate would say about a refusal the trainer stopped on, for an owner
    /// sentence or a preflight refusal; null for anything else.
    /// </summary>
    internal static NamedToolsGap? StoppedToolsGap(string error) =>
        TrainingErrorClassifier.IsOwnerSentence(error) || TrainingPreflight.IsRefusal(error)
            ? NamedToolsGapClassifier.Classify(error)
            : null;

    /// <summary>
    /// Tri-state: true when the finished run was written as the chosen version, false when it
    /// definitely was not, null when the worker could not be asked. The run must be Finished with a
    /// done, error-free frame listing at least one checkpoint, and the newest one must exist on
    /// disk beside the project.
    /// </summary>
    internal async Task<bool?> RecordAFinishedRunAsync(
        JobId job,
        string projectPath,
        string likenessName,
        string? trigger,
        string? descriptor,
        string? baseModelKey,
        string? modelRecipeKey = null)
    {
        var chosen = _chosenVersion;
        if (chosen is null || _disposed)
        {
            return false;
        }

        // Captured once, so every later step is bound by the same lifetime.
        var lifetime = _cts.Token;

        ReAttachResult ask;
        try
        {
            ask = await _worker.ClassifyAsync(job, lifetime).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Could not be asked: the answer is unknown rather than negative.
            return null;
        }

        // Running, missing and unknown jobs are all left unrecorded.
        if (ask.State is not ReAttachState.Finished)
        {
            return false;
        }

        var terminal = ask.Live?.Progress ?? ask.FromJournal?.LastProgress;
        if (terminal is not { Done: true, Error: null })
        {
            return false;
        }

        // Ordered by first appearance; the last entry is the version that is checked and chosen.
        var epochs = TrainingProgress.OrderedPathsFromFirstSeen(terminal.Checkpoints);
        if (epochs.Count == 0)
        {
            return false;
        }

        var projectDir = Path.GetDirectoryName(projectPath);
        if (string.IsNullOrWhiteSpace(projectDir))
        {
            return false;
        }

        // A relative checkpoint path is resolved against the project folder here, not the training
        // work folder.
        var version = Resolve(epochs[^1], projectDir);

        // The check must not stall this thread on a slow drive.
        var areHere = VersionsAreHere;
        bool areAtTheFolder;
        try
        {
            // The file check runs on the thread pool. A lifetime that is already cancelled throws
            // before the check starts, which counts as not recorded.
            areAtTheFolder = await Task.Run(() => areHere(projectDir, version), lifetime).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return false;
        }

        // Rechecked after the await, since the host may have been disposed while the disk check
        // ran.
        if (!areAtTheFolder || lifetime.IsCancellationRequested)
        {
            return false;
        }

        IReadOnlyList<string> baseDirectories = !string.IsNullOrWhiteSpace(projectDir) ? [projectDir] : [];
        // Written with the owner flag off, the newest version as the choice and every version as a
        // candidate.
        chosen.Choose(
            likenessName, epochs[^1], trigger, epochs,
            false,
            baseDirectories,
            descriptor,
            baseModelKey,
            modelRecipeKey);
        return true;
    }

    /// <summary>
    /// Hands the finished run to the crown, records the recommended version, and starts
    /// the first scene on its own track.
    /// </summary>
    private void AdvanceToCrown(JobProgress terminal)
    {
        // An attached run that had already finished is marked as earlier before anything else is
        // shown.
        if (_earlierRun)
        {
            Crown.ShowingEarlierRun();
        }

        // The host's own timestamp wins. An attached run falls back to the worker's span, and may
        // have neither.
        Crown.SetTrainingDuration(
            _startTimestamp is { } start ? _clock.GetElapsedTime(start) : _attachedDuration);

        // Either the frame's rented stage or the passage's own rented mark counts.
        Crown.SetTrainedOnARentedCard(terminal.RentedStage.HasValue || Passage.RunsOnARentedGpu);

        var epochs = TrainingProgress.OrderedPathsFromFirstSeen(terminal.Checkpoints);

        // RecommendedCheckpoint is read only after the crown holds these versions.
        Crown.RecordCrown(epochs);

        // Nothing is chosen when the crown recommends nothing or there is no chosen-version
        // service; _crownChoice then stays null.
        var recommended = Crown.RecommendedCheckpoint;
        if (!string.IsNullOrEmpty(recommended) && _chosenVersion is { } chosenVersion)
        {
            chosenVersion.Choose(
                Passage.LikenessName, recommended, _trigger, epochs,
                false,
                LikenessArtifactPaths(),
                _descriptor,
                _baseModelKey,
                _modelRecipeKey);
            _crownChoice = chosenVersion.Current;
        }

        // The passage waits for the owner's continue while the first scene starts at once, so the
        // two can finish in either order.
        Passage.BeginAwaitingCeremonyContinue();
        Crown.BeginFirstScene();
        // The task is kept so RevealFirstLightIfReady can tell whether it has finished.
        FirstSceneTask = MakeTheFirstLookAsync();
    }

    private void OnContinueToCeremonyRequested(object? sender, EventArgs e) => ContinueToCeremony();

    /// <summary>
    /// Walks the phase transition the ceremony's continue button requests — callable
    /// directly so a test can drive the seam without simulating the pointer.
    /// </summary>
    public void ContinueToCeremony()
    {
        // A press while the passage does not allow continuing is ignored.
        if (!Passage.CanContinueToCeremony)
        {
            return;
        }

        Passage.CrownTookOver();
        Phase = PassagePhase.Crown;

        // Toasts that restate the wall are taken down before first light can show.
        StopRepeatingTheWall();
        // Shows first light now if the first scene already finished; otherwise
        // OnFirstLookPrepComplete does it later.
        RevealFirstLightIfReady();
    }

    // The wall's own account of the first scene's outcome: its headline and notice.
    private string? WallSentence
    {
        // Null when the crown has no notice, even if there is a headline. With both, they are
        // joined by a space: a headline "Heading" and a notice "Body." give "Heading Body.".
        get
        {
            var notice = Crown.FirstSceneNotice;
            if (notice is not { Length: > 0 } wall)
            {
                return null;
            }

            var headline = Crown.FirstSceneHeadline;
            return headline is { Length: > 0 } ? $"{headline} {wall}" : wall;
        }
    }

    /// <summary>
    /// Whether <paramref name="message"/> carries the same account the wall stands —
    /// either the whole sentence or its body.
    /// </summary>
    private bool RepeatsTheWall(string message) =>
        string.Equals(message, WallSentence, StringComparison.Ordinal)
        || string.Equals(message, Crown.FirstSceneNotice, StringComparison.Ordinal);

    /// <summary>
    /// Posts an outcome notice unless the wall this user is already watching says
    /// the same thing.
    /// </summary>
    private void PostUnlessTheWallSaysIt(string message, ToastSeverity severity)
    {
        // Suppressed only while a wall is actually in view, on the ceremony side or as the
        // passage's first-scene failure, and only when the message matches the whole wall or its
        // notice alone.
        if ((IsCeremonyVisible || Passage.ShowsFirstSceneFailure) && RepeatsTheWall(message))
        {
            return;
        }

        _status.Post(message, severity);
    }

    /// <summary>
    /// Takes down the toasts the wall's own account restates.
    /// </summary>
    private void StopRepeatingTheWall()
    {
        // Walks from the last toast down, so the indexes still to visit stay valid if a dismissal
        // shortens the list.
        for (var i = _status.Toasts.Count - 1; i >= 0; i--)
        {
            if (RepeatsTheWall(_status.Toasts[i].Message))
            {
                _status.Dismiss(_status.Toasts[i]);
            }
        }
    }

    /// <summary>
    /// Reveals the first picture once the first scene's work has finished and the crown
    /// is showing.
    /// </summary>
    private void RevealFirstLightIfReady()
    {
        // Both ContinueToCeremony and OnFirstLookPrepComplete call this, and whichever comes
        // second finds the other done and moves on. Having no first-scene task at all counts as
        // done.
        var scene = FirstSceneTask;
        if (scene is not null && !scene.IsCompleted)
        {
            return;
        }

        // Only the Crown phase moves on, so a first scene that finishes while the passage is still
        // showing does not skip the continue step.
        if (Phase == PassagePhase.Crown)
        {
            Phase = PassagePhase.FirstLight;
        }
    }

    /// <summary>
    /// Reports the first scene's fate to the passage once its preparation is over.
    /// </summary>
    private void OnFirstLookPrepComplete()
    {
        // A failure is handed over only when the crown marked the scene failed and has a non-empty
        // notice; otherwise null is passed.
        Passage.CompleteFirstLookPrep(
            Crown.FirstSceneFailed && Crown.FirstSceneNotice is { Length: > 0 } notice
                ? new FirstSceneFailure(notice, Crown.FirstSceneGap)
                : null);

        // A failure the passage now shows becomes the single account, so toasts saying the same
        // thing are removed.
        if (Passage.ShowsFirstSceneFailure)
        {
            // The wall is the one message; anything already standing from the first
            // outcome notice is the same account in a second seat.
            StopRepeatingTheWall();
        }

        RevealFirstLightIfReady();
    }

    /// <summary>
    /// The span the worker measured for an earlier run, from its start (or submit) to its
    /// end. Null whenever either instant is missing or the span is not positive.
    /// </summary>
    private static TimeSpan? EarlierRunElapsed(ReAttachResult result)
    {
        DateTimeOffset? from;
        DateTimeOffset? to;
        // A live answer measures from the start, or from submission when the start is unknown, to
        // completion. The journal measures from submission to its last event.
        if (result.Live is { } live)
        {
            from = live.StartedUtc ?? live.SubmittedUtc;
            to = live.CompletedUtc;
        }
        else
        {
            from = result.FromJournal?.SubmittedUtc;
            to = result.FromJournal?.LastEventUtc;
        }

        if (from is not { } started || to is not { } ended)
        {
            return null;
        }

        // A zero or negative span counts as unknown. For example, instants 90 minutes apart give
        // 90 minutes, and equal instants give null.
        var gap = ended - started;
        return gap > TimeSpan.Zero ? gap : null;
    }

    private IReadOnlyList<string> LikenessArtifactPaths()
    {
        // The folder holding the request's project file, as a one-item list. It is empty when
        // there is no request, no project parameter or no folder. For example, a project at
        // dir/likeness.proj gives [dir].
        var project = _trainRequest?.Parameters.TryGetValue("project", out var value) == true ? value : null;
        if (string.IsNullOrWhiteSpace(project)) return [];
        var folder = Path.GetDirectoryName(project);
        return string.IsNullOrWhiteSpace(folder) ? [] : [folder];
    }

    /// <summary>
    /// Starts the turbo render model's prefetch while training runs — through the download
    /// manager when one is wired, otherwise through the prefetch service.
    /// </summary>
    private void StartTurboPrefetch()
    {
        // Only one prefetch runs at a time; a finished or failed one can be started again by a
        // later download request.
        if (PrefetchTask is { IsCompleted: false })
        {
            return;
        }

        // The download manager takes priority over the prefetch service. With neither wired,
        // nothing starts and no reminder is refreshed.
        if (_modelDownloads is not null)
        {
            PrefetchTask = StartRenderDownloadViaManagerAsync();
            RefreshRenderSetupReminder();
            return;
        }

        if (_turboPrefetch is null)
        {
            return;
        }

        PrefetchTask = PrefetchTurboAsync(_turboPrefetch);
        RefreshRenderSetupReminder();
    }

    private async Task PrefetchTurboAsync(ITurboPrefetch prefetch)
    {
        // Each update is posted to the dispatcher before it touches the passage's prefetch row.
        var progress = new Calletec.Infrastructure.Processes.SynchronousProgress<TurboPrefetchUpdate>(update =>
            _dispatcher.Post(() =>
                Passage.ModelPrefetch.Apply(update, update.Artifact)));

        try
        {
            await prefetch.RunAsync(progress, _cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Dispose or hosting shutdown - the session simply ends
        }
    }

    private void OnCancelRequested(object? sender, EventArgs e)
    {
        // During submission there is no id to stop yet, so the press is remembered and sent by
        // StopIfAskedBeforeId. If the submission fails instead, UnderWayAsync clears the flag and
        // the Stopping state.
        if (_submitting)
        {
            // The ask outran the mint; it is asked the instant BeginPassageAsync returns.
            _stopBeforeId = true;
            return;
        }

        StopTask = StopRunAsync(_jobId);
    }

    private void StopIfAskedBeforeId()
    {
        if (!_stopBeforeId)
        {
            return;
        }

        // Cleared before sending, so the stop goes out only once.
        _stopBeforeId = false;
        StopTask = StopRunAsync(_jobId);
    }

    /// <summary>
    /// Asks the trainer to stop the run. When the ask was not heard, the owner is told in
    /// the window they asked from.
    /// </summary>
    private async Task StopRunAsync(JobId job)
    {
        // Heard needs nothing more here. Refused and unreachable get different warnings, and the
        // Stopping state is cleared so the owner can press Stop again; both are dropped if another
        // run has become current.
        CancelOutcome outcome;

        try
        {
            // Only host cancellation ends this early, and then there is nothing to report.
            outcome = await JobCancel.CancelHeardAsync(_jobs, job, _cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (outcome == CancelOutcome.Heard)
        {
            return;
        }

        var said = outcome == CancelOutcome.Refused
            ? StopRefusedCopy
            : StopUnheardCopy;

        _dispatcher.Post(() =>
        {
            if (_jobId != job)
            {
                return;
            }

            Passage.ClearStopping();
            _status.Post(said, ToastSeverity.Warn);
        });
    }

    /// <summary>
    /// Shown when the stop could not be delivered; StopRefusedCopy is shown when the trainer
    /// answered but had no such run.
    /// </summary>
    internal const string StopUnheardCopy =
        "The trainer could not be reached to stop the run. Try Stop again.";

    internal const string StopRefusedCopy =
        "The trainer had no run to stop. It may already have ended.";

    private void OnBlockingWorkerStopRequested(object? sender, EventArgs e) =>
        StopBlockingWorkerTask = StopBlockingWorkerAsync();

    /// <summary>
    /// Stops the trainer the start was blocked on, then starts the run again.
    /// </summary>
    private async Task StopBlockingWorkerAsync()
    {
        // Without a stopper or a remembered pid, the press does nothing.
        if (_stopper is not { } stopper || _blockingWorkerPid is not { } pid)
        {
            return;
        }

        WorkerStopOutcome outcome;

        try
        {
            outcome = await stopper.StopAsync(pid, _cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Any outcome other than Stopped leaves the block in place and adds a notice.
        if (outcome is not WorkerStopOutcome.Stopped)
        {
            Passage.ReportBlockingWorkerStopFailure(
                outcome == WorkerStopOutcome.NotPermitted
                    ? StopNotPermittedNotice
                    : StopFailedNotice);
            return;
        }

        // The pid is forgotten, and the old block and stale activity are cleared, before the same
        // request is started again.
        _blockingWorkerPid = null;
        Passage.ClearBlock();
        Passage.ClearStaleActivity();
        Passage.BeginActivityForRun();

        try
        {
            await BeginAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A second failure replaces the block through the same path as the first one.
            ReportStartFailure(ex);
        }
    }

    /// <summary>
    /// Starts the run again under the override the owner has just been offered.
    /// </summary>
    private void OnOverrideRequested(object? sender, EventArgs e) =>
        OverrideTask = OverrideAsync();

    private async Task OverrideAsync()
    {
        // Read and cleared first, so a second press finds None and does nothing.
        var offered = _offeredOverride;
        _offeredOverride = RentedRefusalOverride.None;

        if (offered is RentedRefusalOverride.None || _trainRequest is null)
        {
            return;
        }

        // The run continues on the request it already has; only the declared ceiling moves.
        if (offered is RentedRefusalOverride.StartAnyway)
        {
            // Only StartAnyway changes the request, by putting its balance ceiling at the
            // estimate; any other override starts the unchanged request.
            _trainRequest = Calletec.Infrastructure.RunPod.RemoteRunRecord.WithBalanceCeilingAtEstimate(_trainRequest);
        }

        // The same restart sequence as StopBlockingWorkerAsync.
        Passage.ClearBlock();
        Passage.ClearStaleActivity();
        Passage.BeginActivityForRun();

        try
        {
            await BeginAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ReportStartFailure(ex);
        }
    }

    private void OnPauseTrainingRequested(object? sender, EventArgs e) =>
        PauseVerbTask = PauseVerbAsync();

    private void OnResumeTrainingRequested(object? sender, EventArgs e) =>
        ResumeVerbTask = ResumeVerbAsync();

    private async Task PauseVerbAsync()
    {
        bool accepted;
        try
        {
            // Targets the current run's id. A refused pause is reported; a cancelled call is
            // silent.
            accepted = await _jobs.PauseAsync(_jobId, _cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (!accepted)
        {
            Passage.ReportPauseFailure();
        }
    }

    private async Task ResumeVerbAsync()
    {
        bool acknowledged;
        try
        {
            acknowledged = await _jobs.ResumeAsync(_jobId, _cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Only an acknowledged resume clears the user pause; otherwise the failure is reported and
        // the pause stays.
        if (acknowledged)
        {
            Passage.ClearUserPause();
        }
        else
        {
            Passage.ReportResumeFailure();
        }
    }

    private void OnResumeRequested(object? sender, EventArgs e)
    {
        // Resumes from the trainer's recorded checkpoint rather than beginning again.
        ResumeTask = ResumeAsync(Passage.ResumePress);
    }

    /// <summary>
    /// The press number is captured at the click and handed back to EndResume on every path,
    /// including when there is no request to resume.
    /// </summary>
    private async Task ResumeAsync(int press)
    {
        try
        {
            // Runs through UnderWayAsync like a fresh start, so the in-flight hold and the ended
            // or not-followed report apply.
            if (_trainRequest is not null)
            {
                await UnderWayAsync(ResumeCoreAsync).ConfigureAwait(true);
            }
        }
        finally
        {
            Passage.EndResume(press);
        }
    }

    private async Task ResumeCoreAsync()
    {
        try
        {
            // The stored request goes out with resume set, and _jobId changes only when the
            // submission succeeds. The failures below post a toast or a passage report instead of
            // a block, and the pause is left standing.
            _jobId = await _worker.BeginPassageAsync(WithResume(_trainRequest!), _cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // The press ended before the worker answered — not a fault.
            return;
        }
        catch (ExitReservedException ex)
        {
            // A reserved exit shows its own message as a warning.
            var reserved = ex;
            _dispatcher.Post(() => _status.Post(reserved.Message, ToastSeverity.Warn));
            return;
        }
        catch (InsufficientBalanceException shortfall)
        {
            // A balance shortfall raised here reports the available balance and the shortfall
            // amount; one raised inside the worker is handled by the next catch.
            Passage.ReportCreditResumeStillShort(shortfall.AvailableBalance, shortfall.Shortfall);
            return;
        }
        catch (Exception ex) when (RemoteFault.WasRaisedAs<InsufficientBalanceException>(ex))
        {
            Passage.ReportCreditResumeRefused(ex.Message);
            return;
        }
        catch (Exception ex)
        {
            // Same wording rules as a failed start, with the transcript kept except for a licence
            // refusal.
            var refusal = DradeDor.Sections.CloudGpu.RentedRefusalCopy.For(ex, _rentedGpu?.Choice?.Card);
            var said = StartFaultSentence(ex, refusal);
            var detail = refusal is not null && refusal.Kind == RentedRefusalKind.NotEntitled ? null : FaultTranscript(ex);

            _dispatcher.Post(() =>
            {
                if (detail is not null)
                {
                    Passage.KeepFaultRecord(said, detail);
                }
                _status.Post(said, ToastSeverity.Error);
            });
            return;
        }

        // A successful resume counts as a new run: it is recorded, announced, unpaused and watched
        // like a run from BeginCoreAsync.
        RecordMinted(_jobId);
        OnPropertyChanged(nameof(JobId));
        Passage.ClearPause();
        AttachState = ReAttachState.Running;

        await WatchMintedAsync(_jobId).ConfigureAwait(true);
    }

    /// <summary>
    /// Records the minted run against its project, so a later reopen can find it.
    /// </summary>
    private void RecordMinted(JobId jobId)
    {
        // Nothing is recorded without a store, a request and a non-blank project path; the run
        // stamp and provider id are optional.
        if (_records is null || _trainRequest is not { } request
            || !request.Parameters.TryGetValue("project", out var projectPath)
            || string.IsNullOrWhiteSpace(projectPath))
        {
            return;
        }

        // Stamped with the clock's current time. The provider id comes from the passage, which
        // MarkTheRunRented fed.
        _records.Begin(new PassageRecord(jobId, projectPath, _clock.GetUtcNow())
        {
            RunStamp = request.Parameters.TryGetValue("runStamp", out var stamp) ? stamp : null,
            CloudGpuProviderId = Passage.RunCloudGpuProviderId,
        });
    }

    /// <summary>
    /// Watches a minted run to its end, then clears its record unless the run was left going.
    /// </summary>
    private async Task WatchMintedAsync(JobId jobId)
    {
        // Kept in WatchTask so a test can await it.
        WatchTask = WatchAsync(jobId);
        await WatchTask.ConfigureAwait(true);

        // A run left going keeps its record, so reopening the project adopts it.
        if (RunLeftGoing)
        {
            return;
        }

        // A run that ended has nothing left to resume, so its record goes with it.
        if (_records?.Current is { } record && record.JobId == jobId)
        {
            /// <summary>
            /// Cleared only when the current record still belongs to this job, so a newer run's
            /// record survives.
            /// </summary>
            _records.Clear();
        }
    }

    /// <summary>
    /// The same request with <c>resume = true</c>, so the run continues from the
    /// checkpoint a pause left behind rather than starting again.
    /// </summary>
    private static JobRequest WithResume(JobRequest request) =>
        request with
        {
            Parameters = new Dictionary<string, string>(request.Parameters, StringComparer.Ordinal)
            {
                ["resume"] = "true",
            },
        };

    /// <summary>
    /// Hops back to the dispatcher for a settlement the look's task started, and drops it
    /// once the host has moved on to a different run.
    /// </summary>
    private void PostToTheLook(FirstLook look, Action action)
    {
        // Checked when the action runs, not when it is posted, so a settlement queued before a new
        // run started is dropped.
        _dispatcher.Post(() =>
        {
            if (_jobId == look.Run)
            {
                action();
            }
        });
    }

    /// <summary>
    /// The saved model's first picture, settled into a result the ceremony already knows how to show.
    /// </summary>
    private async Task MakeTheFirstLookAsync()
    {
        // Each call makes its own look with its own stop, linked to the host lifetime; StartAsync
        // and ReAttachAsync stop it through StopTheLastLook.
        var look = new FirstLook(_jobId, _cts.Token);
        _look = look;
        try
        {
            // Two or more candidates means a comparison, hence the plural label.
            using var rendering = _activity?.Begin(
                Crown.Candidates.Count >= 2 ? MakingTheFirstLookActivity : MakingTheFirstPictureActivity);

            // The ledger's stop cancels only this look's token, not the host.
            using var counted = _activity is null ? null : _work?.Track(
                WorkKind.Render, _activity.Ledger, null, look.Stop, null);

            await ProduceFirstSceneAsync(look).ConfigureAwait(true);
        }
        finally
        {
            // A newer look may already have replaced this one, so only the look that is still
            // current clears the field.
            if (ReferenceEquals(_look, look))
            {
                _look = null;
            }
            look.Dispose();
        }
    }

    /// <summary>
    /// Stops the last look's picture before the choice can move on and strand it.
    /// </summary>
    private void StopTheLastLook() => _look?.Stop();

    /// <summary>
    /// Checks, in order, that the picture model is here, that a trigger exists and that the crown
    /// has a recommended version; each of these failures ends with its own notice. Then it renders
    /// a comparison when two or more versions exist, or the single hero picture otherwise.
    /// </summary>
    private async Task ProduceFirstSceneAsync(FirstLook look)
    {
        // The span may be null when nothing listens, so every use below is null-conditional.
        using var span = PassageTelemetry.Source.StartActivity(
            "passage.first_light",
            System.Diagnostics.ActivityKind.Internal);

        var result = FirstLightResult.Success;

        // A picture model still arriving stops the first scene with its own notice.
        var arrival = _renderModel?.Read();
        // The model must be reported as not here; a null reading passes this gate.
        if (arrival is { IsHere: false })
        {
            PassageTelemetry.RecordOutcome(span, FirstLightResult.RenderModelArriving);
            if (RenderSetupGapClassifier.Classify(arrival, null) is not { } gap)
            {
                return;
            }

            var waiting = gap.Notice;

            // Posted together, so the gap, its toast and the passage's preparation report arrive
            // in one step.
            PostToTheLook(look, () =>
            {
                ShowFirstLightGap(gap);
                PostUnlessTheWallSaysIt(waiting, ToastSeverity.Info);
                OnFirstLookPrepComplete();
            });
            return;
        }

        if (string.IsNullOrWhiteSpace(_trigger))
        {
            PassageTelemetry.RecordOutcome(span, FirstLightResult.NoTrigger);
            PostToTheLook(look, () =>
            {
                ShowFirstLightOutcome(FirstLightResult.NoTrigger);
                OnFirstLookPrepComplete();
            });
            return;
        }

        if (Crown.Candidates.Count == 0 || Crown.RecommendedCheckpoint is null)
        {
            PassageTelemetry.RecordOutcome(span, FirstLightResult.NoPath);
            PostToTheLook(look, () =>
            {
                ShowFirstLightOutcome(FirstLightResult.NoPath);
                OnFirstLookPrepComplete();
            });
            return;
        }

        var compareMatrix = Crown.Candidates.Count >= 2;
        if (compareMatrix)
        {
            // Headers and unloaded rows before any job is submitted.
            PostToTheLook(look, Crown.PrepareComparisonRows);
        }

        // Prompt-major order: every version of a prompt before the next prompt. At most two
        // versions are compared.
        var makes = new List<CompareSample>();
        // At most two versions are compared: three candidates give two. Without a comparison this
        // is zero and unused.
        var fromTheRows = compareMatrix ? Math.Min(Crown.Candidates.Count, 2) : 0;

        // With two versions and, say, three prompts, makes is (0,v0), (0,v1), (1,v0), (1,v1),
        // (2,v0), (2,v1), and the total is six.
        if (compareMatrix)
        {
            for (var v = 0; v < ComparePrompts.Count; v++)
            {
                for (var e = 0; e < fromTheRows; e++)
                {
                    makes.Add(new CompareSample(v, (CompareEpoch)e));
                }
            }
        }

        // The single hero counts as one picture.
        var totalCount = compareMatrix ? makes.Count : 1;

        try
        {
            if (compareMatrix)
            {
                // Batched by version on this machine; one picture at a time when the run went out
                // to a rented card.
                if (MakesBatchesHere())
                {
                    var settlement = await MakeComparisonByVersionAsync(look, span, fromTheRows, totalCount)
                        .ConfigureAwait(true);
                    result = settlement.Result;
                }
                else
                {
                    // A comparison on a rented card goes one picture at a time.
                    var settlement = await MakeComparisonOneByOneAsync(
                            look, span, makes, totalCount)
                        .ConfigureAwait(true);
                    result = settlement.Result;
                }
            }
            else if (look.Token.IsCancellationRequested)
            {
                // A look stopped before the hero starts reports Cancelled without submitting
                // anything.
                result = FirstLightResult.Cancelled;
            }
            else
            {
                // Timed from just before the hero is submitted.
                var sampleStart = _clock.GetTimestamp();
                var hero = await RenderHeroAsync(span?.Id, look.Token).ConfigureAwait(true);
                result = ApplyHeroOutcome(look, span, sampleStart, hero).Result;
            }
        }
        catch (OperationCanceledException) when (!_cts.IsCancellationRequested)
        {
            // The look's own stop, with the host still alive: the result is Cancelled, and the
            // notice is shown only if the crown still shows the scene as rendering.
            result = FirstLightResult.Cancelled;
            PostToTheLook(look, () =>
            {
                if (Crown.FirstSceneRendering)
                {
                    ShowFirstLightOutcome(FirstLightResult.Cancelled);
                }
            });
        }
        catch (OperationCanceledException)
        {
            // The host is shutting down. The look is abandoned and the cancellation rethrown,
            // which skips the final settlement below.
            PassageTelemetry.RecordOutcome(span, FirstLightResult.Cancelled);
            PostToTheLook(look, Passage.AbandonFirstLook);
            throw;
        }
        catch (Exception ex)
        {
            // Any other fault is tagged on the span and settles as Faulted.
            span?.SetStatus(System.Diagnostics.ActivityStatusCode.Error);
            span?.SetTag("error.type", ex.GetType().Name);
            result = FirstLightResult.Faulted;
        }

        // Every path that did not rethrow ends here. The outcome is recorded, a comparison's
        // sampling state ends, and the passage learns the preparation is over.
        PassageTelemetry.RecordOutcome(span, result);
        PostToTheLook(look, () =>
        {
            if (compareMatrix)
            {
                Crown.EndSamples();
            }
            OnFirstLookPrepComplete();
        });
    }

    /// <summary>
    /// Whether this ceremony renders the comparison in batches on this machine; a run that
    /// went out to a rented card renders one picture at a time instead.
    /// </summary>
    private bool MakesBatchesHere() =>
        _executionChoice?.Choice is not RemoteExecutionChoice.OnARentedGpu;

    /// <summary>
    /// The comparison one picture at a time: each sample submitted, watched to its end,
    /// shown, then the next. The first sample is the hero.
    /// </summary>
    private async Task<HeroOutcomeUpdate> MakeComparisonOneByOneAsync(
        FirstLook look,
        System.Diagnostics.Activity? span,
        List<CompareSample> samples,
        int totalCount)
    {
        // Each sample is announced, rendered and bound in turn. Only the first, the hero, is timed
        // and sets the returned result, except that a stop before a later sample turns the result
        // into Cancelled.
        var result = FirstLightResult.Success;
        string? workerReason = null;
        TimeSpan? heroDuration = null;

        for (var index = 0; index < samples.Count; index++)
        {
            if (look.Token.IsCancellationRequested)
            {
                result = FirstLightResult.Cancelled;
                break;
            }

            var sample = samples[index];
            // The numbers shown to the owner start at 1.
            var pictureNumber = index + 1;
            var expressionLabel = CompareCopy.PromptLabel(sample.PromptIndex);
            var versionLabel = CompareCopy.VersionLabel(sample.Epoch);

            PostToTheLook(look, () =>
            {
                Passage.ReportComparisonProgress(pictureNumber, totalCount, expressionLabel, versionLabel);
                Crown.BeginSample(sample);
            });

            long? sampleStart = null;
            if (index == 0)
            {
                sampleStart = _clock.GetTimestamp();
            }
            // Only the hero carries the trace parent.
            var outcome = await RenderSampleAsync(sample, look.Token, index == 0 ? span?.Id : null)
                .ConfigureAwait(true);
            if (index == 0 && sampleStart is { } started)
            {
                var applied = ApplyHeroOutcome(look, span, started, outcome);
                result = applied.Result;
                workerReason = applied.WorkerReason;
                heroDuration = applied.HeroDuration;
            }

            // Every sample, the hero included, also gets its matrix cell or an unavailable mark.
            if (outcome.Result == FirstLightResult.Success && outcome.Path is not null)
            {
                PostToTheLook(look, () => Crown.BindMatrixCell(sample.PromptIndex, sample.Epoch, outcome.Path));
            }
            else
            {
                var errorReason = outcome.ErrorReason;
                PostToTheLook(look, () => Crown.SampleUnavailable(sample, errorReason));
            }
        }

        return new HeroOutcomeUpdate(result, workerReason, heroDuration);
    }

    /// <summary>
    /// Fills in the comparison version by version, each version's prompts batched into one
    /// render, and returns the hero's outcome. Versions after the first go one picture at a
    /// time when the run did not render here.
    /// </summary>
    private async Task<HeroOutcomeUpdate> MakeComparisonByVersionAsync(
        FirstLook look,
        System.Diagnostics.Activity? span,
        int epochCount,
        int totalCount)
    {
        // Stays a plain success with no reason or duration until the first version's batch has
        // run.
        var hero = new HeroOutcomeUpdate(FirstLightResult.Success, null, null);

        for (var e = 0; e < epochCount; e++)
        {
            if (look.Token.IsCancellationRequested)
            {
                return hero with { Result = FirstLightResult.Cancelled };
            }

            var epoch = (CompareEpoch)e;
            // One sample per prompt for this version, in prompt order.
            var version = Enumerable.Range(0, ComparePrompts.Count)
                .Select(p => new CompareSample(p, epoch)).ToArray();
            // Pictures are numbered across versions: with three prompts, version 0 is pictures 1
            // to 3 and version 1 is pictures 4 to 6.
            var firstNumber = e * version.Length + 1;

            if (e > 0 && !MakesBatchesHere())
            {
                for (var p = 0; p < version.Length; p++)
                {
                    if (look.Token.IsCancellationRequested)
                    {
                        return hero with { Result = FirstLightResult.Cancelled };
                    }

                    await MakeOnePictureAsync(look, version[p], firstNumber + p, totalCount).ConfigureAwait(true);
                }

                continue;
            }

            // The hero's instant: picture zero of the first version.
            var started = _clock.GetTimestamp();
            // Set by the callback when picture zero of version zero lands. If it never lands, the
            // hero's duration is taken once the batch loop returns.
            TimeSpan? heroLanded = null;

            var (outcomes, stopped) = await MakeVersionAsync(
                    look, version, firstNumber, totalCount,
                    e == 0 ? span?.Id : null,
                    landed =>
                    {
                        if (e == 0 && landed == 0)
                        {
                            heroLanded = _clock.GetElapsedTime(started);
                        }
                    })
                .ConfigureAwait(true);

            // The hero is always slot zero of the first version.
            if (e == 0)
            {
                hero = ApplyHeroOutcome(look, span, heroLanded ?? _clock.GetElapsedTime(started), outcomes[0]);
            }

            // A stopped look returns the hero as it stands, and later versions are not started.
            if (stopped)
            {
                return hero;
            }
        }

        return hero;
    }

    /// <summary>
    /// One version's batch loop: submits the prompts still owed, settles what landed, marks
    /// the first missing one unavailable and tries the rest again. Returns every slot's
    /// outcome and whether the look was stopped.
    /// </summary>
    private async Task<(RenderSampleOutcome[] Outcomes, bool Stopped)> MakeVersionAsync(
        FirstLook look,
        CompareSample[] version,
        int firstNumber,
        int totalCount,
        string? traceparent,
        Action<int> onLanded)
    {
        // Parallel arrays over this version's slots; remaining lists the slots still owed.
        var outcomes = new RenderSampleOutcome[version.Length];
        var settled = new bool[version.Length];
        var remaining = Enumerable.Range(0, version.Length).ToArray();

        // Each round either lands a slot or marks the first unlanded one failed, so the loop
        // always ends. For example, with slots 0, 1 and 2, a batch that lands 0 and 2 then fails
        // marks 1 unavailable and stops; a batch that lands only 0 marks 1 and resubmits 2 alone.
        while (remaining.Length > 0)
        {
            if (look.Token.IsCancellationRequested)
            {
                // Every slot not yet settled takes the Cancelled outcome.
                Settle(new RenderSampleOutcome(FirstLightResult.Cancelled, null, null, null));
                return (outcomes, true);
            }

            var (made, result) = await MakeBatchAsync(
                    look, version, remaining, firstNumber, totalCount, traceparent, onLanded)
                .ConfigureAwait(true);
            traceparent = null; // only the first batch carries the trace
            // Landed slots settle as successes whatever way the batch ended.
            foreach (var k in remaining)
            {
                if (made[k] is { } path)
                {
                    outcomes[k] = new RenderSampleOutcome(FirstLightResult.Success, path, null, null);
                    settled[k] = true;
                }
            }

            // A cancelled batch settles the rest as cancelled and reports the look stopped.
            if (result.Result == FirstLightResult.Cancelled)
            {
                Settle(result);
                return (outcomes, true);
            }

            // No unsettled slot left means the whole version landed.
            var failedAt = Array.FindIndex(remaining, k => !settled[k]);
            if (failedAt < 0)
            {
                break;
            }

            // Only the first missing slot is charged with the batch's failure; the others are
            // tried again in the next round.
            var lost = version[remaining[failedAt]];
            outcomes[remaining[failedAt]] = result;
            settled[remaining[failedAt]] = true;
            var reason = result.ErrorReason;
            PostToTheLook(look, () => Crown.SampleUnavailable(lost, reason));

            remaining = remaining.Where(k => !settled[k]).ToArray();
        }

        return (outcomes, false);

        // Fills only the slots still unsettled, keeping outcomes already known.
        void Settle(RenderSampleOutcome outcome)
        {
            for (var k = 0; k < version.Length; k++)
            {
                if (!settled[k])
                {
                    outcomes[k] = outcome;
                    settled[k] = true;
                }
            }
        }
    }

    /// <returns>
    /// The rendered samples at their slots (null where a render ended without one), and how
    /// the batch ended.
    /// </returns>
    private async Task<(string?[] Made, RenderSampleOutcome Result)> MakeBatchAsync(
        FirstLook look,
        CompareSample[] version,
        int[] round,
        int firstNumber,
        int totalCount,
        string? traceparent,
        Action<int> onLanded)
    {
        // Slots cover the whole version, but only those listed in round are requested.
        var made = new string?[version.Length];
        var epoch = version[0].Epoch;
        // The whole batch renders one version, so the first sample's epoch names the checkpoint.
        var checkpoint = Crown.CheckpointFor(epoch);
        if (string.IsNullOrWhiteSpace(checkpoint))
        {
            return (made, new RenderSampleOutcome(FirstLightResult.NoPath, null, null, null));
        }

        // Pinned to the run's recipe, like single renders.
        var request = PinnedToTheRunsRecipe(BuildFirstLookBatchRequest(
            checkpoint,
            traceparent,
            Passage.LikenessName,
            _trigger,
            _descriptor,
            round.Select(k => version[k].PromptIndex).ToList(),
            TrainingRoot(),
            _baseModelKey,
            ConsentLikenessId()));
        if (request is null)
        {
            return (made, new RenderSampleOutcome(FirstLightResult.NoTrigger, null, null, null));
        }

        // outDirs is joined with newlines in the same order as round, so a folder's index is a
        // position in round.
        var folders = request.Parameters["outDirs"].Split('\n');

        // Announced before submission, so the passage shows the first picture owed.
        AnnounceNextPicture();
        _sampleJobId = default;
        try
        {
            // A stopped look submits nothing.
            look.Token.ThrowIfCancellationRequested();
            _sampleJobId = await _worker.BeginPassageAsync(request, look.Token).ConfigureAwait(true);

            JobProgress? last = null;
            await foreach (var progress in _jobs.WatchProgress(_sampleJobId, look.Token).ConfigureAwait(true))
            {
                last = progress;

                // A frame may list every picture saved so far, so a path already bound to its slot
                // is skipped.
                foreach (var path in progress.Checkpoints)
                {
                    // A path whose folder matches none of the batch's folders gives -1 and is
                    // ignored.
                    var slot = FolderSlot(path, folders);
                    if (slot < 0 || string.Equals(made[round[slot]], path, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Maps a position in round to its slot: with round [1, 2], folder index 0 is
                    // slot 1.
                    var k = round[slot];
                    made[k] = path;
                    var sample = version[k];
                    PostToTheLook(look, () => Crown.BindMatrixCell(sample.PromptIndex, sample.Epoch, path));
                    onLanded(k);
                    // After each landing, the passage moves on to the next picture still owed.
                    AnnounceNextPicture();
                }
            }

            _sampleJobId = default;

            if (last is null)
            {
                return (made, new RenderSampleOutcome(FirstLightResult.NoWorker, null, null, null));
            }

            // Only pictures the final frame still carries count.
            var finalCheckpoints = new HashSet<string>(last.Checkpoints, StringComparer.Ordinal);
            // Only pictures the final frame still lists are kept in made; the rest go back to
            // null.
            foreach (var k in round)
            {
                if (made[k] is { } seen && !finalCheckpoints.Contains(seen))
                {
                    made[k] = null;
                }
            }

            // How the batch ended: cancelled, faulted with the worker's error, Done (any slot
            // still empty in made ended without a picture, hence NoPath), or incomplete.
            var outcome = last.Cancelled
                ? new RenderSampleOutcome(FirstLightResult.Cancelled, null, null, null)
                : last.Error is not null
                    ? new RenderSampleOutcome(FirstLightResult.Faulted, null, last.Error, null)
                    : last.Done
                        ? new RenderSampleOutcome(FirstLightResult.NoPath, null, null, null)
                        : new RenderSampleOutcome(FirstLightResult.Faulted, null, "Incomplete render", null);

            return (made, outcome);
        }
        catch (OperationCanceledException)
        {
            // A batch that already has an id is stopped in the background, and the cancellation is
            // rethrown.
            if (_sampleJobId != default)
            {
                StopQuietly(_sampleJobId);
            }

            throw;
        }
        catch (Exception ex)
        {
            // Other failures keep what already landed and report Faulted.
            var message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            return (made, new RenderSampleOutcome(FirstLightResult.Faulted, null, message, ex.GetType().Name));
        }

        // Tells the passage which picture of the batch is being made next.
        void AnnounceNextPicture()
        {
            // The first slot in round still without a picture; when none is left there is nothing
            // to announce.
            var next = Array.FindIndex(round, k => made[k] is null);
            if (next < 0)
            {
                return;
            }

            var sample = version[round[next]];
            // The picture number comes from the slot index: slot 2 with firstNumber 4 is picture
            // 6.
            var pictureNumber = firstNumber + round[next];
            var expressionLabel = CompareCopy.PromptLabel(sample.PromptIndex);
            var versionLabel = CompareCopy.VersionLabel(sample.Epoch);
            PostToTheLook(look, () =>
            {
                Passage.ReportComparisonProgress(pictureNumber, totalCount, expressionLabel, versionLabel);
                Crown.BeginSample(sample);
            });
        }
    }

    /// <summary>
    /// Maps a saved path to its batch folder by the path's parent, compared through
    /// SittingFramePaths.Key and ignoring case. A path with no separator, or with an unknown
    /// folder, gives -1.
    /// </summary>
    private static int FolderSlot(string path, string[] folders)
    {
        var cut = path.LastIndexOfAny(['/', '\\']);
        if (cut < 0)
        {
            return -1;
        }

        var folder = SittingFramePaths.Key(path.Substring(0, cut));
        return Array.FindIndex(folders, candidate =>
            string.Equals(SittingFramePaths.Key(candidate), folder, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Announces, renders and binds one sample, marking it unavailable on any result other than
    /// success.
    /// </summary>
    private async Task MakeOnePictureAsync(FirstLook look, CompareSample sample, int pictureNumber, int totalCount)
    {
        var expressionLabel = CompareCopy.PromptLabel(sample.PromptIndex);
        var versionLabel = CompareCopy.VersionLabel(sample.Epoch);
        PostToTheLook(look, () =>
        {
            Passage.ReportComparisonProgress(pictureNumber, totalCount, expressionLabel, versionLabel);
            Crown.BeginSample(sample);
        });

        var outcome = await RenderSampleAsync(sample, look.Token).ConfigureAwait(true);
        if (outcome.Result == FirstLightResult.Success && outcome.Path is not null)
        {
            PostToTheLook(look, () => Crown.BindMatrixCell(sample.PromptIndex, sample.Epoch, outcome.Path));
        }
        else
        {
            var errorReason = outcome.ErrorReason;
            PostToTheLook(look, () => Crown.SampleUnavailable(sample, errorReason));
        }
    }

    /// <summary>
    /// Turns a start timestamp into the elapsed span, then applies the outcome.
    /// </summary>
    private HeroOutcomeUpdate ApplyHeroOutcome(
        FirstLook look,
        System.Diagnostics.Activity? span,
        long sampleStart,
        RenderSampleOutcome outcome) =>
        ApplyHeroOutcome(look, span, _clock.GetElapsedTime(sampleStart), outcome);

    /// <summary>
    /// Posts the hero's outcome to the crown and returns it with its duration. The error type is
    /// tagged on the span only when the render itself threw.
    /// </summary>
    private HeroOutcomeUpdate ApplyHeroOutcome(
        FirstLook look,
        System.Diagnostics.Activity? span,
        TimeSpan? heroDuration,
        RenderSampleOutcome outcome)
    {
        var result = outcome.Result;
        var reason = outcome.ErrorReason;
        if (outcome.ErrorType is not null)
        {
            span?.SetStatus(System.Diagnostics.ActivityStatusCode.Error);
            span?.SetTag("error.type", outcome.ErrorType);
        }

        // A success shows the picture and then its duration; any other result sets the duration
        // and then shows the outcome notice.
        if (outcome.Result == FirstLightResult.Success && outcome.Path is not null)
        {
            var path = outcome.Path;
            PostToTheLook(look, () =>
            {
                Crown.ShowFirstScene(path);
                Crown.SetFirstSceneDuration(heroDuration);
            });
        }
        else
        {
            PostToTheLook(look, () =>
            {
                Crown.SetFirstSceneDuration(heroDuration);
                ShowFirstLightOutcome(result, reason);
            });
        }

        return new HeroOutcomeUpdate(result, reason, heroDuration);
    }

    /// <summary>
    /// Render request for one prompt of the comparison. It is null only when the trigger is blank,
    /// and an index outside ComparePrompts falls back to scene 0.
    /// </summary>
    internal static JobRequest? BuildFirstSceneRequest(
        string? checkpoint,
        string? traceparent,
        string? likenessName,
        string? trigger,
        string? descriptor,
        int promptIndex,
        string? trainingRoot = null,
        string? baseModelKey = null,
        string? likenessId = null)
    {
        if (string.IsNullOrWhiteSpace(trigger))
        {
            return null;
        }

        var scene = promptIndex >= 0 && promptIndex < ComparePrompts.Count
            ? ComparePrompts.At(promptIndex)
            : EpochCompareScenes.Scene(0);
        // Every first-look render is 1024 by 1024, with a seed derived from the likeness name.
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["prompt"] = RenderPrompt.Compose(trigger, descriptor, scene),
            ["width"] = "1024",
            ["height"] = "1024",
            ["seed"] = RenderSeed.Derive(likenessName).ToString(CultureInfo.InvariantCulture),
        };
        // Optional keys are added only when they are not blank.
        if (!string.IsNullOrWhiteSpace(baseModelKey))
        {
            parameters["baseModel"] = baseModelKey;
        }

        NameTheLikeness(parameters, likenessId);
        if (!string.IsNullOrWhiteSpace(checkpoint))
        {
            parameters["checkpoint"] = checkpoint;
            // Pictures go in a first-light folder beside the resolved checkpoint. For example, a
            // relative checkpoint a/v4.ext under root R gives R/a/first-light/v4-slug.
            var folder = Path.GetDirectoryName(Resolve(checkpoint, trainingRoot));
            parameters["outDir"] = Path.Combine(folder ?? ".", "first-light", SampleFolder(checkpoint, promptIndex));
        }

        if (!string.IsNullOrWhiteSpace(traceparent))
        {
            parameters["otel.traceparent"] = traceparent;
        }

        return new JobRequest("render") { Parameters = parameters };
    }

    /// <summary>
    /// Adds the run's model recipe to a copy of the request. A null request, or a request when
    /// there is no recipe key, is returned as it came.
    /// </summary>
    private JobRequest? PinnedToTheRunsRecipe(JobRequest? request)
    {
        if (request is not null && !string.IsNullOrWhiteSpace(_modelRecipeKey))
        {
            return request with
            {
                Parameters = new Dictionary<string, string>(request.Parameters, StringComparer.Ordinal)
                {
                    ["modelRecipe"] = _modelRecipeKey,
                },
            };
        }

        return request;
    }

    /// <summary>
    /// Hero variant. The prompt is a portrait built from the trigger, the descriptor and the
    /// expression's clause, and the folder name uses the expression's slug instead of a prompt
    /// index.
    /// </summary>
    internal static JobRequest? BuildFirstSceneRequest(
        string? checkpoint,
        string? traceparent,
        string? likenessName = null,
        string? trigger = null,
        string? descriptor = null,
        CompareExpression expression = CompareExpression.AsItCame,
        string? trainingRoot = null,
        string? baseModelKey = null,
        string? likenessId = null)
    {
        if (string.IsNullOrWhiteSpace(trigger))
        {
            return null;
        }

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["prompt"] = FirstLightExpressions.Portrait(trigger, descriptor, CompareCopy.Clause(expression)),
            ["width"] = "1024",
            ["height"] = "1024",
            ["seed"] = RenderSeed.Derive(likenessName).ToString(CultureInfo.InvariantCulture),
        };
        if (!string.IsNullOrWhiteSpace(baseModelKey))
        {
            parameters["baseModel"] = baseModelKey;
        }

        NameTheLikeness(parameters, likenessId);
        if (!string.IsNullOrWhiteSpace(checkpoint))
        {
            parameters["checkpoint"] = checkpoint;
            var folder = Path.GetDirectoryName(Resolve(checkpoint, trainingRoot));
            parameters["outDir"] = Path.Combine(folder ?? ".", "first-light", SampleFolder(checkpoint, expression));
        }

        if (!string.IsNullOrWhiteSpace(traceparent))
        {
            parameters["otel.traceparent"] = traceparent;
        }

        return new JobRequest("render") { Parameters = parameters };
    }

    /// <summary>
    /// One request that renders several prompts from the same checkpoint. It is null for a blank
    /// checkpoint, an empty index list or a blank trigger. Each prompt is built as a single
    /// request, then the prompts and output folders are joined in index order: indexes [2, 0] give
    /// prompt 2 then prompt 0, with their folders in the same order.
    /// </summary>
    internal static JobRequest? BuildFirstLookBatchRequest(
        string? checkpoint,
        string? traceparent,
        string? likenessName,
        string? trigger,
        string? descriptor,
        IReadOnlyList<int> promptIndexes,
        string? trainingRoot = null,
        string? baseModelKey = null,
        string? likenessId = null)
    {
        ArgumentNullException.ThrowIfNull(promptIndexes);
        if (string.IsNullOrWhiteSpace(checkpoint) || promptIndexes.Count == 0)
        {
            return null;
        }

        // Built without a trace parent; the batch adds its own once, below.
        var singles = new List<JobRequest>(promptIndexes.Count);
        foreach (var promptIndex in promptIndexes)
        {
            var single = BuildFirstSceneRequest(
                checkpoint, null, likenessName, trigger, descriptor, promptIndex, trainingRoot, baseModelKey, likenessId);
            if (single is null)
            {
                return null;
            }

            singles.Add(single);
        }

        // Shared parameters come from the first single. Only the prompt and folder differ between
        // singles, so checkpoint, size, seed and keys match in all of them.
        var parameters = new Dictionary<string, string>(singles[0].Parameters, StringComparer.Ordinal);
        parameters.Remove("prompt");
        parameters.Remove("outDir");
        parameters["prompts"] = string.Join('\n', singles.Select(p => p.Parameters["prompt"]));
        parameters["outDirs"] = string.Join('\n', singles.Select(p => p.Parameters["outDir"]));
        if (!string.IsNullOrWhiteSpace(traceparent))
        {
            parameters["otel.traceparent"] = traceparent;
        }

        return new JobRequest("render") { Parameters = parameters };
    }

    /// <summary>
    /// Rooted paths are kept as they are. Relative ones are made absolute against the training
    /// root, or against the current directory when there is no root.
    /// </summary>
    private static string Resolve(string checkpoint, string? trainingRoot)
    {
        if (Path.IsPathRooted(checkpoint))
        {
            return checkpoint;
        }

        return string.IsNullOrWhiteSpace(trainingRoot)
            ? Path.GetFullPath(checkpoint)
            : Path.GetFullPath(checkpoint, trainingRoot);
    }

    /// <summary>
    /// The folder name is the checkpoint leaf plus the prompt's slug; an index without a slug gets
    /// prompt-N. For example, leaf v4 with index 7, beyond the slugs, gives v4-prompt-7.
    /// </summary>
    private static string SampleFolder(string checkpoint, int promptIndex)
    {
        var leaf = CheckpointLeaf(checkpoint);
        var slug = promptIndex >= 0 && promptIndex < EpochCompareScenes.Slugs.Count
            ? EpochCompareScenes.Slug(promptIndex)
            : $"prompt-{promptIndex}";
        return leaf + "-" + slug;
    }

    private static string SampleFolder(string checkpoint, CompareExpression expression) =>
        CheckpointLeaf(checkpoint) + "-" + CompareCopy.Slug(expression);

    /// <summary>
    /// The file name without its last extension, with every character other than a letter, digit,
    /// '-' or '_' replaced by '-'. For example, a/b/run 1.ext gives run-1, and a name that starts
    /// with a dot keeps that dot as '-'.
    /// </summary>
    private static string CheckpointLeaf(string checkpoint)
    {
        var leaf = checkpoint;
        var cut = leaf.LastIndexOfAny(['/', '\\']);
        if (cut >= 0)
        {
            leaf = leaf.Substring(cut + 1);
        }

        var dot = leaf.LastIndexOf('.');
        if (dot > 0)
        {
            leaf = leaf.Substring(0, dot);
        }

        var safe = new string(leaf
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-')
            .ToArray());
        // A result with nothing in it falls back to a fixed folder name.
        return string.IsNullOrWhiteSpace(safe) ? "version" : safe;
    }

    /// <summary>
    /// Adds the consent likeness id only when there is one.
    /// </summary>
    private static void NameTheLikeness(Dictionary<string, string> parameters, string? likenessId)
    {
        if (!string.IsNullOrWhiteSpace(likenessId))
        {
            parameters["picturedConsentLikenessId"] = likenessId;
        }
    }

    /// <summary>
    /// The consent id the training request carried, or null when it is absent or blank.
    /// </summary>
    private string? ConsentLikenessId()
    {
        if (_trainRequest?.Parameters.TryGetValue("picturedConsentLikenessId", out var id) != true
            || string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return id;
    }

    /// <summary>
    /// The folder that relative checkpoints resolve against: the request's workDir, else the
    /// project file's folder, else null.
    /// </summary>
    private string? TrainingRoot()
    {
        if (_trainRequest is null)
        {
            return null;
        }

        if (_trainRequest.Parameters.TryGetValue("workDir", out var workDir) && !string.IsNullOrWhiteSpace(workDir))
        {
            return workDir;
        }

        if (!_trainRequest.Parameters.TryGetValue("project", out var project) || string.IsNullOrWhiteSpace(project))
        {
            return null;
        }

        return Path.GetDirectoryName(project);
    }

    /// <summary>
    /// The render-model gap, if any, is classified from the current arrival and the worker's
    /// reason. No notice at all ends the scene without an image and without a toast. A gap shows
    /// its own display, and any other notice becomes the unavailable text with no scene promise.
    /// The toast is posted unless the wall already says it.
    /// </summary>
    private void ShowFirstLightOutcome(FirstLightResult result, string? workerReason = null)
    {
        var gap = RenderSetupGapClassifier.Classify(_renderModel?.Read(), workerReason);
        if (FirstLightStatus.Notice(result, gap) is not { } notice)
        {
            Crown.EndFirstSceneWithoutImage();
            return;
        }

        if (gap is { } setupGap)
        {
            ShowFirstLightGap(setupGap);
        }
        else
        {
            Crown.FirstSceneUnavailable(notice.Item1, workerReason);
            Crown.SetRenderScenePromise(false);
        }

        PostUnlessTheWallSaysIt(notice.Item1, notice.Item2);
    }

    private void ShowFirstLightGap(RenderSetupGap gap)
    {
        Crown.SetRenderScenePromise(gap.PromisesScenes);
        Crown.FirstSceneUnavailable(gap.Notice, gap.Detail);
        Crown.SetFirstSceneGap(gap);
    }

    /// <summary>
    /// Until this is called, the settings presses from either child open nothing.
    /// </summary>
    public void AttachSettings(ISettingsSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        _settingsSurface = surface;
    }

    private void WireRenderSetupHandlers()
    {
        Passage.RenderDownloadRequested += OnRenderDownloadRequested;
        Passage.RenderSettingsRequested += OnRenderSettingsRequested;
        Passage.StoppedRepairRequested += OnStoppedRepairRequested;
        Crown.RenderDownloadRequested += OnRenderDownloadRequested;
        Crown.RenderSettingsRequested += OnRenderSettingsRequested;
        // The crown displays the same prefetch row that the passage owns.
        Crown.AttachRenderDownload(Passage.ModelPrefetch);
        if (_renderModel is not null)
        {
            _renderModel.Changed += OnRenderModelChanged;
        }
    }

    private void UnwireRenderSetupHandlers()
    {
        Passage.RenderDownloadRequested -= OnRenderDownloadRequested;
        Passage.RenderSettingsRequested -= OnRenderSettingsRequested;
        Passage.StoppedRepairRequested -= OnStoppedRepairRequested;
        Crown.RenderDownloadRequested -= OnRenderDownloadRequested;
        Crown.RenderSettingsRequested -= OnRenderSettingsRequested;
        if (_renderModel is not null)
        {
            _renderModel.Changed -= OnRenderModelChanged;
        }
    }

    private void OnRenderDownloadRequested(object? sender, EventArgs e) => StartTurboPrefetch();

    /// <summary>
    /// A press from the crown, or from the passage while it shows the first-scene failure, opens
    /// settings at the tools gap that the scene's failure maps to. Every other press, or a failure
    /// with no mapping, opens settings plainly.
    /// </summary>
    private void OnRenderSettingsRequested(object? sender, EventArgs e)
    {
        if (sender is CrownSurfaceViewModel
            || (ReferenceEquals(sender, Passage) && Passage.ShowsFirstSceneFailure))
        {
            if (Crown.FirstSceneGap is { } gap
                && RenderSetupGapClassifier.SettingsGapFor(gap, Crown.FirstSceneDetail) is { } toolsGap)
            {
                _settingsSurface?.Show(toolsGap, NamedToolsGapOrigin.Scene);
                return;
            }
        }

        _settingsSurface?.Show();
    }

    /// <summary>
    /// A stopped run's repair opens settings at its gap, marked as coming from the stopped run.
    /// </summary>
    private void OnStoppedRepairRequested(object? sender, NamedToolsGap gap) =>
        _settingsSurface?.Show(gap, NamedToolsGapOrigin.StoppedRun);

    /// <summary>
    /// Changed may arrive off the UI thread.
    /// </summary>
    private void OnRenderModelChanged(object? sender, EventArgs e) =>
        _dispatcher.Post(RefreshRenderSetupReminder);

    /// <summary>
    /// While the picture model is still arriving, the passage shows a reminder and the download row
    /// is seeded from the arrival; otherwise the reminder is removed.
    /// </summary>
    private void RefreshRenderSetupReminder()
    {
        var arrival = _renderModel?.Read();
        if (RenderSetupGapClassifier.RenderModelStillArriving(arrival))
        {
            // The classifier's own wording when it gives one, else the fixed sentence.
            var reminder = RenderSetupGapClassifier.PassageReminder(arrival);
            Passage.SetRenderSetupGap(new RenderSetupGap(
                RenderSetupKind.ArrivingModel,
                reminder ?? "Training continues, and the picture model can download in the background while it runs.",
                null,
                false));
            SeedRenderRowFromArrival(arrival);
            return;
        }

        Passage.SetRenderSetupGap(null);
    }

    /// <summary>
    /// Seeds the passage's prefetch row from the manager's row with the fixed turbo id. The bytes
    /// already here are the expected length minus the remaining bytes, floored at zero: 1000
    /// expected with 400 remaining seeds 600 as partial. With either length unknown, or nothing
    /// here yet, only the artifact is seeded.
    /// </summary>
    private void SeedRenderRowFromArrival(RenderModelArrival? arrival)
    {
        var artifact = _modelDownloads?.Rows
            .FirstOrDefault(r => string.Equals(r.Id, "dit-turbo-bf16", StringComparison.Ordinal))
            ?.Artifact;
        if (artifact is null)
        {
            return;
        }

        var arrived = artifact.ExpectedLength is { } expected && arrival?.RemainingBytes is { } remaining
            ? Math.Max(expected - remaining, 0L)
            : 0L;
        if (arrived > 0L)
        {
            Passage.ModelPrefetch.SeedPartial(artifact, arrived);
            return;
        }

        Passage.ModelPrefetch.SeedArtifact(artifact);
    }

    /// <summary>
    /// Reattaches the manager, then binds the passage's prefetch row to the turbo row and starts it
    /// only when the row says it can start now. A missing row ends quietly.
    /// </summary>
    private async Task StartRenderDownloadViaManagerAsync()
    {
        await _modelDownloads!.ReattachAsync(nameof(StartRenderDownloadViaManagerAsync)).ConfigureAwait(true);
        var turbo = _modelDownloads.Rows
            .FirstOrDefault(r => string.Equals(r.Id, "dit-turbo-bf16", StringComparison.Ordinal));
        if (turbo is null)
        {
            return;
        }

        _dispatcher.Post(() => Passage.ModelPrefetch.BindRow(turbo));
        if (turbo.CanStartNow)
        {
            // Runs the row's start command on the dispatcher.
            _dispatcher.Post(() => ((System.Windows.Input.ICommand?)turbo.StartNowCommand)?.Execute(null));
        }
    }

    /// <summary>
    /// Puts the failing photograph's file name into the sentence.
    /// </summary>
    private static string UntrainablePhotographReason(string fileName) =>
        "Training did not start, because " + fileName
        + " could not be made readable for the trainer. Take it out of the set, or save it as a JPEG, then start again.";

    /// <summary>
    /// The first matching type wins; anything not listed gets the unknown-cause sentence.
    /// </summary>
    internal static string QuietStartFaultReason(Exception fault) =>
        fault switch
        {
            UntrainablePhotographException untrainable => UntrainablePhotographReason(untrainable.FileName),
            ProjectDocumentWriteException => CouldNotSaveProjectReason,
            ForeignWorkerException foreign => ForeignWorkerReason(foreign.Activity),
            WorkerInPreviousFolderException => PreviousFolderRunReason,
            WorkerNotServingException => WorkerNotAnsweringReason,
            WorkerUnreachableException => CouldNotStartReason,
            _ => CouldNotStartUnknownReason,
        };

    /// <summary>
    /// Builds the technical transcript. A cloud-provider block comes first when the fault carries
    /// one, then every exception down the inner chain with its type, any worker-side type, its
    /// message, its worker-side causes and its stack lines. Blank lines separate the entries.
    /// </summary>
    private static List<string> FaultTranscript(Exception fault)
    {
        var lines = new List<string>();
        var runPod = RemoteFault.RunPod(fault);
        if (runPod is not null)
        {
            lines.Add("RunPod failure: " + runPod.Failure);
            // The status line gives the number and the name, or says the call never reached the
            // provider.
            lines.Add("HTTP status: " + (runPod.StatusCode is { } status
                ? ((int)status).ToString(CultureInfo.InvariantCulture) + " " + status
                : "none, the call did not reach RunPod"));
            lines.Add("Call: " + (runPod.Call?.ToString() ?? "none, the failure was raised before a call"));
            lines.Add("RunPod said: " + (string.IsNullOrWhiteSpace(runPod.Detail) ? "nothing" : runPod.Detail));
            lines.Add(string.Empty);
        }

        for (var current = fault; current is not null; current = current.InnerException)
        {
            // A blank line separates each exception from whatever came before it.
            if (lines.Count > 0)
            {
                lines.Add(string.Empty);
            }

            lines.Add(current.GetType().FullName ?? current.GetType().Name);
            var remote = RemoteFault.RemoteTypeName(current);
            if (remote is not null)
            {
                lines.Add("raised in the worker as " + remote);
            }

            lines.Add(current.Message);
            foreach (var cause in RemoteFault.RemoteCauses(current))
            {
                lines.Add("caused in the worker by " + (cause.TypeName ?? "an unnamed type"));
                if (!string.IsNullOrWhiteSpace(cause.Message))
                {
                    lines.Add(cause.Message);
                }
            }

            var stack = current.StackTrace;
            if (!string.IsNullOrEmpty(stack))
            {
                // Stack lines are split on newlines, with any trailing carriage return removed.
                foreach (var line in stack.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    lines.Add(line.TrimEnd('\r'));
                }
            }
        }

        return lines;
    }

    /// <summary>
    /// The pid a stop button would target. Foreign and not-serving workers always give one, a wrong
    /// worker gives one only when its pid is known, and other faults give none.
    /// </summary>
    internal static int? BlockingWorkerPid(Exception fault) =>
        fault switch
        {
            ForeignWorkerException foreign => foreign.Pid,
            WorkerNotServingException notServing => notServing.Pid,
            WrongWorkerException { Pid: { } pid } => pid,
            _ => null,
        };

    /// <summary>
    /// Used only when a pid exists, so the default arm covers WorkerNotServingException.
    /// </summary>
    private static string StopLabelFor(Exception fault) =>
        fault switch
        {
            ForeignWorkerException foreign => StopLabel(foreign.Activity),
            WrongWorkerException { Pid: not null } => StopEarlierLabel,
            _ => StopIdleLabel,
        };

    /// <summary>
    /// A WrongWorkerException that carries a pid is treated as the earlier trainer being held
    /// behind another copy.
    /// </summary>
    private static bool IsEarlierTrainerBehindAnotherCopy(Exception fault) =>
        fault is WrongWorkerException { Pid: not null };

    private static string ForeignWorkerReason(ForeignWorkerActivity activity) =>
        activity switch
        {
            ForeignWorkerActivity.Idle => ForeignWorkerIdleReason,
            ForeignWorkerActivity.Busy => ForeignWorkerBusyReason,
            _ => ForeignWorkerUnknownReason,
        };

    private static string StopLabel(ForeignWorkerActivity activity) =>
        activity switch
        {
            ForeignWorkerActivity.Idle => ReplaceIdleLabel,
            ForeignWorkerActivity.Busy => StopRunLabel,
            _ => StopIdleLabel,
        };

    private static PassageAsk? StopAskFor(Exception fault)
    {
        // The earlier-trainer case is checked first. After it, an idle foreign worker gets no ask,
        // a busy one gets the stop-run ask, and any other fault, a non-foreign one included, gets
        // the unknown ask.
        if (IsEarlierTrainerBehindAnotherCopy(fault))
        {
            return new PassageAsk(StopEarlierAskHeading, StopUnknownAskBody, LeaveItRunning);
        }

        return (fault as ForeignWorkerException)?.Activity switch
        {
            ForeignWorkerActivity.Idle => null,
            ForeignWorkerActivity.Busy => new PassageAsk(StopRunAskHeading, StopRunAskBody, LeaveItRunning),
            _ => new PassageAsk(StopUnknownAskHeading, StopUnknownAskBody, LeaveItRunning),
        };
    }

    /// <summary>How one render ended, and the picture it saved when it succeeded.</summary>
    private readonly record struct RenderSampleOutcome(
        FirstLightResult Result,
        string? Path,
        string? ErrorReason,
        string? ErrorType);

    /// <summary>Forwards the shipping progress of a run that has no id yet.</summary>
    private sealed class ShippingProgress : IProgress<JobProgress>
    {
        /// <summary>
        /// Holds the host so it can read _jobId and reach its dispatcher and passage.
        /// </summary>
        private readonly CeremonyPassageHostViewModel _host;

        public ShippingProgress(CeremonyPassageHostViewModel host) => _host = host;

        public void Report(JobProgress value)
        {
            ArgumentNullException.ThrowIfNull(value);
            _host._dispatcher.Post(() =>
            {
                // Shipping frames stop applying once the run has an id, so a late one cannot
                // overwrite real progress.
                if (_host._jobId == default)
                {
                    _host.Passage.ApplyShipping(value);
                }
            });
        }
    }

    /// <summary>The first look's run and its own stop, linked to the host's lifetime.</summary>
    private sealed class FirstLook : IDisposable
    {
        /// <summary>
        /// Linked to the host lifetime, so disposing the host also stops the look.
        /// </summary>
        private readonly CancellationTokenSource _stop;

        public FirstLook(JobId run, CancellationToken hostLifetime)
        {
            Run = run;
            _stop = CancellationTokenSource.CreateLinkedTokenSource(hostLifetime);
            Token = _stop.Token;
        }

        /// <summary>The id of the run the look was raised for.</summary>
        public JobId Run { get; }

        public CancellationToken Token { get; }

        /// <summary>
        /// May be called after Dispose, from the ledger or from StopTheLastLook; the disposed
        /// source's exception is swallowed then.
        /// </summary>
        public void Stop()
        {
            try
            {
                _stop.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose() => _stop.Dispose();
    }

    /// <summary>
    /// What the hero picture's outcome reports back to its caller.
    /// </summary>
    private readonly record struct HeroOutcomeUpdate(FirstLightResult Result, string? WorkerReason, TimeSpan? HeroDuration);
}
