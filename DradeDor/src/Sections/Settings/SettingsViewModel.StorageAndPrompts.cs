/*
 * The members of the Settings page the other parts call but none defines: storage figures and the
 * moves of the data root and the models folder, the removal and machine-setup questions, the open
 * prompt, the run gate, the training tools, the repair's ledger entry, the live reporters, and the
 * links to the model improvements and the e-mail notifications.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.Navigation;
using DradeDor.Notifications;
using DradeDor.Onboarding.Acquisition;
using Calletec.Infrastructure.Models;
using Calletec.Runtime.Manifest;

namespace DradeDor.Sections.Settings;

public sealed partial class SettingsViewModel
{
    /// <summary>Said beside the Hostinger fingerprint while an account is connected.</summary>
    public const string HostingerConnectedFormat = "Connected. Sign-in {0} is kept on this computer.";

    /// <summary>Said where the data folder can be read by other accounts on this computer.</summary>
    public const string DataFolderNotPrivateSentence =
        "Other accounts on this computer can read the folder where work is kept.";

    /// <summary>The tools the training runs on here: the trainer and the render tools it checks with.</summary>
    private static IReadOnlyList<RuntimeComponent> TrainingTools { get; } =
        [RuntimeComponent.Training, RuntimeComponent.Inference];

    // -- Storage --------------------------------------------------------------

    /// <summary>The folder where work is kept.</summary>
    public string StorageRoot => _storage.Root;

    /// <summary>What Calletec keeps there, or the measuring line until it is known.</summary>
    public string StorageUsedText => _storage.TotalApp is { } total ? ByteSize.Describe(total) : ReadingStorage;

    /// <summary>The room left on the drive, or null while it is not known.</summary>
    public string? StorageFreeText => _storage.Free is { } free ? ByteSize.Describe(free) + " free" : null;

    /// <summary>Where the models are kept.</summary>
    public string? ModelsFolder => _modelsLocation?.Current ?? _dataRoot.Current?.ModelsRoot;

    /// <summary>Whether the models are kept outside the data folder.</summary>
    public bool ModelsAreElsewhere => _modelsLocation?.IsElsewhere ?? false;

    /// <summary>Why the last models folder was refused, or null.</summary>
    public string? ModelsFolderRefusal
    {
        get => _modelsFolderRefusal;
        private set => SetProperty(ref _modelsFolderRefusal, value);
    }

    /// <summary>Why the last folder for work was refused, or null.</summary>
    public string? DataRootRefusal
    {
        get => _dataRootRefusal;
        private set => SetProperty(ref _dataRootRefusal, value);
    }

    /// <summary>The sentence for a data folder other accounts can read, or null.</summary>
    public string? DataFolderNotPrivate
    {
        get
        {
            if (OperatingSystem.IsWindows())
                return null;
            try
            {
                var root = ResolveRoot();
                if (!Directory.Exists(root))
                    return null;
                var mode = File.GetUnixFileMode(root);
                return (mode & (UnixFileMode.GroupRead | UnixFileMode.OtherRead)) != 0 ? DataFolderNotPrivateSentence : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    public IAsyncRelayCommand RefreshStorageCommand => _refreshStorageCommand;

    public IAsyncRelayCommand ChooseModelsFolderCommand => _chooseModelsFolderCommand;

    public IRelayCommand UseDataRootForModelsCommand => _useDataRootForModelsCommand;

    public IAsyncRelayCommand ChooseDataRootCommand => _chooseDataRootCommand;

    public Availability ModelsFolderAvailability =>
        DuringRun("Training is running. The models folder can be changed once it finishes.");

    public Availability DataRootAvailability =>
        DuringRun("Training is running. Where work is kept can be changed once it finishes.");

    /// <summary>The data root, or the app data folder before one is chosen.</summary>
    private string ResolveRoot() => _dataRoot.Current?.Root ?? _paths.Root;

    private Task RefreshStorageAsync(CancellationToken cancellationToken) => RefreshFiguresAsync(cancellationToken);

    /// <summary>
    /// Measures the data folder, its drive's free room and the models kept aside, off the UI
    /// thread. Only the newest measurement is published, so a slow one never overwrites a later.
    /// </summary>
    private async Task RefreshFiguresAsync(CancellationToken cancellationToken)
    {
        long generation = Interlocked.Increment(ref _figuresStarted);
        var root = ResolveRoot();
        var measured = Task.Run(() =>
        {
            long? total = Directory.Exists(root) ? _sizeProbe.TotalBytes(root) : 0;
            long? free = _freeSpace.GetAvailableFreeBytes(root);
            long? previous = _superseded?.Bytes();
            return (total, free, previous);
        }, cancellationToken);
        _storageLoad = measured;
        var (total, free, previous) = await measured.ConfigureAwait(true);

        _dispatcher.Post(() =>
        {
            lock (_figuresGate)
            {
                if (generation < _figuresPublished)
                    return;
                _figuresPublished = generation;
            }
            _storage = new StorageSummary(root, total, free);
            PreviousModelsBytes = previous;
            _dataFolderNotPrivateAtLastSummary = DataFolderNotPrivate;
            _dataFolderNotPrivateHandedOut = _dataFolderNotPrivateAtLastSummary;
            OnPropertyChanged(nameof(StorageRoot));
            OnPropertyChanged(nameof(StorageUsedText));
            OnPropertyChanged(nameof(StorageFreeText));
            OnPropertyChanged(nameof(ModelsFolder));
            OnPropertyChanged(nameof(ModelsAreElsewhere));
            OnPropertyChanged(nameof(DataFolderNotPrivate));
            _useDataRootForModelsCommand.NotifyCanExecuteChanged();
        });
    }

    private async Task ChooseModelsFolderAsync(CancellationToken cancellationToken)
    {
        if (_modelsLocation is null)
            return;
        if (ModelsFolderAvailability is { IsAvailable: false, Reason: { } refused })
        {
            Refuse(refused);
            return;
        }

        var result = await _modelsLocation.ChooseAsync(cancellationToken).ConfigureAwait(true);
        // Cancelling the picker changes nothing.
        if (result is null)
            return;
        ModelsFolderRefusal = result.Accepted ? null : result.Refusal;
        await RefreshFiguresAsync(cancellationToken).ConfigureAwait(true);
    }

    private void UseDataRootForModels()
    {
        if (_modelsLocation is null)
            return;
        var result = _modelsLocation.UseDataRoot();
        ModelsFolderRefusal = result.Accepted ? null : result.Refusal;
        _ = RefreshFiguresAsync(CancellationToken.None);
    }

    /// <summary>
    /// Picks a folder for the work, refuses one the location does not accept in its own words,
    /// asks before moving, then moves and measures again.
    /// </summary>
    private async Task ChooseDataRootAsync(CancellationToken cancellationToken)
    {
        if (_dataRootLocation is null)
            return;
        if (DataRootChangeAvailability is { IsAvailable: false, Reason: { } refused })
        {
            Refuse(refused);
            return;
        }

        var folder = await _dataRootLocation.PickAsync(cancellationToken).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(folder))
            return;

        var preview = _dataRootLocation.Preview(folder);
        if (!preview.Accepted)
        {
            DataRootRefusal = preview.Refusal;
            return;
        }

        var from = ResolveRoot();
        bool move = _dataRootMoveConfirmation is not null
            ? await _dataRootMoveConfirmation.ConfirmAsync(from, preview.Root, cancellationToken).ConfigureAwait(true)
            : await AskToMoveDataRootAsync(from, preview.Root).ConfigureAwait(true);
        if (!move)
            return;

        var result = _dataRootLocation.Choose(folder);
        DataRootRefusal = result.Accepted ? null : result.Refusal;
        await RefreshFiguresAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Asks through the notice box; with none, the move goes ahead as chosen.</summary>
    private Task<bool> AskToMoveDataRootAsync(string from, string to)
    {
        if (_notice is null)
            return Task.FromResult(true);
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _notice.Show(Notice.Decision(
            MoveDataRootAskHeading,
            string.Format(CultureInfo.InvariantCulture,
                "New work will be kept in {0} instead of {1}. What is already in {1} stays there.", to, from),
            MoveDataRootAnswer,
            () => answer.TrySetResult(true),
            KeepDataRootAnswer,
            () => answer.TrySetResult(false)));
        return answer.Task;
    }

    // -- Removal ----------------------------------------------------------------

    public IAsyncRelayCommand RemoveModelsCommand => _removeModelsCommand;

    public IAsyncRelayCommand RemoveRuntimeCommand => _removeRuntimeCommand;

    public Availability RemovalAvailability =>
        DuringRun("Training is running. Nothing can be removed until it finishes.");

    /// <summary>What the last removal did, or why it did nothing.</summary>
    public string? RemovalOutcome
    {
        get => _removalOutcome;
        private set => SetProperty(ref _removalOutcome, value);
    }

    /// <summary>Measures what the scope would take away and asks before removing it.</summary>
    private async Task AskToRemoveAsync(ReclaimScope scope, CancellationToken cancellationToken)
    {
        if (RemovalAvailability is { IsAvailable: false, Reason: { } refused })
        {
            Refuse(refused);
            return;
        }
        if (_reclaim is null)
        {
            _dispatcher.Post(() => RemovalOutcome = "Calletec cannot remove anything from this screen.");
            return;
        }

        ReclaimPlan plan;
        using (var hold = TryEnterMaintenance(changes: false))
        {
            if (hold is null)
            {
                Refuse("Something else is running here. This can be done once it finishes.");
                return;
            }
            using var activity = _activity.Begin("Measuring what is on disk.");
            _dispatcher.Post(() =>
            {
                FailureNotice = null;
                RemovalOutcome = null;
                ClosePrompt();
            });
            plan = await Task.Run(() => _reclaim.Plan(scope), cancellationToken).ConfigureAwait(true);
        }

        if (plan.IsRefused)
        {
            _dispatcher.Post(() => RemovalOutcome = plan.Refusal);
            return;
        }
        if (plan.IsEmpty)
        {
            _dispatcher.Post(() => RemovalOutcome = scope == ReclaimScope.Models
                ? "There are no models here to remove."
                : "There are no tools here to remove.");
            return;
        }

        var question = string.Format(CultureInfo.InvariantCulture,
            scope == ReclaimScope.Models
                ? "This removes the models, {0}. Training and rendering here need them again before they can run; Fetch models brings them back."
                : "This removes the tools Calletec installed, {0}. Repair puts them back; it takes several minutes.",
            ByteSize.Describe(plan.Bytes));
        _dispatcher.Post(() =>
        {
            _pendingPlan = plan;
            ShowPrompt(scope == ReclaimScope.Models ? SettingsPrompt.RemoveModels : SettingsPrompt.RemoveRuntime, question);
        });
    }

    private async Task RemoveConfirmedAsync(CancellationToken cancellationToken)
    {
        var plan = _pendingPlan;
        _dispatcher.Post(ClosePrompt);
        if (plan is null || _reclaim is null)
            return;
        if (RemovalAvailability is { IsAvailable: false, Reason: { } refused })
        {
            Refuse(refused);
            return;
        }

        using (var hold = TryEnterMaintenance(changes: true))
        {
            if (hold is null)
            {
                Refuse("Something else is running here. This can be done once it finishes.");
                return;
            }
            using var activity = _activity.Begin(plan.Scope == ReclaimScope.Models ? "Removing the models." : "Removing the tools.");
            _dispatcher.Post(() =>
            {
                TechnicalLines.Clear();
                Record.Clear();
            });
            var technical = new DispatchedProgress(line => _dispatcher.Post(() => AppendTechnical(line)));
            var outcome = await _reclaim.RemoveAsync(plan, technical, cancellationToken).ConfigureAwait(true);
            _dispatcher.Post(() =>
            {
                _pendingPlan = null;
                FailureNotice = outcome.Succeeded ? null : "That did not complete:";
                RemovalOutcome = string.Join(' ', outcome.Lines.Where(line => !string.IsNullOrWhiteSpace(line)));
                foreach (var line in outcome.TechnicalLines)
                {
                    AppendTechnical(line);
                }
                WriteRecord();
            });
        }
        await RefreshFiguresAsync(cancellationToken).ConfigureAwait(true);
    }

    // -- The open prompt ----------------------------------------------------------

    public SettingsPrompt OpenPrompt => _openPrompt;

    public bool IsPromptOpen => _openPrompt != SettingsPrompt.None;

    public string? PromptText => _promptText;

    public IAsyncRelayCommand ConfirmPromptCommand => _confirmPromptCommand;

    public IRelayCommand CancelPromptCommand => _cancelPromptCommand;

    private void ShowPrompt(SettingsPrompt prompt, string text)
    {
        _openPrompt = prompt;
        _promptText = text;
        AnnouncePrompt();
    }

    private void ClosePrompt()
    {
        if (_openPrompt == SettingsPrompt.None && _promptText is null)
            return;
        _openPrompt = SettingsPrompt.None;
        _promptText = null;
        AnnouncePrompt();
    }

    private void AnnouncePrompt()
    {
        OnPropertyChanged(nameof(OpenPrompt));
        OnPropertyChanged(nameof(IsPromptOpen));
        OnPropertyChanged(nameof(PromptText));
        OnPropertyChanged(nameof(IsModelsPromptOpen));
        _confirmPromptCommand.NotifyCanExecuteChanged();
    }

    // -- The run gate -------------------------------------------------------------

    /// <summary>Withholds with <paramref name="reason"/> while a training holds the machine.</summary>
    private Availability DuringRun(string reason) =>
        IsTrainingRunning || _work?.IsRunInProgress == true
            ? Availability.Withheld(reason)
            : Availability.Available;

    private void OnDraftChanged(object? sender, EventArgs e) => _dispatcher.Post(() =>
    {
        OnPropertyChanged(nameof(MaintenanceAvailability));
        foreach (var command in _runGatedCommands)
        {
            command.NotifyCanExecuteChanged();
        }
    });

    // -- Machine setup --------------------------------------------------------------

    public IAsyncRelayCommand ResetMachineSetupCommand => _resetMachineSetupCommand;

    public Availability ResetMachineSetupAvailability => IsMaintenanceRunning
        ? Availability.Withheld("Something else is running here. This can be done once it finishes.")
        : _computeIntent is null
            ? Availability.Withheld("This copy of Calletec keeps no answer to reset.")
            : DuringRun("Training is running. Where work runs can be reset once it finishes.");

    /// <summary>Whether the last machine-setup answer could not be carried to the model downloads.</summary>
    public string? MachineSetupApplyNote => _machineSetupApplyFailed ? DownloadsNotUpdatedSentence : null;

    /// <summary>
    /// Stores the answer and carries it to the model downloads. A cloud answer that needs a
    /// sign-in is held until the sign-in completes; a null answer changes nothing.
    /// </summary>
    private void ApplyMachineSetupChoice(MachineSetupChoiceKind? chosen)
    {
        if (chosen is not { } kind || _computeIntent is null)
            return;

        if (kind is MachineSetupChoiceKind.CloudOnly or MachineSetupChoiceKind.Both
            && (CloudAnswers.NeedsSignIn || !CloudAnswers.AvailabilityRead))
        {
            _heldForSignIn = kind;
            return;
        }

        _heldForSignIn = null;
        var intent = MachineSetupChoices.ToComputeIntent(kind);
        if (intent == _computeIntent.Current)
            return;
        try
        {
            _computeIntent.Save(intent);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Refuse(ChangeNotSavedSentence);
            return;
        }

        _machineSetupApplyFailed = ApplyStoredIntentToDownloads is { } apply && !apply(intent);
        OnPropertyChanged(nameof(MachineSetupApplyNote));
    }

    private Task AskToResetMachineSetupAsync(CancellationToken cancellationToken)
    {
        if (ResetMachineSetupAvailability is { IsAvailable: false, Reason: { } refused })
        {
            Refuse(refused);
            return Task.CompletedTask;
        }
        _dispatcher.Post(() => ShowPrompt(SettingsPrompt.ResetMachineSetup,
            "Calletec forgets where work runs and asks again the next time it is needed. Nothing already downloaded is removed."));
        return Task.CompletedTask;
    }

    private Task ResetMachineSetupConfirmedAsync(CancellationToken cancellationToken)
    {
        _dispatcher.Post(ClosePrompt);
        if (_computeIntent is null)
            return Task.CompletedTask;
        try
        {
            _computeIntent.Save(ComputeIntent.Unanswered);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Refuse(ChangeNotSavedSentence);
            return Task.CompletedTask;
        }
        _dispatcher.Post(() =>
        {
            _heldForSignIn = null;
            _machineSetupApplyFailed = false;
            OnPropertyChanged(nameof(MachineSetupApplyNote));
            NotifyMachineSetupChoiceChanged();
        });
        return Task.CompletedTask;
    }

    // -- The training tools ---------------------------------------------------------

    private static bool IsTrainingTools(NamedToolsGap gap) =>
        gap.Kind != NamedToolsGapKind.MissingModel && gap.Component == RuntimeComponent.Training;

    /// <summary>The training tools not yet on this computer for the answer; none when the training runs elsewhere.</summary>
    private IReadOnlyList<RuntimeComponent> MissingToolsFor(ComputeIntent intent)
    {
        if (intent == ComputeIntent.RentedGpu || _runtimeResolver is null)
            return [];
        try
        {
            var resolver = _runtimeResolver();
            return [.. TrainingTools.Where(component =>
            {
                var environment = resolver.Resolve(component);
                return !environment.IsDevMode && !File.Exists(environment.InterpreterPath);
            })];
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Asks before installing the training tools the answer needs, then installs them as a scoped repair.</summary>
    private void AskToInstallTrainingTools(ComputeIntent intent)
    {
        _trainingToolsFor = intent;
        if (_notice is null)
            return;
        _notice.Show(Notice.Decision(
            InstallTrainingToolsHeading,
            DradeDor.Sections.Settings.NamedToolsGap.TrainingToolsNotInstalled.ScopedRepairNote,
            InstallTrainingToolsAnswer,
            () => _scopedRepairCommand.Execute(null),
            NotNowAnswer));
    }

    /// <summary>Stops a tools update check that is running and waits for it to end.</summary>
    private async Task StopToolsUpdateCheckAsync()
    {
        Action? cancel;
        Task check;
        lock (_toolsCheckGate)
        {
            cancel = _cancelToolsCheck;
            _cancelToolsCheck = null;
            check = _toolsCheck;
        }
        cancel?.Invoke();
        try
        {
            await check.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
    }

    // -- Model improvements ---------------------------------------------------------

    private ImprovementsKind ImprovementsKindNow => _improvements?.View.Kind ?? ImprovementsKind.Off;

    public IRelayCommand? PauseImprovementsCommand => _pauseImprovementsCommand;

    public IRelayCommand? ResumeImprovementsCommand => _resumeImprovementsCommand;

    public IRelayCommand? DownloadImprovementNowCommand => _downloadImprovementNowCommand;

    public IAsyncRelayCommand? UpdateCalletecCommand => _updateCalletecCommand;

    private void ConnectImprovements(ModelImprovements? improvements)
    {
        _improvements = improvements!;
        if (improvements is null)
            return;
        improvements.Changed += OnImprovementsChanged;
        _pauseImprovementsCommand = new RelayCommand(improvements.Pause,
            () => ImprovementsKindNow is ImprovementsKind.Downloading);
        _resumeImprovementsCommand = new RelayCommand(improvements.Resume,
            () => ImprovementsKindNow is ImprovementsKind.Paused or ImprovementsKind.DidNotFinish);
        _downloadImprovementNowCommand = new RelayCommand(improvements.DownloadNow,
            () => ImprovementsKindNow is ImprovementsKind.AskBeforeLargeDownload or ImprovementsKind.WaitingForWork);
        _updateCalletecCommand = new AsyncRelayCommand(improvements.UpdateCalletecAsync,
            () => improvements.CanUpdateCalletec);
    }

    private void DisconnectImprovements()
    {
        if (_improvements is not null)
            _improvements.Changed -= OnImprovementsChanged;
    }

    private void OnImprovementsChanged(object? sender, EventArgs e) => _dispatcher.Post(() =>
    {
        OnPropertyChanged(nameof(ShowsImprovements));
        OnPropertyChanged(nameof(ImprovementsOn));
        OnPropertyChanged(nameof(ImprovementsLine));
        OnPropertyChanged(nameof(ShowsImprovementsLine));
        OnPropertyChanged(nameof(ImprovementsShowsBar));
        OnPropertyChanged(nameof(ImprovementsPercent));
        _pauseImprovementsCommand?.NotifyCanExecuteChanged();
        _resumeImprovementsCommand?.NotifyCanExecuteChanged();
        _downloadImprovementNowCommand?.NotifyCanExecuteChanged();
        _updateCalletecCommand?.NotifyCanExecuteChanged();
    });

    // -- E-mail notifications -------------------------------------------------------

    private bool _emailSignInOpen;
    private RelayCommand? _emailSignInCommand;
    private RelayCommand? _cancelEmailSignInCommand;
    private RelayCommand? _forgetEmailAddressCommand;

    private void ConnectEmail(EmailNotifications? email)
    {
        _email = email!;
        if (email is null)
            return;
        email.PropertyChanged += OnEmailChanged;
        _ = email.ProbeAsync();
    }

    private void DisconnectEmail()
    {
        if (_email is not null)
            _email.PropertyChanged -= OnEmailChanged;
        _email?.Dispose();
    }

    /// <summary>Whether the e-mail block is shown: the cloud is configured and still knows this build.</summary>
    public bool ShowsEmailNotifications => _email?.IsOffered == true;

    /// <summary>The line under the e-mail switch, by whether the person is signed in.</summary>
    public string EmailNotificationsSummary => _email?.IsSignedIn == true
        ? EmailNotificationsCopy.SettingsCaption
        : EmailNotificationsCopy.SignInFirst;

    /// <summary>Whether the sign-in e-mail needs can be opened from here.</summary>
    public bool EmailSignInAvailable =>
        ShowsEmailNotifications && _email!.IsSignedIn == false && CloudSignIn is not null && !_emailSignInOpen;

    /// <summary>Whether the sign-in strip opened for e-mail stands open.</summary>
    public bool EmailSignInLinkSent => _emailSignInOpen && _email?.IsSignedIn != true;

    public IRelayCommand EmailSignInCommand => _emailSignInCommand ??= new RelayCommand(
        () => { _emailSignInOpen = true; RaiseEmail(); },
        () => EmailSignInAvailable);

    public IRelayCommand CancelEmailSignInCommand => _cancelEmailSignInCommand ??= new RelayCommand(
        () => { _emailSignInOpen = false; CloudSignIn?.Cancel(); RaiseEmail(); },
        () => EmailSignInLinkSent);

    /// <summary>
    /// The e-mail switch: on while mail is on or waits for a sign-in. Turning it on checks the
    /// address with the cloud, opening the sign-in when one is needed; turning it off keeps the
    /// address and the choices.
    /// </summary>
    public bool EmailNotificationsEnabled
    {
        get => _email is { } email && (email.IsOn || email.IsWaitingForSignIn);
        set
        {
            if (_email is null || value == EmailNotificationsEnabled)
                return;
            if (value)
            {
                _ = TurnOnEmailAsync();
                return;
            }
            _emailSignInOpen = false;
            _email.TurnOff();
            RaiseEmail();
        }
    }

    private async Task TurnOnEmailAsync()
    {
        var answer = await _email.TurnOnAsync().ConfigureAwait(true);
        if (answer == EmailTurnOnAnswer.NeedsSignIn && CloudSignIn is not null)
            _emailSignInOpen = true;
        else if (answer == EmailTurnOnAnswer.On)
            _emailSignInOpen = false;
        _dispatcher.Post(RaiseEmail);
    }

    public bool ShowEmailNotificationChoices => _email?.IsOn == true;

    public string EmailRecipientText => EmailNotificationsCopy.GoesTo(_email?.MaskedAddress);

    public bool HasEmailRecipient => _email?.WillSend == true;

    public bool EmailNotifySetup
    {
        get => _email?.Current.Setup == true;
        set => _email?.ChooseSetupMail(value);
    }

    public bool EmailNotifyModels
    {
        get => _email?.Current.Models == true;
        set => _email?.ChooseModelsMail(value);
    }

    public bool EmailNotifyTraining
    {
        get => _email?.Current.Training == true;
        set => _email?.ChooseTrainingMail(value);
    }

    /// <summary>Whether an address is kept to forget.</summary>
    public bool EmailConfigured => _email?.Current.Address is not null;

    public IRelayCommand ForgetEmailAddressCommand => _forgetEmailAddressCommand ??= new RelayCommand(
        () => _email?.ForgetAddress(),
        () => EmailConfigured);

    private void OnEmailChanged(object? sender, PropertyChangedEventArgs e) => _dispatcher.Post(RaiseEmail);

    private void RaiseEmail()
    {
        OnPropertyChanged(nameof(ShowsEmailNotifications));
        OnPropertyChanged(nameof(EmailNotificationsSummary));
        OnPropertyChanged(nameof(EmailSignInAvailable));
        OnPropertyChanged(nameof(EmailSignInLinkSent));
        OnPropertyChanged(nameof(EmailNotificationsEnabled));
        OnPropertyChanged(nameof(ShowEmailNotificationChoices));
        OnPropertyChanged(nameof(EmailRecipientText));
        OnPropertyChanged(nameof(HasEmailRecipient));
        OnPropertyChanged(nameof(EmailNotifySetup));
        OnPropertyChanged(nameof(EmailNotifyModels));
        OnPropertyChanged(nameof(EmailNotifyTraining));
        OnPropertyChanged(nameof(EmailConfigured));
        _emailSignInCommand?.NotifyCanExecuteChanged();
        _cancelEmailSignInCommand?.NotifyCanExecuteChanged();
        _forgetEmailAddressCommand?.NotifyCanExecuteChanged();
    }

    // -- The maintenance hold and the repair's entry -----------------------------------

    /// <summary>
    /// The maintenance hold taken by TryEnterMaintenance: disposing it ends the tracked work item,
    /// if one was taken, and releases the hold once.
    /// </summary>
    private sealed class MaintenanceHold(SettingsViewModel owner, IDisposable? work) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0)
                return;
            work?.Dispose();
            owner.ReleaseMaintenance();
        }
    }

    private sealed partial class RepairEntry
    {
        private readonly EffortLedgerViewModel _ledger;
        private readonly IDisposable _tracking;

        private RepairEntry(EffortLedgerViewModel ledger, IDisposable tracking)
        {
            _ledger = ledger;
            _tracking = tracking;
        }

        /// <summary>Puts the repair in the work bar as one stage under its title, stoppable from there.</summary>
        public static RepairEntry Enter(IWorkInProgress work, TimeProvider clock, Action stop, string title)
        {
            var ledger = new EffortLedgerViewModel(clock);
            ledger.Show([title]);
            ledger.Advance(0, clock.GetUtcNow());
            ledger.StartedAt = clock.GetUtcNow();
            var tracking = work.Track(WorkKind.Maintenance, ledger, SettingsPlace, stop, RepairWorkName);
            return new RepairEntry(ledger, tracking);
        }
    }

    /// <summary>Hands each line to an action, on whatever thread reports it.</summary>
    private sealed class DispatchedProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }

    /// <summary>Hands each live update to an action, on whatever thread reports it.</summary>
    private sealed class DispatchedDetailProgress(Action<MaintenanceLiveProgress> report) : IProgress<MaintenanceLiveProgress>
    {
        public void Report(MaintenanceLiveProgress value) => report(value);
    }
}
