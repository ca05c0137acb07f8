/*
 * Drives the home screen's state: a greeting and tagline fixed at construction, plus an optional
 * waiting row taken from an IWaitingOnReturn source. The view model holds one snapshot of the
 * source's report in _current. Every waiting-related property is a pure projection of that
 * snapshot, so a report change only needs Refresh to replace it and announce each property. The
 * shell must wire AttachEnter, and optionally AttachOpenTab, before the buttons are used. Primary
 * first tries to open the tab the report names and falls back to Enter when no tab applies or the
 * shell refuses. Shown asks the source to re-read, and source changes are marshalled to the UI
 * dispatcher before Refresh runs.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Voice;

namespace DradeDor.Sections.Home;

/// <summary>
/// What the return speaks to the operator.
///
/// A greeting that is true when it is said, and held until the operator enters. The only turn that carries an exception in the whole product: the phrase is clock-true against
/// the machine clock; the conditional fact that lets a locally driven past read as away is carried on the stamp, named and held — that is where the operator's clock is asked.
///
/// Deliberately thin: the phrase from <see cref="ClockTrueGreeting"/>, the third line of the authored triple (<see cref="Tagline"/>), the enter affordance, and —
/// above that, while it stands — <c>what the machine did while the operator was away</c> (<see cref="WaitingOnReturnReader"/>): training finished an hour ago, photographs wait in New likeness. Voice review
/// is not here; it is deferred.
/// </summary>
public sealed partial class HomeViewModel : ObservableObject
{
    // The shell's own register, the same sentence written here and on the Welcome screen; the words are the operator's.
    internal const string SeeYourLikenessLabel = "See your likeness";
    internal const string GoOnWithYourPhotographsLabel = "Go on with your photographs";
    /// <summary>
    /// Detail lines for a finished-training report; WaitingDetail picks the first when
    /// FirstPictureReady is true and the second otherwise.
    /// </summary>
    internal const string FirstPictureReadyLine = "The first picture is ready to see.";
    internal const string LikenessReadyLine = "The likeness is ready to see.";

    /// <summary>
    /// Kept beyond the greeting because WaitingHeadline converts the finish time into this
    /// provider's local time zone on every read.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Null means there is no waiting source: _current stays null, HasWaiting is false and the
    /// screen shows only the plain Enter button.
    /// </summary>
    private readonly IWaitingOnReturn? _waiting;
    /// <summary>
    /// Null means Changed notifications are applied on whatever thread raised them; see
    /// OnWaitingChanged.
    /// </summary>
    private readonly DradeDor.Navigation.IUiDispatcher? _dispatcher;

    /// <summary>
    /// Both callbacks come from the shell through AttachEnter and AttachOpenTab. They stay null
    /// until then, which Enter treats as an error and OpenTab as a refusal.
    /// </summary>
    private Action? _enterWork;
    private Func<string, bool>? _openTab;
    /// <summary>
    /// The report currently displayed. Only the constructor and Refresh assign it, and every
    /// derived property below switches on it, so those properties always agree with each other.
    /// </summary>
    private WaitingOnReturn? _current;

    public HomeViewModel(TimeProvider timeProvider, IWaitingOnReturn? waiting = null,
        DradeDor.Navigation.IUiDispatcher? dispatcher = null)
    {
        // Checked first because ClockTrueGreeting.For and WaitingHeadline both read the provider.
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
        _waiting = waiting;
        _dispatcher = dispatcher;
        // Computed once here and never announced again by Refresh, so a screen left open across
        // noon keeps its morning greeting.
        Greeting = ClockTrueGreeting.For(timeProvider);

        // Subscribing before reading the current report means a change raised after this point
        // still arrives through OnWaitingChanged.
        if (_waiting is not null)
        {
            _waiting.Changed += OnWaitingChanged;
            _current = _waiting.Current;
        }
    }

    /// <summary>"Good morning / afternoon / evening" — the clock read once, when the view is composed. See <see cref="ClockTrueGreeting"/> for why once.</summary>
    public string Greeting { get; }

    /// <summary>The third line of the triple: "Your likeness. On your machine."</summary>
    public string Tagline { get; } = "Your likeness. On your machine.";

    /// <summary>The primary affordance's label when nothing waits: "Enter Calletec".</summary>
    public string EnterLabel { get; } = "Enter Calletec";

    /// <summary>
    /// True for any non-null report; it also decides SecondLabel, so the plain Enter button moves
    /// to the secondary slot whenever a report stands.
    /// </summary>
    public bool HasWaiting => _current is not null;

    /// <summary>Training finished while the window was closed.</summary>
    public bool WaitingIsTraining => _current is TrainingFinishedWhileAway;

    /// <summary>Photographs wait in New likeness's second step — never under a running job: the step is unreachable then and this row never forms.</summary>
    public bool WaitingIsPhotographs => _current is PhotographsWaiting;

    /// <summary>
    /// What the machine did while the window was closed — computed at return time and held until the operator reads it.
    ///
    /// Training wins when both stand: a finished run is the news of the moment, and <see cref="PrimaryLabel"/> already points the visit at its work. Null when nothing waits.
    /// The sentence says where the machine left off without addressing the operator or inviting him; the detail line, a second alpha-dim tone under it, speaks the journal's own words —
    /// the first-picture tripwire, and where a stopped accumulation last settled. Both prose the operator authors is authored once.
    /// </summary>
    public string? WaitingHeadline
    {
        get
        {
            // The single-photograph pattern has to come before the general PhotographsWaiting
            // case, because cases are tested in order and the general one would otherwise catch a
            // count of 1.
            switch (_current)
            {
                case TrainingFinishedWhileAway training:
                    // The stamp is converted to the provider's local zone before formatting: a
                    // FinishedAt of 12:32 UTC on a machine at UTC+2 reads as "finished training at
                    // 14:32".
                    var at = TimeZoneInfo.ConvertTime(training.FinishedAt, _timeProvider.LocalTimeZone);
                    return string.Create(CultureInfo.InvariantCulture, $"{training.LikenessName} finished training at {at:HH:mm}");
                // A count of 1 gets the singular wording; any other count, including 0, takes the
                // plural form below, for example "3 photographs wait in New likeness".
                case PhotographsWaiting { Count: 1 }:
                    return "1 photograph waits in New likeness";
                case PhotographsWaiting waiting:
                    return string.Create(CultureInfo.InvariantCulture, $"{waiting.Count} photographs wait in New likeness");
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Only two shapes produce a second line: a finished-training report, whose line depends on
    /// FirstPictureReady, and a photographs report with a non-empty StoppedOn, where StoppedOn "x"
    /// becomes "You stopped on x.". A null or empty StoppedOn, or no report at all, yields null.
    /// </summary>
    public string? WaitingDetail => _current switch
    {
        TrainingFinishedWhileAway { FirstPictureReady: true } => FirstPictureReadyLine,
        TrainingFinishedWhileAway => LikenessReadyLine,
        PhotographsWaiting { StoppedOn: { Length: > 0 } stopped } => string.Create(CultureInfo.InvariantCulture, $"You stopped on {stopped}."),
        _ => null,
    };

    /// <summary>
    /// The primary affordance's label: the work to see, or enter.
    /// </summary>
    /// <remarks>
    /// <see cref="PhotographsWaiting"/> never has a component to carry it: New likeness's second step is unreachable while the accumulation it displays runs.
    /// Left null it would click as <see cref="Primary"/>'s null-tab fallthrough — a plain <see cref="Enter"/> that lands
    /// on New likeness's first step while the run reports it busy, inviting a restart the spam guard then refuses.
    /// Calling back to New likeness is the right invitation regardless: the distilling ending and the access-denied refusal
    /// meet the operator there (<c>HomeView</c>).
    /// </remarks>
    public string PrimaryLabel => _current switch
    {
        TrainingFinishedWhileAway => SeeYourLikenessLabel,
        PhotographsWaiting => GoOnWithYourPhotographsLabel,
        _ => EnterLabel,
    };

    /// <summary>The secondary affordance's label, present exactly when there is work to see.</summary>
    public string? SecondLabel => HasWaiting ? EnterLabel : null;

    /// <summary>The tab the primary affordance opens, or <c>null</c> when there is none (<see cref="PrimaryLabel"/>).</summary>
    internal string? WaitingTabId => _current switch
    {
        TrainingFinishedWhileAway => "training",
        PhotographsWaiting => "new-likeness",
        _ => null,
    };

    /// <summary>Wired once by the shell, before the first view is composed: the one place the entry bar hands control over.</summary>
    internal void AttachEnter(Action enterWork)
    {
        // Rejects null at wiring time, so a missing action cannot surface later as Enter's
        // not-wired error.
        _enterWork = enterWork ?? throw new ArgumentNullException(nameof(enterWork));
    }

    /// <summary>The shell's own open, for the waiting row's buttons. Returns false when the shell's policy refuses it.</summary>
    internal void AttachOpenTab(Func<string, bool> openTab)
    {
        // A null opener is rejected here; leaving the opener unattached instead makes every
        // OpenTab call report false.
        _openTab = openTab ?? throw new ArgumentNullException(nameof(openTab));
    }

    /// <summary>
    /// The operator has come back to Home (every entry into the shell: the first screen after startup, and every return).
    /// The fact behind the waiting row reads again: the return moment is exactly when "away" just changed its answer, and
    /// <c>KickOff</c> runs on a thread pool thread — the first reads land before the exit checkpoint's state is settled.
    /// </summary>
    internal void Shown()
    {
        // Does nothing without a source. With a reader, the re-read result comes back to this view
        // model through Changed and OnWaitingChanged, not through a return value.
        _waiting?.ReadAgain();
    }

    /// <summary>The shell's own open, for <c>HomeView</c>'s buttons, after invocation-time gating. False when the shell's policy refuses it.</summary>
    internal bool OpenTab(string tabId)
    {
        // Returns false both when the shell refuses and when AttachOpenTab was never called, so
        // Primary treats the two alike and falls back to Enter.
        return _openTab?.Invoke(tabId) ?? false;
    }

    /// <summary>
    /// The single entry bar: one primary affordance, carrying the words and the long Space acceleration — view-level key handling, never this bar nor Esc —
    /// and one secondary affordance, present exactly when <see cref="SecondLabel"/> is.
    /// </summary>
    [RelayCommand]
    private void Enter()
    {
        // Precondition: AttachEnter must already have run, since calling the shell's forward
        // action is all Enter does.
        if (_enterWork is null)
        {
            throw new InvalidOperationException("Enter was invoked before AttachEnter wired the forward action.");
        }

        _enterWork();
    }

    /// <summary>
    /// Backs the main button. With a report it first tries the tab WaitingTabId names: "training"
    /// for a finished run, "new-likeness" for waiting photographs. With no report WaitingTabId is
    /// null and the click is a plain Enter.
    /// </summary>
    [RelayCommand]
    private void Primary()
    {
        // A waiting-on-return row's affordance opens the tab it names. The shell's OpenTab can
        // refuse (e.g. Training while a run is busy) — then the visit falls back to a plain Enter rather than
        // doing nothing for a click.
        if (WaitingTabId is { } tab && OpenTab(tab))
        {
            // The shell accepted the tab, so the visit stays on that section instead of also
            // entering.
            return;
        }

        // Reached with no report, with no opener attached, or on refusal; this throws if
        // AttachEnter has not run.
        Enter();
    }

    /// <summary>
    /// The fact moved — possibly on a job or snapshot thread; marshal before touching the bound state.
    /// </summary>
    private void OnWaitingChanged(object? sender, EventArgs e)
    {
        // Without a dispatcher, or when already on its thread, the refresh runs inline. Otherwise
        // it is posted, so when a dispatcher is supplied, _current and the notifications are only
        // touched on its thread.
        if (_dispatcher is null || _dispatcher.CheckAccess())
        {
            Refresh();
            return;
        }

        _dispatcher.Post(Refresh);
    }

    private void Refresh()
    {
        // Re-reads the source instead of trusting the event, so several posted refreshes in a row
        // all settle on the latest report.
        _current = _waiting?.Current;
        // Every public property derived from _current is announced; Greeting, Tagline and
        // EnterLabel do not depend on it and are left out.
        OnPropertyChanged(nameof(HasWaiting));
        OnPropertyChanged(nameof(WaitingIsTraining));
        OnPropertyChanged(nameof(WaitingIsPhotographs));
        OnPropertyChanged(nameof(WaitingHeadline));
        OnPropertyChanged(nameof(WaitingDetail));
        OnPropertyChanged(nameof(PrimaryLabel));
        OnPropertyChanged(nameof(SecondLabel));
    }
}
