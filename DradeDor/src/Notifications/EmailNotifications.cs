/*
 * Turns setup, model download and training events into cloud emails, each sent at most once per
 * app run, and only when the stored preferences, a signed-in session and an available cloud all
 * allow it. Turning on sends a Check to the cloud with the chosen address and stores On only when
 * the answer is Sent. A request to turn on with no sign-in waits until the session raises a
 * signed-in address. Setup and downloads run side by side, so lock-guarded flags decide whether a
 * setup-ready mail also covers the models, or waits for an outstanding models mail. Every send
 * goes through Send, which removes duplicates, and SendAsync, which posts each answer back through
 * the dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Sections.Settings;
using Calletec.Infrastructure.Cloud;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Notifications;

/// <summary>The one place the win screen talks to about email.</summary>
/// <remarks>
/// <para>
/// Email is a convenience, so nothing here may get in Calletec's way. A machine the cloud does not
/// reach, cloud not configured, no network, no signed in address, a mail the cloud refuses: every
/// one is a quiet answer that changes nothing else in the app. An email that does not go never
/// hurts setup or a training, and this class has no hook that could make it.
/// </para>
/// <para>
/// The address signed in with is kept here and used when turning on (<see cref="TurnOnAsync"/>).
/// </para>
/// <para>
/// <see cref="ChooseSetupMail"/>, <see cref="ChooseModelsMail"/> and
/// <see cref="ChooseTrainingMail"/> pick the three kinds of mail. All persist under
/// <see cref="ISettingsStore.EmailNotifications"/>.
/// </para>
/// </remarks>
public sealed partial class EmailNotifications : ObservableObject, IDisposable
{
    private readonly ISettingsStore _settings;
    private readonly ICalletecCloudNotifier? _notifier;
    private readonly ICalletecCloudSession? _session;
    private readonly DownloadManagerStep? _downloads;
    private readonly IUiDispatcher? _dispatcher;
    /// <summary>
    /// Keys have the form run key plus event, such as "setup:3:SetupReady", and are compared
    /// ordinally. Entries are never removed, so a key that failed to send is not retried either.
    /// </summary>
    private readonly HashSet<string> _sentThisRun = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets a second TrainingEnded for the same job return early, even if preferences changed
    /// between the two calls.
    /// </summary>
    private readonly HashSet<JobId> _trainingsEnded = [];
    /// <summary>
    /// Guards the sets, the pending dictionary and the setup/model flags, which are reached from
    /// download events, installer callbacks and send answers; settings reads and sends happen
    /// outside it.
    /// </summary>
    private readonly Lock _gate = new();

    // One installer run can hold a model mail behind its bind and finishing behaviour checks and close
    // or show a later run while that first answer is still in flight.
    private readonly Dictionary<int, int> _modelsPendingBySetupRun = [];

    /// <summary>
    /// Set when TurnOnAsync finds no sign-in or the cloud answers NotSignedIn. OnAddressSignedIn
    /// answers it by saving On; TurnOff and ForgetAddress drop it.
    /// </summary>
    private bool _turnOnAtSignIn;
    /// <summary>
    /// Comes from the latest AddressSignedIn event and is preferred over the stored address by
    /// TurnOnAsync. A sign-out or ForgetAddress clears it.
    /// </summary>
    private string? _signedInAddress;
    /// <summary>
    /// One-way: after any NotAvailable answer, IsOffered stays false for the life of this instance.
    /// </summary>
    private bool _notOffered;
    /// <summary>
    /// Set before the probe's await, so session changes that arrive during the check do not start a
    /// second probe.
    /// </summary>
    private bool _probed;
    /// <summary>
    /// Set when a row is seen Downloading while the models are incomplete. It is cleared when a
    /// completion is decided or a ready setup settles.
    /// </summary>
    private bool _modelsMoved;

    // Model mail is about a run that changed models in this app run, not a brand-new empty folder.
    private bool _modelsWerePresent;

    // Setup and Models run concurrently. Both field whether setup needed the models, so the side
    // that asks first claims it (<see cref="_modelsHeld"/>) and the other backs off.
    private bool _setupInFlight;
    /// <summary>
    /// Only SetupSettled consumes and clears this.
    /// </summary>
    private bool _modelsHeld;
    /// <summary>
    /// Setup run whose models mail came back Sent. A ready settle for that run skips its own ready
    /// mail.
    /// </summary>
    private int? _modelsMailedInSetupRun;
    /// <summary>
    /// Setup run whose ready mail is parked until ModelsMailAnswered brings that run's pending
    /// count to zero.
    /// </summary>
    private int? _readyHeldForSetupRun;

    // Separates a turn-on answer from one withdrawn by going away, forgetting, or signing out.
    private int _turnOnVersion;
    /// <summary>
    /// Latest run number from SetupStarted. A models mail is counted against this run at the moment
    /// it is sent.
    /// </summary>
    private int _setupRun;
    /// <summary>
    /// Goes up each time the models go from all present to missing. It feeds the "models:N" key, so
    /// a later completion can mail again.
    /// </summary>
    private int _modelRun;
    private bool _disposed;

    /// <summary>The outcome of the last attempt to send. Null until one has happened.</summary>
    [ObservableProperty]
    private CalletecCloudNotifyOutcome? _lastOutcome;

    /// <summary>
    /// Every notification <see cref="Send"/> handed on, in order, including ones that failed.
    /// </summary>
    internal List<CalletecCloudNotifyEvent> Asked { get; } = [];

    /// <summary>
    /// The last mail send issued, so tests can wait on it instead of sleeping after the
    /// setup finish path.
    /// </summary>
    internal Task LastSend { get; private set; } = Task.CompletedTask;

    /// <summary>Wires email for the installer, Settings, and training lifecycle.</summary>
    /// <param name="settings">Where the three switches persist.</param>
    /// <param name="notifier">
    /// The configured cloud client, or null when cloud is not configured. The email block is not
    /// shown then.
    /// </param>
    /// <param name="session">The cloud sign-in, or null when there is no cloud.</param>
    /// <param name="downloads">
    /// The shared model downloads, or null if this instance should not watch them (tests).
    /// </param>
    /// <param name="dispatcher">
    /// Marshals UI updates back to the UI thread after a mail answer. With null the action runs
    /// inline on the calling thread.
    /// </param>
    public EmailNotifications(
        ISettingsStore settings,
        ICalletecCloudNotifier? notifier = null,
        ICalletecCloudSession? session = null,
        DownloadManagerStep? downloads = null,
        IUiDispatcher? dispatcher = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _notifier = notifier;
        _session = session;
        _downloads = downloads;
        _dispatcher = dispatcher;

        // Every handler attached here is detached in Dispose, and nowhere else.
        if (_session is not null)
        {
            _session.Changed += OnSessionChanged;
            // Only sessions that also implement ICalletecCloudSignedInAddress supply an address.
            // With other sessions, turning on uses a typed or stored address.
            if (_session is ICalletecCloudSignedInAddress signedInAddress)
                signedInAddress.AddressSignedIn += OnAddressSignedIn;
        }

        if (_downloads is not null)
        {
            // Baseline: models already present at startup never count as a finished download. Only
            // a change from incomplete to complete in this instance can mail.
            _modelsWerePresent = _downloads.AllExpectedModelsPresent;
            _downloads.PropertyChanged += OnDownloadsChanged;
        }
    }

    /// <summary>
    /// The session the installer binds and reads the attestation from, or null with no cloud.
    /// </summary>
    internal ICalletecCloudSession? Session => _session;

    // ─────────────────────────────────────────── What the UI shows ───────────────────────────

    /// <summary>
    /// Whether to show the email block at all. Cloud configured, and a cloud this build still knows.
    /// </summary>
    public bool IsOffered =>
        _notifier is not null && _session is not null && !_notOffered;

    /// <summary>Whether there is a signed in account to read an address off.</summary>
    public bool IsSignedIn => _session?.IsSignedIn == true;

    /// <summary>The masked address to show, or null when there is no account.</summary>
    public string? MaskedAddress => _session?.Account;

    /// <summary>The stored preferences, read at the decision point.</summary>
    public EmailNotificationSettings Current
    {
        get
        {
            // An unreadable settings file reads as email off.
            try
            {
                return _settings.EmailNotifications;
            }
            catch (IOException)
            {
                return EmailNotificationSettings.Off;
            }
        }
    }

    /// <summary>Whether those preferences are turned on.</summary>
    public bool IsOn => Current.On;

    /// <summary>
    /// Whether mail would actually go to someone at a decision point now: offered (so cloud is
    /// configured and this build knows the cloud), on in preferences, carrying an address.
    /// </summary>
    public bool WillSend
    {
        get
        {
            // IsOffered requires a notifier, so when WillSend is true, Send and SendAsync can use
            // _notifier without a null check.
            if (!IsOffered || !IsSignedIn)
                return false;
            var settings = Current;
            // Requires On and a non-null address. The per-kind choices (Setup, Models, Training)
            // are checked by each caller.
            return settings is { On: true } and { Address: { } };
        }
    }

    /// <summary>True between asking to turn on with no sign-in and that sign-in completing.</summary>
    public bool IsWaitingForSignIn => _turnOnAtSignIn;

    // ─────────────────────────────────────────── Turning on ──────────────────────────────────

    /// <summary>
    /// Turns email on. Checks that the cloud is there and that the address is the one it is
    /// signed in with, asking only when it is signed in with none.
    /// </summary>
    /// <param name="typedAddress">Address the user typed because no sign-in contributed one.</param>
    /// <param name="cancellationToken">Stops the check.</param>
    public async Task<EmailTurnOnAnswer> TurnOnAsync(string? typedAddress = null, CancellationToken cancellationToken = default)
    {
        if (!IsOffered)
            return EmailTurnOnAnswer.NotOffered;

        if (!IsSignedIn)
        {
            // Remember the wish so a later sign-in finishes it. Nothing toggles now.
            _turnOnAtSignIn = true;
            RaiseState();
            return EmailTurnOnAnswer.NeedsSignIn;
        }

        // A typed address wins. Otherwise the address the cloud returned on sign in, then the
        // stored one.
        var address = !string.IsNullOrWhiteSpace(typedAddress)
            ? typedAddress!.Trim()
            : _signedInAddress ?? Current.Address;

        // A blank typed address falls back to the signed-in address, then the stored one. When all
        // three are null, the caller must collect an address.
        if (address is null)
            return EmailTurnOnAnswer.NeedsAddress;

        // TurnOff and ForgetAddress bump the counter, so if either runs during the await, the
        // answer is treated as stale.
        var version = _turnOnVersion;
        // Sending the real address lets the cloud compare it with the sign-in.
        // ConfigureAwait(true) resumes on the captured context before Save raises property
        // changes.
        var result = await _notifier!.NotifyAsync(address, CalletecCloudNotifyEvent.AddressCheck, cancellationToken)
                                     .ConfigureAwait(true);

        // The panel can have been closed or switched off while awaiting. The preferences on disk
        // then belong to someone else's choice.
        if (version != _turnOnVersion)
            return EmailTurnOnAnswer.Withdrawn;

        switch (result)
        {
            case CalletecCloudNotifyOutcome.Sent:
                // Only a Sent check stores On and the address. The three choices carry over from
                // Current.
                Save(Current with { On = true, Address = address });
                return EmailTurnOnAnswer.On;

            case CalletecCloudNotifyOutcome.AddressMismatch:
                return EmailTurnOnAnswer.AddressMismatch;

            case CalletecCloudNotifyOutcome.NotAvailable:
                // Hides the whole block for the rest of this instance.
                MarkNotOffered();
                return EmailTurnOnAnswer.NotOffered;

            case CalletecCloudNotifyOutcome.SignedOut:
                _turnOnAtSignIn = true;
                RaiseState();
                return EmailTurnOnAnswer.NeedsSignIn;

            // Any other outcome, such as Failed, leaves the stored preferences untouched.
            default:
                return EmailTurnOnAnswer.CouldNotCheck;
        }
    }

    /// <summary>Turns email off, keeping the address and the three choices.</summary>
    public void TurnOff()
    {
        // Makes a turn-on that is still awaiting its check return Withdrawn instead of saving On.
        _turnOnVersion++;
        _turnOnAtSignIn = false;
        Save(Current with { On = false });
    }

    /// <summary>Forgets the address: no stored address, mail off, and so no email at all.</summary>
    public void ForgetAddress()
    {
        _turnOnVersion++;
        _turnOnAtSignIn = false;
        // With both addresses gone, the next turn-on without a typed address answers NeedsAddress,
        // unless a new AddressSignedIn arrives first.
        _signedInAddress = null;
        Save(Current with { On = false, Address = null });
    }

    /// <summary>Chooses whether to mail when setup finishes or stops.</summary>
    public void ChooseSetupMail(bool on) => Save(Current with { Setup = on });

    /// <summary>Chooses whether to mail when the model downloads finish.</summary>
    public void ChooseModelsMail(bool on) => Save(Current with { Models = on });

    /// <summary>Chooses whether to mail when a training finishes or stops.</summary>
    public void ChooseTrainingMail(bool on) => Save(Current with { Training = on });

    /// <summary>
    /// Mails that a training finished or stopped. Asked once per training.
    /// </summary>
    public void TrainingEnded(JobId training, bool finished)
    {
        // Recorded before the preference check. A training that ended while training mail was off
        // stays silent, even if the choice is turned on later.
        lock (_gate)
        {
            if (!_trainingsEnded.Add(training))
                return;
        }

        if (!Current.Training)
            return;

        // Keyed on the training id, so Send's duplicate check also guards this event.
        Send(
            finished
            ? CalletecCloudNotifyEvent.TrainingFinished
            : CalletecCloudNotifyEvent.TrainingStopped,
            $"training:{training.Value:N}");
    }

    // ─────────────────────────────────────────── Signing in ──────────────────────────────────

    /// <summary>
    /// Checks once whether this build's cloud is the one it is signed in with, and withdraws the
    /// whole block when it is not. Asks with an empty address so nothing is sent.
    /// </summary>
    public async Task ProbeAsync()
    {
        // Every session change calls this. After the first probe, _probed makes later calls return
        // at once.
        if (_probed || _notifier is null || !IsSignedIn)
            return;
        _probed = true;

        var result = await _notifier.NotifyAsync(string.Empty, CalletecCloudNotifyEvent.AddressCheck).ConfigureAwait(true);
        // Only NotAvailable changes anything; every other answer leaves the block offered.
        if (result == CalletecCloudNotifyOutcome.NotAvailable)
            OnUi(MarkNotOffered);
    }

    // ─────────────────────────────────────────── Installer events ─────────────────────────────

    /// <summary>Marks the start of one setup run.</summary>
    public void SetupStarted(int run)
    {
        lock (_gate)
        {
            _setupRun = run;
            // While this is true, a models completion is held for this run's settle instead of
            // mailed at once.
            _setupInFlight = true;
        }
    }

    /// <summary>
    /// Called when a setup run settles. <paramref name="ready"/> is a finish and not a failure.
    /// A ready mail waits while a model mail for the same run is still unanswered.
    /// </summary>
    public void SetupSettled(int run, bool ready)
    {
        (bool ModelsSent, bool ReadyHeldForModels, bool ReadyAlreadyCoveredModels, int WatchRun) promise;
        lock (_gate)
        {
            _setupInFlight = false;
            // Only a ready settle is held, and only while a models mail counted against this run
            // is unanswered. A failed settle is never held.
            var readyHeldForModels = ready && _modelsPendingBySetupRun.ContainsKey(run);
            if (readyHeldForModels)
                _readyHeldForSetupRun = run;

            // Setup finding the models all present consumes the hold: models did land with the finish.
            var modelsRan = _modelsHeld || (ready && _modelsMoved && _downloads?.AllExpectedModelsPresent == true);
            // Cleared on every settle, ready or failed, so a hold never carries into the next run.
            _modelsHeld = false;

            // A models mail already answered Sent for this run means a ready settle adds no second
            // mail.
            var readyAlreadyCoveredModels = _modelsMailedInSetupRun == run;
            // After a ready settle, the current presence becomes the new baseline for the next
            // completion.
            if (ready)
            {
                _modelsMoved = false;
                _modelsWerePresent = _downloads?.AllExpectedModelsPresent ?? _modelsWerePresent;
            }

            promise = (modelsRan, readyHeldForModels, readyAlreadyCoveredModels, _modelRun);
        }

        // ModelsMailAnswered sends the ready mail later, or drops it if the models mail went.
        if (promise.ReadyHeldForModels)
            return;

        var settings = Current;
        // Example: Setup on, run 3 ready, and its models mail already Sent, so sendReady is false.
        // A failed settle mails SetupFailed whenever Setup is on.
        var sendReady = settings.Setup && !(ready && promise.ReadyAlreadyCoveredModels);
        if (sendReady)
        {
            Send(
                ready
                ? CalletecCloudNotifyEvent.SetupReady
                : CalletecCloudNotifyEvent.SetupStopped,
                $"setup:{run}");
        }

        // A ready mail chosen here stands for the models too. Example: models finished during run
        // 2 and setup failed, so both SetupFailed and ModelsReady go.
        if (!promise.ModelsSent || !settings.Models || (ready && sendReady))
            return;

        // Uses the download run number captured under the lock as the key.
        SendModelsMail(promise.WatchRun);
    }

    public void Dispose()
    {
        // Makes a second Dispose a no-op.
        if (_disposed)
            return;
        _disposed = true;

        if (_session is not null)
        {
            _session.Changed -= OnSessionChanged;
            if (_session is ICalletecCloudSignedInAddress signedInAddress)
                signedInAddress.AddressSignedIn -= OnAddressSignedIn;
        }

        if (_downloads is not null)
            _downloads.PropertyChanged -= OnDownloadsChanged;
    }

    private void OnDownloadsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two properties can change the models decision.
        if (e.PropertyName is not (nameof(DownloadManagerStep.AllExpectedModelsPresent)
            or nameof(DownloadManagerStep.OverallPercent)))
            return;

        // Never null here, because this handler is attached only when downloads were supplied.
        var downloads = _downloads!;
        var allPresent = downloads.AllExpectedModelsPresent;
        var fireModelsMail = false;
        int modelRun;
        lock (_gate)
        {
            // Seeing a row actually downloading is what separates a real download from models that
            // merely appear complete.
            if (!allPresent && downloads.Rows.Any(row => row.State == DownloadRowState.Downloading))
                _modelsMoved = true;

            // Example: models absent at start, a row downloads, then all are present, so a mail is
            // decided. Models present from the start never reach this branch.
            if (allPresent && !_modelsWerePresent && _modelsMoved)
            {
                _modelsMoved = false;

                // Held while setup is still going, so its settle decides about the mail.
                _modelsHeld = _setupInFlight;
                // Exactly one of hold or fire comes out true, depending on whether setup is in
                // flight.
                fireModelsMail = !_setupInFlight;
            }

            // Losing models after having them starts a new models run, so the next completion gets
            // a fresh key instead of being dropped as a duplicate.
            if (!allPresent && _modelsWerePresent)
                _modelRun++;

            _modelsWerePresent = allPresent;
            modelRun = _modelRun;
        }

        // The Models choice is read at send time, outside the lock.
        if (fireModelsMail && Current.Models)
            SendModelsMail(modelRun);
    }

    internal void SendModelsMail(int modelRun)
    {
        int watchRun;
        lock (_gate)
        {
            // The mail is counted against the current setup run. A ready settle for that run waits
            // while the count is above zero.
            watchRun = _setupRun;
            _modelsPendingBySetupRun[watchRun] = _modelsPendingBySetupRun.GetValueOrDefault(watchRun) + 1;
        }

        // When Send hands nothing off (mail off, no address, or a duplicate key), the count is
        // undone at once as an unsent answer, which releases any held ready mail.
        if (!Send(CalletecCloudNotifyEvent.ModelsReady, $"models:{modelRun}", watchRun))
            ModelsMailAnswered(watchRun, sent: false);
    }

    private void ModelsMailAnswered(int setupRun, bool sent)
    {
        bool sendReady;
        lock (_gate)
        {
            if (_modelsPendingBySetupRun.TryGetValue(setupRun, out var pending))
            {
                // The entry is removed at zero, so ContainsKey means at least one models mail is
                // outstanding.
                if (pending <= 1) _modelsPendingBySetupRun.Remove(setupRun);
                else _modelsPendingBySetupRun[setupRun] = pending - 1;
            }

            if (sent)
                _modelsMailedInSetupRun = setupRun;

            // Example: run 4 settles ready with one models mail out, so its ready mail is held. A
            // Sent answer drops the ready mail; any other answer sends SetupReady.
            var readyWasHeld = _readyHeldForSetupRun == setupRun && !_modelsPendingBySetupRun.ContainsKey(setupRun);
            sendReady = readyWasHeld && _modelsMailedInSetupRun != setupRun;
            if (readyWasHeld)
                _readyHeldForSetupRun = null;
        }

        if (sendReady && Current.Setup)
        {
            Send(CalletecCloudNotifyEvent.SetupReady, $"setup:{setupRun}");
        }
    }

    // ─────────────────────────────────────────── Sending ─────────────────────────────────────

    // Each run key and event goes at most once per app instance.
    private bool Send(CalletecCloudNotifyEvent notifyEvent, string runKey, int? coversSetupRun = null)
    {
        // Rechecks offered, signed in, On and address for every single send.
        if (!WillSend)
            return false;

        var address = Current.Address;
        lock (_gate)
        {
            // A key already in the set returns false, so a repeat of the same event for the same
            // run is dropped.
            if (address is null || !_sentThisRun.Add($"{runKey}:{notifyEvent}"))
                return false;
            // Records only events that passed the duplicate check.
            Asked.Add(notifyEvent);
        }

        // Overwritten by each send, so it tracks only the latest one.
        LastSend = SendAsync(address, notifyEvent, coversSetupRun);
        // True promises that the answer will reach ModelsMailAnswered when the send covers a setup
        // run.
        return true;
    }

    private async Task SendAsync(string address, CalletecCloudNotifyEvent notifyEvent, int? coversSetupRun)
    {
        CalletecCloudNotifyOutcome result;
        try
        {
            // ConfigureAwait(false) may resume on a pool thread, which is why the answer goes
            // through OnUi.
            result = await _notifier!.NotifyAsync(address, notifyEvent).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any failure counts as failed; the reason is not carried.
            result = CalletecCloudNotifyOutcome.Failed;
        }

        OnUi(() =>
        {
            // Setting LastOutcome raises PropertyChanged, so it is set inside OnUi.
            LastOutcome = result;

            if (result == CalletecCloudNotifyOutcome.NotAvailable)
                MarkNotOffered();

            if (coversSetupRun is { } setupRun)
            {
                // Only a Sent answer counts as the models mail covering that setup run.
                ModelsMailAnswered(setupRun, result == CalletecCloudNotifyOutcome.Sent);
            }
        });
    }

    // ─────────────────────────────────────────── UI-thread plumbing ──────────────────────────

    private void OnAddressSignedIn(object? sender, CalletecCloudSignedInAddressEventArgs e)
    {
        OnUi(() =>
        {
            _signedInAddress = e.Address;

            // A wish made before there was anyone to send to is answered now, and once. Mail that
            // is already on follows the signed-in address.
            var settings = Current;
            // With no pending request and mail off, the address is only remembered.
            if (!_turnOnAtSignIn && !settings.On)
            {
                return;
            }

            _turnOnAtSignIn = false;
            // No Check is sent here, because the address comes from the sign-in itself. When mail
            // is already on, the stored address is replaced with it.
            Save(settings with { On = true, Address = e.Address });
        });
    }

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        OnUi(() =>
        {
            if (!IsSignedIn)
                _signedInAddress = null;
            RaiseState();
            // Fire-and-forget: the call returns at once while signed out or after the first probe.
            _ = ProbeAsync();
        });
    }

    private void MarkNotOffered()
    {
        _notOffered = true;
        RaiseState();
    }

    private void Save(EmailNotificationSettings next)
    {
        try
        {
            // The settings store may reject the write. That is caught below, and nothing else
            // changes.
            _settings.EmailNotifications = next;
        }
        catch (IOException)
        {
            // Email is a convenience.
        }
        catch (NotSupportedException)
        {
            // Read-only settings volume behaves the same as losing the file.
        }

        // Runs even when the write failed, so bindings re-read whatever the store now returns.
        RaiseState();
    }

    private void RaiseState()
    {
        // Every derived property is raised together, because each reads session or settings state
        // the caller may just have changed.
        OnPropertyChanged(nameof(IsOffered));
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(MaskedAddress));
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(WillSend));
        OnPropertyChanged(nameof(IsWaitingForSignIn));
    }

    /// <summary>
    /// Post queues the action, so a caller on another thread returns before it runs.
    /// </summary>
    private void OnUi(Action action)
    {
        // Without a dispatcher, or already on its thread, the action runs inline.
        if (_dispatcher is null || _dispatcher.CheckAccess())
            action();
        else
            _dispatcher.Post(action);
    }
}
