/*
 * Runs the first onboarding step: it shows the greeting and the attestation, and it keeps Forward
 * blocked until the box is ticked. On the first Forward past the tick it writes the consent record
 * and, while the likeness is still in Review, seals it. The wizard drives it through Initialize or
 * ShouldSkip, then Enter, Validate and Leave. Leave calls Sign, which writes the record before
 * asserting anything, and a failed write holds the step with a refusal. When a seal happened on
 * this visit, Leave holds once more on a one-shot timer. The timer's callback is posted to the UI
 * dispatcher and raises AdvanceRequested. The crash-report toggle stands apart: it persists
 * through the settings view model and stays off when that write fails.
 */
using Avalonia.Animation.Easings;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;

using DradeDor.Ceremony;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Voice;
using Calletec.Core.Lifecycle;
using Calletec.Telemetry;

namespace DradeDor.Onboarding.ViewModels;

/// <summary>
/// The first stop. The title, the greeting, the assurance, the attestation, and
/// the checkbox. The first Forward past a ticked box signs the consent and seals
/// the likeness (the irreversible act, done in Leave). Unticking after signing
/// does not reopen it: sealed and signed are bits that can
/// diverge, and the seal outlives the click.
///
/// A second visit re-asks nothing: once some wording version of the consent is
/// on file, the step is skipped in both directions, and a saved session that has
/// sealed is already signed and sealed, so it always restores here and will not
/// go missing (<see cref="ShouldSkip"/>).
/// </summary>
public sealed partial class WelcomeConsentStep : ObservableObject, IOnboardingStep, IWizardNavigationSignal, IOnboardingAdvanceSignal, IDisposable
{
    private readonly IOnboardingLikeness _likeness;
    private readonly IConsentRecord _consent;
    private readonly TimeProvider _timeProvider;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// The same wording version goes to both Covers and Record, so the on-file check and the write
    /// refer to one version.
    /// </summary>
    private readonly int _wordingVersion;
    /// <summary>
    /// May be null; ReadRecordedCrashConsent then yields false, and the null store is still handed
    /// to RecordCrashReportsConsent on each toggle.
    /// </summary>
    private readonly DradeDor.Sections.Settings.ISettingsStore? _settings;
    private bool _crashReportsConsent;
    private string? _crashReportsSaveNote;
    /// <summary>
    /// Null until the consent store is first asked; Initialize and ShouldSkip both fill it with
    /// ??=, so the store is read at most once per instance and both calls give the same answer.
    /// </summary>
    private bool? _alreadyOnFile;
    /// <summary>
    /// The one-shot timer that delays the advance after a seal; owned here and disposed in
    /// ReleaseTheHold or Dispose.
    /// </summary>
    private ITimer? _sealHold;
    /// <summary>
    /// Set when the post-seal hold starts, so a later Forward through Leave is allowed at once
    /// instead of holding a second time.
    /// </summary>
    private bool _sealPerformed;

    public WelcomeConsentStep(
        TimeProvider timeProvider,
        IOnboardingLikeness likeness,
        IConsentRecord consent,
        IAppMotion motion,
        IUiDispatcher dispatcher,
        int wordingVersion = 2,
        DradeDor.Sections.Settings.ISettingsStore? settings = null)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(motion);

        // The provider supplies both the timestamp Sign records and the seal-hold timer in Leave,
        // so a test clock controls both.
        _timeProvider = timeProvider;
        _likeness = likeness ?? throw new ArgumentNullException(nameof(likeness));
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _wordingVersion = wordingVersion;
        _settings = settings;
        // The consent the machine recorded outranks the instance's own default.
        _crashReportsConsent = ReadRecordedCrashConsent(settings);

        // Built at composition: the words are the whole of it.
        Greeting = ClockTrueGreeting.For(timeProvider);
        // The motion values are copied once here and motion itself is not kept, so later changes
        // to it do not reach this step.
        ReducedMotion = motion.ReducedMotion;
        SealDuration = motion.Panel;
        ReducedCrossfade = motion.ReducedCrossfade;
        SealEasing = motion.EntranceEasing;
    }

    /// <inheritdoc />
    public event EventHandler? NavigationChanged;

    /// <inheritdoc />
    public event EventHandler? AdvanceRequested;

    /// <inheritdoc />
    public OnboardingStepSlot Slot => OnboardingStepSlot.Welcome;

    /// <inheritdoc />
    public string Id => "Welcome";

    /// <inheritdoc />
    public string Title => "Welcome";

    /// <inheritdoc />
    public string DisplayTitle => "Set up Calletec";

    /// <inheritdoc />
    public string ForwardLabel => "Next: Your machine";

    /// <summary>
    /// Fixed at construction and never recomputed, however long the step stays on screen.
    /// </summary>
    public string Greeting { get; }

    public string Body { get; } =
        "Calletec turns a folder of photographs into a likeness, a private model of one person.";

    public string Attestation { get; } =
        "One formality before anything is made. A likeness may only be built from photographs of yourself, or of someone who has given you their clear permission, and only when you and the person pictured are over 18. By continuing, you attest that this is true for every photograph you add to Calletec. Your attestation is recorded on this computer, with the date it was given, and nowhere else.";

    public string CheckboxLabel { get; } = "I attest to this.";

    /// Whether crash reporting can be offered at all: only when a reporting
    /// destination is configured.
    public bool OffersCrashReports { get; set; } = SentryCrashGate.ReadDsn() != null;

    /// The anonymous error reporting choice: whether failures may be sent out. A
    /// straight toggle; the machine decides where the preference is honoured.
    public bool CrashReportsConsent
    {
        get => _crashReportsConsent;
        set
        {
            // An equal value returns early, so setting the same choice again neither writes to
            // settings nor raises notifications.
            if (_crashReportsConsent == value) return;
            var before = _crashReportsConsent;
            _crashReportsConsent = value;
            // The one consent path (also Settings): a rejected choice is named
            // here rather than dressed as a choice that took.
            var recorded = DradeDor.Sections.Settings.SettingsViewModel.RecordCrashReportsConsent(_settings, value);
            // The note is cleared on every successful write, so it only ever describes the latest
            // attempt.
            _crashReportsSaveNote = recorded ? null : "That choice was not saved.";
            // Checked but unrecorded means off this session (fail safe): the
            // choice goes back to what it was, and nothing is sent.
            if (!recorded && value) _crashReportsConsent = before;
            // Raised even after a revert, so a bound checkbox that showed the tick is told to read
            // the value back and snaps to off.
            OnPropertyChanged();
            OnPropertyChanged(nameof(CrashReportsSaveNote));
        }
    }

    /// Shown under the checkbox when the choice would not persist; the
    /// checkbox additionally states whether it is in effect this session.
    public string? CrashReportsSaveNote => _crashReportsSaveNote;

    /// Checked where a failure would reach the one machine it names.
    public static string CrashReportsLabel => "Crash reports";

    /// Names the destination under the label, at rest.
    public static string CrashReportsNote =>
        "If Calletec fails, the stack and framework frames may leave this machine for Sentry, hosted in the United States. Photos, prompts, likeness files, and your name stay here. Off until you choose.";

    /// The choice recorded on this machine, read before the step offers anything,
    /// because an instance can outlive the recording of the opposite choice.
    private static bool ReadRecordedCrashConsent(DradeDor.Sections.Settings.ISettingsStore? settings)
    {
        // Only an explicit true counts: a null store, a stored false, or any exception while
        // reading all give false.
        try { return settings?.CrashReportsConsent == true; }
        catch (Exception) { return false; } // A readless machine stays off; session choices survive.
    }

    /// <inheritdoc />
    public bool ReducedMotion { get; }

    /// <inheritdoc />
    public TimeSpan SealDuration { get; }

    /// <inheritdoc />
    public TimeSpan ReducedCrossfade { get; }

    /// <inheritdoc />
    public Easing SealEasing { get; }

    /// <inheritdoc />
    public void Initialize()
    {
        // One read per appearance: the Right that calls both never re-reads the
        // store and can never disagree about whether this step is shown.
        _alreadyOnFile ??= _consent.Covers(_wordingVersion);
    }

    /// <inheritdoc />
    public void Enter(WizardDirection direction)
    {
        // Cleared on every entry, so IsSealed only reports a seal Sign made during the current
        // visit; Leave reads it to decide whether the post-seal hold is needed.
        IsSealed = false;
        // A failure comes from flipping the tick, and the tick left,
        // or a pass back here would announce a write that is not being retried.
        SaveFailure = null;

        // A second visit re-asks nothing. State, not ShouldSkip: a saved session
        // that has sealed but not ticked (the restore's honest omission) still
        // needs to fill in here, and nothing false is claimed.
        if ((_likeness.Lifecycle.State != LikenessState.Draft) || _alreadyOnFile == true)
        {
            // Never unticks an earlier signing. The assertion writes
            // no file, which Leave does, so an unwritable machine still refuses
            // a statement the record will not carry; a seal on file (a foreign
            // attestation) is not taken, whatever the standing flag claims.
            if (!IsSigned)
            {
                // Ticks the step without writing anything, and marks it signed only when a record
                // is on file; otherwise a later Forward lets Sign write the record first.
                // Setting IsAttested also raises NavigationChanged through OnIsAttestedChanged.
                IsSigned = _alreadyOnFile == true;
                IsAttested = true;
            }
        }
    }

    /// <inheritdoc />
    public WizardValidation Validate()
    {
        // Only the tick is checked here; whether the record can be written is found out in Leave,
        // which reports a failure through SaveFailure.
        return IsAttested
            ? WizardValidation.Valid
            : WizardValidation.Blocked("Attest to continue.");
    }

    /// <inheritdoc />
    /// <remarks>Validate runs first, so this never sees an un-attested Forward;
    /// signing states the attestation the gate just enforced, and a failure to
    /// write it holds the step open with the reason, never silently.</remarks>
    public LeaveVerdict Leave(WizardDirection direction)
    {
        // Back has nothing to state: it keeps what you tick, so a flipped switch
        // is not a commitment, and an unwritable machine does not trap you here.
        if (direction != WizardDirection.Forward || !IsAttested)
        {
            // Back, or Forward with the box unticked, leaves at once and writes nothing.
            return LeaveVerdict.Allow;
        }

        // A machine that will not keep the attestation does not get the step's
        // statement, and Leave is the one place that fires.
        if (!Sign())
        {
            // The refusal stays until the box is unticked, the step is entered again, or a later
            // Forward signs; Hold keeps the user here to retry.
            SaveFailure = ConsentNotRecordedRefusal;
            return LeaveVerdict.Hold;
        }

        SaveFailure = null;
        // Allow when no seal was made on this visit (already signed, likeness not in Review, or
        // Attest did not return Sealed), or when the hold has already run once.
        if (!IsSealed || _sealPerformed)
        {
            return LeaveVerdict.Allow;
        }

        // The seal's draw rides the hold it already takes. The timer is the
        // model's own, not a claim about the animation, which is cosmetic.
        _sealPerformed = true;
        // An infinite period makes the timer fire once, after the draw duration. The callback may
        // run off the UI thread, so it posts ReleaseTheHold to the dispatcher instead of raising
        // the event itself.
        _sealHold = _timeProvider.CreateTimer(
            _ => _dispatcher.Post(ReleaseTheHold),
            state: null,
            dueTime: ConsentSeal.DrawDurationFor(ReducedMotion, SealDuration, ReducedCrossfade),
            period: Timeout.InfiniteTimeSpan);
        // Hold now; the move onward comes from AdvanceRequested when the timer fires.
        return LeaveVerdict.Hold;
    }

    /// <summary>The settling beat behind the draw just ran: release the hold and
    /// step on, settlement's established pattern (<see cref="StepSettlement"/>).</summary>
    private void ReleaseTheHold()
    {
        // The fired timer is disposed before the event is raised, so no timer object is left
        // behind once the hold ends.
        _sealHold?.Dispose();
        _sealHold = null;
        AdvanceRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Disposing a pending timer stops it from firing after the step is disposed.
        _sealHold?.Dispose();
        _sealHold = null;
    }

    /// <summary>
    /// The refusal text Leave puts into SaveFailure when Sign cannot write the record.
    /// </summary>
    internal const string ConsentNotRecordedRefusal =
        "Calletec could not record your attestation on this computer. Allow it to write to its settings folder, then continue.";

    /// <inheritdoc />
    /// <remarks>Skipped both directions only while the consent is on file. A
    /// restored likeness that has sealed out of the box is already signed and
    /// sealed, so it restores on this step; skipping on the sealed bit would
    /// hide it in a machine's backward sweep — which is why this
    /// reads the file, not the bits.</remarks>
    public bool ShouldSkip()
    {
        // The same cached read as Initialize: whichever runs first asks the store, and the other
        // reuses the answer. Because the cache is never refreshed, a Record that Sign makes later
        // in this instance's life does not change what this returns.
        return _alreadyOnFile ??= _consent.Covers(_wordingVersion);
    }

    /// <inheritdoc />
    /// <remarks>This step alone escapes back to Welcome for Intent:
    /// engaging it from a keyboard Back cannot displace a source step the archive
    /// content had committed.</remarks>
    public bool ReturnsOnBack => true;

    /// <summary>Records the signed fact and seals the assertion; True once recorded.</summary>
    private bool Sign()
    {
        // Already signed means nothing is written again, whether IsSigned came from an earlier
        // Sign or from Enter. Only IOException and UnauthorizedAccessException from Record turn
        // into a false return; any other exception propagates out through Leave.
        if (IsSigned) return true;

        // The record is irreversible: a machine that cannot keep it does not get
        // to assert it either, or the screen would tell a lie the machine forgot
        // — the record is written before the assertion.
        try { _consent.Record(_timeProvider.GetUtcNow(), _wordingVersion); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }

        // Sealing the assertion is the one irreversible act the attestation
        // gates: performed here, so Back through this step — which
        // writes nothing — stays free.
        //
        // Review here, not the bare sealed bit: the bit outlives a
        // seal that fails its own guards, and gating on it would tick "Signed"
        // for an attestation nobody holds.
        if (_likeness.Lifecycle.State == LikenessState.Draft
            && _likeness.Attest() == LikenessCeremony.ConsentSeal)
        {
            // Set only when Attest reports Sealed; this is what tells Leave to run the post-seal
            // hold.
            IsSealed = true;
        }

        // Signed even when no seal happened (likeness past Review, or Attest not Sealed): the
        // record has been written, and that is all IsSigned reports.
        IsSigned = true;
        return true;
    }

    /// <summary>
    /// The checkbox tick; the toolkit's generated setter calls OnIsAttestedChanged after each
    /// actual change.
    /// </summary>
    [ObservableProperty]
    public partial bool IsAttested { get; set; }

    /// <remarks>
    /// Unticking clears the failure too: the annotation described a switch that
    /// is no longer ticked.
    /// </remarks>
    partial void OnIsAttestedChanged(bool value)
    {
        // Only unticking clears the refusal; ticking leaves SaveFailure as it is until the next
        // Forward.
        if (!value)
        {
            SaveFailure = null;
        }

        // Forward's validity follows the tick: notified where the state changes.
        NavigationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>True once the attestation is sealed, after which it can never be disowned.</summary>
    [ObservableProperty]
    public partial bool IsSealed { get; set; }

    /// <summary>True once the consent fact is signed and recorded.</summary>
    [ObservableProperty]
    public partial bool IsSigned { get; set; }

    /// <summary>A failure to record the signature, for the screen to show.</summary>
    [ObservableProperty]
    public partial string? SaveFailure { get; set; }
}

/// <summary>
/// The card's promise copy: the heading and every promise line, words only
/// — no identity disc, no name, no dialog.
/// </summary>
public static class WelcomePromiseCopy
{
    /// <summary>The one statement card on the Welcome surface.</summary>
    public const string Heading = "Your likeness. On your machine.";
    /// <summary>
    /// Each promise is a title and line pair; only the photographs line is computed, and the rest
    /// are fixed text.
    /// </summary>
    public const string PhotographsTitle = "Add photographs of one person";

    /// <summary>No timing is asserted here.</summary>
    public const string TrainsTitle = "Calletec trains a likeness";

    /// <summary>
    /// Described as what the trainer does, not by a tool's brand, so it stays
    /// true behind a future alternate local backend.
    /// </summary>
    public const string TrainsLine = "A private model of that person. Calletec says how long it takes before it starts.";
    public const string PicturesTitle = "Make pictures with it";
    public const string PicturesLine = "Describe a scene. Calletec puts the likeness in it.";

    /// <summary>
    /// The engine's real floor, not a numeral beside the counter.
    /// Interpolates the same values the Open-and-import meter reads.
    /// </summary>
    internal static string PhotographsLineFor(
        Calletec.Core.Evaluation.ReadinessTargets targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // Invariant culture keeps the numbers free of a locale's digits or separators; the result
        // reads "min to max, from your own folders."
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{targets.TotalMin} to {targets.TotalMax}, from your own folders.");
    }

    /// <summary>
    /// Computed once, on first use of the class, from a default-constructed ReadinessTargets.
    /// </summary>
    public static string PhotographsLine { get; } = PhotographsLineFor(new());
}
