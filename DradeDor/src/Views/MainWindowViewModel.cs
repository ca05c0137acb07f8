/*
 * Drives the main window's state: a greeting chosen from the clock, the footer busy line, a root
 * shell that routes once at startup into onboarding or the work area, and a gate for closing the
 * window. RootShellViewModel owns whatever it builds. Onboarding hands off to the work shell
 * through its Completed event and is then disposed. Each training flow the work shell builds gets
 * a fresh auto-starter. The shell also copies the current image and notice overlays from their
 * services. WindowCloseAsk intercepts a user's close while work is going and shows a notice worded
 * from what is running. It then either lets a later close through or stops everything, waits up to
 * a cap, and closes on its own.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Navigation;
using DradeDor.Sections.Work;
using DradeDor.Voice;
using DradeDor.Wizard;
using DradeDor.Controls;
using DradeDor.FirstRun;
using DradeDor.Licensing;
using DradeDor.Onboarding;
using DradeDor.Ceremony.Passage;
using DradeDor.Viewer;
using Calletec.Core.Licensing;

namespace DradeDor.Views;

/// <summary>
/// What the window is showing, and the close ask and busy line it carries.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The hello the window opens with. Resolved once at construction and not changed, so the
    /// words do not shift under the person reading them. The clock decides between them, and
    /// the instant is injected, so a test can stand at any hour it likes.
    /// </summary>
    public MainWindowViewModel(TimeProvider timeProvider)
    {
        // A null clock throws before any greeting is chosen, so Greeting is never left unset.
        ArgumentNullException.ThrowIfNull(timeProvider);
        Greeting = ClockTrueGreeting.For(timeProvider);
    }

    /// <summary>
    /// Assigned after construction rather than passed in, so it is null until something sets it.
    /// </summary>
    public WindowCloseAsk? CloseAsk { get; set; }

    /// <summary>
    /// The footer busy line.
    /// </summary>
    public ShellBusy? Busy { get; set; }

    /// <summary>
    /// The hello chosen from the clock at construction.
    /// </summary>
    public string Greeting { get; }

    /// <summary>
    /// Plain get-only values with no change notification, since they never change after
    /// construction.
    /// </summary>
    public string Title { get; } = "Calletec";
    public string Tagline { get; } = "Your likeness. On your machine.";

    /// <summary>
    /// The toolkit generates a public Shell property that raises change notification, so a shell
    /// assigned after the window is built still reaches the view.
    /// </summary>
    [ObservableProperty]
    private RootShellViewModel? _shell;

    /// <summary>
    /// The sentence for while the job history is being updated.
    /// </summary>
    public const string JobHistoryUpdatingSentence = "Your job history is being updated.";

    /// <summary>
    /// Generates the observable UpdatingJobHistory flag that goes with JobHistoryUpdatingSentence.
    /// </summary>
    [ObservableProperty]
    private bool _updatingJobHistory;
}

/// <summary>
/// The app's root view model: runs the startup decision and builds whichever experience its
/// answer calls for. The same View contract as <see cref="RootShellViewModel"/>'s content,
/// one swap point.
///
/// Two routes. <see cref="StartupRouter"/> answers once at startup and the answer
/// does not change while the app runs:
/// - First run: the onboarding wizard, which then hands off to the work area.
/// - Work zone: the work shell built through a <see cref="Sections.Work.WorkShellFactory"/>.
///
/// Everything it builds is disposable, and this owns all of it: the onboarding when it still
/// has steps, and the work experience always.
/// </summary>
public sealed partial class RootShellViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// These are factories, not instances: each call builds a new work shell or activity view, so
    /// onboarding and the work area get their own.
    /// </summary>
    private readonly Func<WorkShellFactory> _workFactory;
    private readonly Func<JobActivityViewModel> _activityFactory;
    private readonly StatusAreaViewModel _status;
    private readonly ICeremonyLikeness _likeness;
    private readonly IWizardProjectDraft _draft;
    private readonly IProjectDocumentStore _documents;
    /// <summary>
    /// The optional services below default to null in the constructor; each use either checks for
    /// null or passes the value on as it is.
    /// </summary>
    private readonly IPassageRecordStore? _passageRecords;
    private readonly IImageViewer? _imageViewer;
    private readonly INoticeBox? _noticeBox;
    private readonly IRunInFlight? _runInFlight;
    private readonly IRunAsked? _runAsked;
    private readonly IEntitlementWatch? _entitlementWatch;
    private readonly IEntitlementGate? _entitlementGate;
    private readonly ICalletecCloudTrainAgain? _cloudTrainAgain;
    /// <summary>
    /// The owned experiences: each is non-null only while it is live and is reset to null when
    /// disposed.
    /// </summary>
    private OnboardingFlowViewModel? _onboarding;
    private WorkShellFactory? _work;
    private PassageAutoStarter? _passageStarter;
    /// <summary>
    /// Set at the end of Dispose; it turns a second Dispose into a no-op and stops a late run
    /// confirmation from touching the work area.
    /// </summary>
    private bool _disposed;

    public RootShellViewModel(
        IStartupRouter router,
        Func<OnboardingFlowViewModel> onboardingFactory,
        Func<WorkShellFactory> workFactory,
        Func<JobActivityViewModel> activityFactory,
        StatusAreaViewModel status,
        ICeremonyLikeness likeness,
        IWizardProjectDraft draft,
        IProjectDocumentStore documents,
        IPassageRecordStore? passageRecords = null,
        IImageViewer? imageViewer = null,
        IRunInFlight? runInFlight = null,
        IRunAsked? runAsked = null,
        IEntitlementWatch? entitlementWatch = null,
        IEntitlementGate? entitlementGate = null,
        INoticeBox? noticeBox = null,
        ICalletecCloudTrainAgain? cloudTrainAgain = null)
    {
        // Only the required collaborators are checked; the later parameters are optional and may
        // be null.
        ArgumentNullException.ThrowIfNull(router);
        ArgumentNullException.ThrowIfNull(onboardingFactory);
        ArgumentNullException.ThrowIfNull(workFactory);
        ArgumentNullException.ThrowIfNull(activityFactory);
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(likeness);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(documents);
        _workFactory = workFactory;
        _activityFactory = activityFactory;
        _status = status;
        _likeness = likeness;
        _draft = draft;
        _documents = documents;
        _passageRecords = passageRecords;
        _imageViewer = imageViewer;
        _noticeBox = noticeBox;
        _runInFlight = runInFlight;
        _runAsked = runAsked;
        _entitlementWatch = entitlementWatch;
        _entitlementGate = entitlementGate;
        _cloudTrainAgain = cloudTrainAgain;
        // Subscribing and reading Current together means an overlay that was already open before
        // this view model existed shows at once, not only after the next change.
        if (_imageViewer is not null)
        {
            _imageViewer.Changed += OnImageViewerChanged;
            _viewer = _imageViewer.Current;
        }
        if (_noticeBox is not null)
        {
            _noticeBox.Changed += OnNoticeChanged;
            _notice = _noticeBox.Current;
        }

        // Resolve is called once and its answer kept in Route; both branches set Content before
        // the constructor returns.
        Route = router.Resolve();
        if (Route == StartupRoute.Onboarding)
        {
            StartOnboarding(onboardingFactory);
        }
        else
        {
            // The work route skips onboarding, so fromSetup stays false and the welcome entry is
            // not used.
            ShowWork();
        }
    }

    /// <summary>Which experience the startup decision chose. Fixed for the life of the window.</summary>
    public StartupRoute Route { get; }

    /// <summary>
    /// Content slot for the onboarding or the work zone. Exactly one at a time. Observable, so
    /// the view swaps on its own and nothing watches the VM from the outside.
    /// </summary>
    [ObservableProperty]
    private object? _content;

    /// <summary>
    /// The image a preview opened over the whole window, or null when none is.
    /// </summary>
    [ObservableProperty]
    private ImageViewerViewModel? _viewer;

    /// <summary>
    /// The note in the box over the window, or null.
    /// </summary>
    [ObservableProperty]
    private NoticeViewModel? _notice;

    /// <summary>
    /// Both handlers copy the service's Current, so a null Current clears the overlay property.
    /// </summary>
    private void OnImageViewerChanged(object? sender, EventArgs e) => Viewer = _imageViewer?.Current;

    private void OnNoticeChanged(object? sender, EventArgs e) => Notice = _noticeBox?.Current;

    private void StartOnboarding(Func<OnboardingFlowViewModel> onboardingFactory)
    {
        // Completed is hooked before the completeness check below, so either path hands off to the
        // work area.
        _onboarding = onboardingFactory();
        _onboarding.Completed += OnOnboardingCompleted;
        // The wizard shell is built with the training section marked unavailable while onboarding
        // runs.
        Content = new WizardShellViewModel(
            _onboarding.Wizard,
            _activityFactory(),
            _status,
            hosted: false);
        // An onboarding that is already complete when it is built never fires Completed.
        // Hand off now rather than showing the empty step and waiting for it.
        if (_onboarding.IsComplete)
        {
            CompleteOnboarding(fromSetup: false);
        }
    }

    /// <summary>
    /// A completion raised by the wizard counts as finishing setup and opens the work area with the
    /// welcome entry; an onboarding already complete when built hands off with fromSetup false.
    /// </summary>
    private void OnOnboardingCompleted(object? sender, EventArgs e) => CompleteOnboarding(fromSetup: true);

    private void CompleteOnboarding(bool fromSetup)
    {
        // The work shell replaces Content before the onboarding is disposed, so Content never
        // points at a disposed wizard.
        ShowWork(fromSetup);
        DisposeOnboarding();
    }

    private void ShowWork(bool fromSetup = false)
    {
        // TrainingFlowBuilt is hooked before Create, so a flow built while the shell is being
        // created would still get an auto-starter.
        _work = _workFactory();
        _work.TrainingFlowBuilt += OnTrainingFlowBuilt;
        var shell = _work.Create();
        // Finishing setup lands on Home with the Welcome back opening, so the person going
        // through knows the job is done rather than that the window just changed. A launch
        // after that is untouched.
        if (fromSetup)
        {
            shell.EnterFromWelcome();
        }

        // When a watch is present, it is attached to the new shell before the shell becomes
        // Content.
        _entitlementWatch?.Attach(new WorkShellPassSurface(shell));
        Content = shell;
        // Started without awaiting; the task is kept in CarriedOverTask so it can be observed, and
        // any exception stays inside that task.
        CarriedOverTask = TakeUpARunLeftGoingAsync(shell);
    }

    /// <summary>
    /// The take-up of a run left going, started when the work shell is shown.
    /// </summary>
    internal System.Threading.Tasks.Task? CarriedOverTask { get; private set; }

    private async System.Threading.Tasks.Task TakeUpARunLeftGoingAsync(Sections.Work.WorkShellViewModel shell)
    {
        // The in-flight state already read whether a run was left going; here that is one read
        // and one confirmation.
        var inFlight = _runInFlight;
        // With no in-flight service, or any presence other than LeftGoing, the method returns
        // without awaiting anything.
        if (inFlight is null || inFlight.Presence != RunPresence.LeftGoing)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the captured context. By then the window may be disposed
        // or the run may have ended, so both are checked again.
        var presence = await inFlight.ConfirmAsync().ConfigureAwait(true);
        if (presence != RunPresence.LeftGoing || _disposed || _work is null)
        {
            return;
        }
        _ = shell.Tabs.Concat(shell.Footer)
            .FirstOrDefault(tab => string.Equals(tab.Id, "training", StringComparison.Ordinal))?.Content;
    }

    /// <summary>
    /// Each training flow the work shell builds gets a fresh auto-starter; the one before it is
    /// disposed, so it never fires at a flow that is gone.
    /// </summary>
    private void OnTrainingFlowBuilt(object? sender, MainWizardFlowViewModel flow)
    {
        // Disposing the old starter before creating the new one keeps at most one auto-starter
        // alive.
        _passageStarter?.Dispose();
        // The starter receives the optional services exactly as passed to this view model, nulls
        // included.
        _passageStarter = new PassageAutoStarter(flow, _likeness, _draft, _documents, _passageRecords, _runInFlight, _runAsked, _entitlementGate, _cloudTrainAgain);
    }

    private void DisposeWork()
    {
        // The starter is disposed before the work shell whose flow it watches.
        _passageStarter?.Dispose();
        _passageStarter = null;
        if (_work is not null)
        {
            // Unhooked before disposal, so a flow built during teardown does not create a new
            // starter.
            _work.TrainingFlowBuilt -= OnTrainingFlowBuilt;
            _work.Dispose();
            _work = null;
        }
    }

    private void DisposeOnboarding()
    {
        // Returns when the onboarding was never built or was already handed off, so a repeated
        // call does nothing.
        if (_onboarding is null)
        {
            return;
        }
        _onboarding.Completed -= OnOnboardingCompleted;
        _onboarding.Dispose();
        _onboarding = null;
    }

    public void Dispose()
    {
        // A second Dispose returns here without unsubscribing or disposing anything again.
        if (_disposed)
        {
            return;
        }

        // Unhooking from the overlay services stops them from calling into this view model after
        // disposal.
        if (_imageViewer is not null)
        {
            _imageViewer.Changed -= OnImageViewerChanged;
        }
        if (_noticeBox is not null)
        {
            _noticeBox.Changed -= OnNoticeChanged;
        }
        DisposeOnboarding();
        // The work shell owns the training flow; disposing it takes the auto-starter with it.
        DisposeWork();
        // Set only after all teardown. If a disposal throws, _disposed stays false and a later
        // Dispose runs teardown again.
        _disposed = true;
    }
}

/// <summary>
/// What the window does when a close arrives while something is still running. With nothing
/// running the close is not asked about at all and goes through on the first press.
///
/// A run the state reports as left going, with nothing in this window tracking it, is still
/// said about plainly, with a choice to close anyway. A close that has asked things to stop
/// waits at most <see cref="SettleCap"/> for them to end; if they have not, the window stays
/// open and says so.
/// </summary>
public sealed class WindowCloseAsk(
    IWorkInProgress work,
    INoticeBox notice,
    TimeProvider? clock = null,
    TimeSpan? settleCap = null,
    IRunState? runs = null)
{
    /// <summary>Noticeboard heading for the close ask.</summary>
    public const string Heading = "Close Calletec?";

    /// <summary>Heading for the settle-cap run-continues noticeboard.</summary>
    public const string StillGoingHeading = "It has not stopped yet";

    /// <summary>Body text for the settle-cap run-continues noticeboard.</summary>
    public const string StillGoingBody = "Calletec is staying open until it has. Close it again to choose again.";

    /// <summary>Keep-open button label on every close ask.</summary>
    public const string KeepOpenLabel = "Keep Calletec open";

    /// <summary>Body for the untracked-run close ask. Heading, close-anyway, and keep-open labels are reused.</summary>
    public const string UntrackedRunBody = "A training run may still be going in the background. Calletec cannot check it from here, so closing leaves it as it is. Close anyway, or keep Calletec open and look in Training.";

    /// <summary>Close-anyway label on the untracked-run decision noticeboard.</summary>
    public const string CloseAnywayLabel = "Close anyway";

    /// <summary>
    /// The longest a close will hold the window waiting for what has to end before it goes.
    /// </summary>
    public static readonly TimeSpan SettleCap = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How often the wait rechecks the work list; with the default ten-second cap, that is at most
    /// about a hundred checks.
    /// </summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Only work and notice are required. The clock defaults to the system clock, the cap to
    /// SettleCap, and the run state may be null.
    /// </summary>
    private readonly IWorkInProgress _work = work ?? throw new ArgumentNullException(nameof(work));
    private readonly INoticeBox _notice = notice ?? throw new ArgumentNullException(nameof(notice));
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly TimeSpan _settleCap = settleCap ?? SettleCap;
    private readonly IRunState? _runs = runs;
    /// <summary>
    /// _answered turns true once a close has been chosen, after which TryAsk lets every close
    /// through. _stopping is true only while StopThenCloseAsync runs.
    /// </summary>
    private bool _answered;
    private bool _stopping;

    /// <summary>
    /// The stop-then-close started by the last accepted ask, or null when none was started.
    /// For the tests that need to see the wait end.
    /// </summary>
    internal Task? Stopping { get; private set; }

    /// <summary>
    /// The body, the stop label, and the keep label for the ask, for the given training and
    /// render states.
    /// </summary>
    /// <returns>The (body, stop label, keep label) tuple for the given training and render states.</returns>
    public static (string Body, string StopButton, string KeepButton) Words(bool training, bool render)
    {
        // There are only three arms: any case without a render falls to the training wording, so
        // (false, false) also gets the training text.
        return (training, render) switch
        {
            (true, true) => (
                "Training and a render are still going. Keep them running and they carry on without this window. Stop them and they end now, and cannot pick up where they stopped.",
                "Stop both",
                "Keep them running"),
            (false, true) => (
                "A render is still going. Keep it running and it carries on without this window. Stop it and it ends now, and cannot pick up where it stopped.",
                "Stop the render",
                "Keep it running"),
            _ => (
                "Training is still going. Keep it running and it carries on without this window. Stop it and it ends now, and cannot pick up where it stopped.",
                "Stop training",
                "Keep it running"),
        };
    }

    /// <summary>
    /// Builds the wording from the actual going items; KeepsRunning tells TryAsk whether keeping is
    /// a way to close or a way to stay open.
    /// </summary>
    internal static CloseWords Words(IReadOnlyCollection<WorkInProgressItem> going)
    {
        ArgumentNullException.ThrowIfNull(going);

        // Example: a run plus two items named Export and Import, neither run in the worker, gives
        // training true, render false, and known [Export, Import].
        var training = going.Any(item => item.Kind == WorkKind.Run);
        var render = going.Any(item => item.Kind == WorkKind.Render);
        // The names of what is going, leaving out what runs in the worker.
        var known = going
            .Where(item => !WorkKinds.RunsInTheWorker(item.Kind))
            .Select(NameOf)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Only training or a render: the fixed wording, and those keep running on their own.
        if (known.Length == 0)
        {
            // Only worker-run items are going here, so the fixed wording applies and KeepsRunning
            // is true.
            var (trainingBody, trainingStop, trainingKeep) = Words(training, render);
            return new CloseWords(trainingBody, trainingStop, trainingKeep, true);
        }

        // Continuing the example: list is "Export and import", several is true, and ends is "They
        // stop".
        var list = Join(known);
        var several = known.Length > 1;
        var ends = several ? "They stop" : "It stops";

        // With neither training nor a render, the body names only these items, and KeepsRunning is
        // false so the keep button leaves the window open.
        if (!training && !render)
        {
            return new CloseWords(
                $"{list} {(several ? "are" : "is")} still going. {ends} part way if Calletec closes now. Stop and close, or keep Calletec open until {(several ? "they are" : "it is")} done.",
                "Stop and close",
                KeepOpenLabel,
                false);
        }

        // Continuing the example: trainingPart is "Training", so the body opens "Training and
        // export and import are still going."
        var trainingPart = training ? (render ? "Training and a render" : "Training") : "A render";
        return new CloseWords(
            $"{trainingPart} and {Lower(list)} are still going. {list} {(several ? "stop" : "stops")} part way if Calletec closes now, so closing stops everything. Stop everything and close, or keep Calletec open.",
            "Stop everything",
            KeepOpenLabel,
            false);
    }

    /// <summary>
    /// An unnamed item gets a fallback by kind, so Distinct folds several unnamed items of one kind
    /// into a single name.
    /// </summary>
    private static string NameOf(WorkInProgressItem item)
        => item.Name ?? (item.Kind == WorkKind.Setup ? "Setting up Calletec" : "Work inside Calletec");

    /// <summary>
    /// Three names [A, B, C] give "A, B and c": all but the last joined with commas, and the last
    /// lowered and added after "and".
    /// </summary>
    private static string Join(string[] names) => names.Length == 1
        ? names[0]
        : string.Join(", ", names[..^1]) + " and " + Lower(names[^1]);

    /// <summary>The name continues the sentence with a small letter, nothing added.</summary>
    private static string Lower(string phrase) => phrase.Length == 0
        ? phrase
        : char.ToLowerInvariant(phrase[0]) + phrase[1..];

    /// <summary>
    /// The close gate: <see langword="true"/> has taken the close and the ask is out,
    /// <see langword="false"/> left it alone for the close to go on. Once answered, the
    /// next close goes through without asking again.
    /// </summary>
    public bool TryAsk(WindowCloseReason reason, bool isProgrammatic, Action closeWindow)
    {
        ArgumentNullException.ThrowIfNull(closeWindow);

        // A stop already asked is waiting on its own close, so a person's close meanwhile is
        // taken and held.
        if (!_answered && !isProgrammatic && reason == WindowCloseReason.WindowClosing && _stopping)
        {
            return true;
        }

        // Programmatic closes, closes for other reasons, and any close after an answer all pass
        // straight through. The closeWindow paths below set _answered first, so their own close is
        // not asked about again.
        if (_answered || isProgrammatic || reason != WindowCloseReason.WindowClosing)
        {
            return false;
        }

        // With nothing running the window leaves on the first press, unless a run is reported
        // as left going with nothing in this window tracking it: that is said about plainly.
        var going = _work.Working.Where(item => !item.IsReport).ToArray();
        // Report items were filtered out above, so a list holding only reports counts as nothing
        // running.
        if (going.Length == 0)
        {
            // A null run state is not LeftGoing, so without one the close goes straight through.
            if (_runs?.Presence != RunPresence.LeftGoing)
            {
                return false;
            }
            // Only the close-anyway button carries an action in this notice.
            _notice.Show(Notice.Decision(Heading, UntrackedRunBody, CloseAnywayLabel, () => KeepThenClose(closeWindow), KeepOpenLabel));
            return true;
        }

        var words = Words(going);
        // When what is going keeps running without the window, keeping it is a way to close;
        // otherwise the keep button leaves the window open.
        Action accept = () => Stopping = StopThenCloseAsync(going, closeWindow);
        // Returning true after showing the notice cancels this close; any actual close comes later
        // from the action the person picks.
        _notice.Show(
            words.KeepsRunning
                ? Notice.Choice(Heading, words.Body, words.StopLabel, accept, words.KeepLabel, () => KeepThenClose(closeWindow))
                : Notice.Decision(Heading, words.Body, words.StopLabel, accept, words.KeepLabel));
        return true;
    }

    /// <summary>
    /// Whether an item has to end before the window may go: anything run in the worker, and
    /// anything that can be stopped.
    /// </summary>
    /// <param name="item">The item to check.</param>
    private static bool MustEndBeforeTheClose(WorkInProgressItem item)
        => WorkKinds.RunsInTheWorker(item.Kind) || item.Stop is not null;

    /// <summary>
    /// Setting _answered before closing makes the gate let the resulting close through instead of
    /// asking again.
    /// </summary>
    private void KeepThenClose(Action closeWindow)
    {
        _answered = true;
        closeWindow();
    }

    /// <summary>
    /// Asks each thing that reported a stop to give up, then holds the close until the ones
    /// that have to end before the window may go have ended, or the settle cap runs out.
    /// </summary>
    private async Task StopThenCloseAsync(WorkInProgressItem[] going, Action closeWindow)
    {
        // While this is true, TryAsk holds any close a person makes during the wait; the finally
        // clears it on every exit.
        _stopping = true;
        try
        {
            foreach (var item in going)
            {
                try
                {
                    // Each stop runs in its own try, so one throwing stop does not keep the others
                    // from being asked.
                    item.Stop?.Invoke();
                }
                catch (Exception)
                {
                    // A stop that fails is left to the wait below, which is bounded either way.
                }
            }

            await WaitUntilNothingMustEndAsync().ConfigureAwait(true);
            // The list is read again after the wait; anything that must end and is still there
            // means the window stays open.
            var have = _work.Working.Any(MustEndBeforeTheClose);
            if (have)
            {
                // Returning leaves _answered false, so the next close runs the full ask again, as
                // StillGoingBody tells the person.
                _notice.Show(Notice.Answer(StillGoingHeading, StillGoingBody));
                return;
            }

            _answered = true;
            closeWindow();
        }
        finally
        {
            _stopping = false;
        }
    }

    /// <summary>
    /// Holds the close until nothing that has to end before the window may go is still going,
    /// or until <see cref="SettleCap"/> has run out.
    /// </summary>
    private async Task WaitUntilNothingMustEndAsync()
    {
        // The deadline is fixed once from the injected clock. With a ten-second cap starting at t,
        // the loop stops once the clock reaches t + 10 s, even if work remains.
        var until = _clock.GetUtcNow() + _settleCap;
        while (_work.Working.Any(MustEndBeforeTheClose) && _clock.GetUtcNow() < until)
        {
            // Task.Delay with a TimeProvider waits on that clock, so a fake clock can drive both
            // the delays and the deadline.
            await Task.Delay(PollEvery, _clock).ConfigureAwait(true);
        }
    }
}

/// <summary>The wording of a close ask, and whether what is going keeps running without the window.</summary>
internal sealed record CloseWords(string Body, string StopLabel, string KeepLabel, bool KeepsRunning);
