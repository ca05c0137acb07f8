/*
 * Runs the settings screen's maintenance work: a full repair, a repair scoped to one named gap,
 * model fetches, removing or restoring previously kept models, crash-report consent and the
 * improvements opt-in. The Ask methods check availability first and then show a prompt or notice,
 * and the confirmed branch does the work. That work either takes the maintenance hold or sets the
 * repair flag, runs through RunMaintenanceAsync and then refreshes the figures. Two flags are
 * shared by every path: _repairRunning, which blocks a second repair, and the interlocked
 * _maintenanceHeld, which blocks overlapping maintenance. Property changes and screen state are
 * posted through _dispatcher, so work that finishes on another thread still updates the screen in
 * one place.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.Diagnostics;
using DradeDor.FirstRun;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Platform;
using Calletec.Telemetry;

namespace DradeDor.Sections.Settings;

public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    public IAsyncRelayCommand FetchOptionalModelsCommand => _fetchOptionalModelsCommand;

    /// <summary>
    /// Every command here has its CanExecute raised again by AnnounceHold whenever the maintenance
    /// hold is taken or released.
    /// </summary>
    internal IReadOnlyList<IAsyncRelayCommand> AllCommands => _allCommands;

    /// <summary>
    /// These commands are raised again when a training run starts or ends, when the work
    /// coordinator's Working changes, and when the entitlements change.
    /// </summary>
    internal IReadOnlyList<IAsyncRelayCommand> RunGatedCommands => _runGatedCommands;

    /// <summary>
    /// Refuses for the availability reason first and for running maintenance second; otherwise it
    /// only shows a decision, and the repair starts when the user picks the answer. With no notice
    /// host, nothing is shown and no repair starts.
    /// </summary>
    private Task AskToRepairAsync(CancellationToken cancellationToken)
    {
        if (MaintenanceAvailability is { IsAvailable: false, Reason: { } reason })
        {
            Refuse(reason);
            return Task.CompletedTask;
        }
        if (IsMaintenanceRunning)
        {
            Refuse("Something else is running here. This can be done once it finishes.");
            return Task.CompletedTask;
        }

        _notice?.Show(Notice.Decision(RepairAskHeading, RepairAskBody, RepairAnswer, () => _repairCommand.Execute(null), RepairWayOut));
        return Task.CompletedTask;
    }

    private async Task RepairAsync(CancellationToken cancellationToken)
    {
        // Checks the shared repair flag, so a full repair cannot start while a scoped one runs,
        // and the reverse.
        if (RefusedWhileARepairRuns())
        {
            return;
        }

        // The models.update entitlement is read once, before the run, so the whole repair works
        // from one decision.
        var updates = Entitlement("models.update");
        RepairRunning(true);
        try
        {
            await RunMaintenanceAsync(
                (live, technical, detail) => RepairEverythingAsync(live, technical, detail, updates, cancellationToken),
                RepairingCalletec, reportsLive: true, cancellationToken, fromNamedGap: false, closesExamineToolsGap: true).ConfigureAwait(true);
            // This refresh is not tied to the repair's token, so stopping the repair does not also
            // cancel the refresh of the figures.
            await RefreshFiguresAsync(CancellationToken.None).ConfigureAwait(true);
        }
        finally
        {
            // Runs on success, failure or cancellation, so the flag and the restart bar's entry
            // never outlive the repair.
            RepairRunning(false);
        }
    }

    private async Task ScopedRepairAsync(CancellationToken cancellationToken)
    {
        // The gap is copied into a local, so the repair keeps working on the gap it started with
        // even if _namedToolsGap changes meanwhile.
        if (_namedToolsGap is not { } gap || RefusedWhileARepairRuns())
        {
            return;
        }

        var updates = Entitlement("models.update");
        // Kept for ReturnFromRepair, which sends the Run page back to the gap that was repaired.
        _repairedGap = gap;
        _scopedRepairRunning = true;
        RepairRunning(true);
        try
        {
            // The title depends on whether the gap concerns training tools, and only an incomplete
            // examine-tools gap is marked as closing that gap.
            await RunMaintenanceAsync(
                (live, technical, detail) => ScopedFixAsync(gap, live, technical, detail, updates, cancellationToken),
                IsTrainingTools(gap) ? InstallingTrainingTools : FixingNamedGap,
                reportsLive: true,
                cancellationToken,
                fromNamedGap: true,
                closesExamineToolsGap: ClosesPhotographToolsExamine(gap)).ConfigureAwait(true);
            await RefreshFiguresAsync(CancellationToken.None).ConfigureAwait(true);
        }
        finally
        {
            // Cleared on every outcome, just like the shared repair flag.
            _scopedRepairRunning = false;
            RepairRunning(false);
        }
    }

    /// <summary>True while a repair is running, so the screen can offer to stop it.</summary>
    public bool IsRepairRunning => _repairRunning;

    /// <summary>Stops the running repair, with the prompt whose other answer is no.</summary>
    public IRelayCommand StopRepairCommand => _stopRepairCommand ??= new RelayCommand(AskToStopRepair, () => IsRepairRunning);

    private void AskToStopRepair()
    {
        // Does nothing once the repair has ended, so a late click on the stop command is ignored.
        if (!_repairRunning)
        {
            return;
        }

        // Without a notice host there is nobody to ask, so the repair is stopped straight away.
        if (_notice is null)
        {
            StopRepair();
            return;
        }
        _notice.Show(Notice.Decision(StopRepairAskHeading, StopRepairAskBody, StopRepairAnswer, StopRepair, KeepRepairingAnswer));
    }

    /// <summary>Cancels the full repair and the scoped repair. Does nothing while no repair runs.</summary>
    internal void StopRepair()
    {
        if (!_repairRunning)
        {
            return;
        }

        // Both commands are cancelled because the shared flag does not record which of the two
        // repairs started.
        _repairCommand.Cancel();
        _scopedRepairCommand.Cancel();
    }

    private void RepairRunning(bool running)
    {
        // The flag is set before the bar entry is made, so the rest of the screen sees the repair
        // as running as soon as it has a title.
        _repairRunning = running;
        if (running)
        {
            _runningRepairTitle = null;
            _runningRepairTitle = RepairingRowTitle;
            EnterTheRepair();
        }
        else
        {
            _runningRepairTitle = null;
            TakeOutTheRepair();
        }
        // Posted through the dispatcher, so IsRepairRunning, the row title and the stop command's
        // CanExecute are all raised on the dispatcher's thread together.
        _dispatcher.Post(() =>
        {
            OnPropertyChanged(nameof(IsRepairRunning));
            OnPropertyChanged(nameof(RepairingRowTitle));
            _stopRepairCommand?.NotifyCanExecuteChanged();
        });
    }

    /// <summary>Refused while a repair runs, whether or not it was this ViewModel that started it.</summary>
    private bool RefusedWhileARepairRuns()
    {
        if (!_repairRunning)
        {
            return false;
        }

        Refuse("Something else is running here. This can be done once it finishes.");
        return true;
    }

    /// <summary>Shows the repair in the restart bar while it runs.</summary>
    private void EnterTheRepair()
    {
        // With no work coordinator nothing is shown; if an entry already exists it is kept, so
        // entering twice does not make a second bar entry.
        if (_work is null || _repairEntry != null)
        {
            return;
        }
        // StopRepair is handed to the entry, so the bar can stop the repair by the same route as
        // the screen.
        _repairEntry = RepairEntry.Enter(_work, _timeProvider, StopRepair, RepairingRowTitle);
    }

    /// <summary>Ends the bar's entry. Whoever takes the entry out owns its disposal, so it goes once rather than twice.</summary>
    private void TakeOutTheRepair()
    {
        // Exchange hands the entry to exactly one caller, so two callers taking it out together
        // cannot both dispose it.
        Interlocked.Exchange(ref _repairEntry, null)?.Dispose();
    }

    /// <summary>Moves the bar with the maintenance panel's determinate progress, and leaves it indeterminate otherwise.</summary>
    private void FollowTheRepair()
    {
        var panel = MaintenanceProgress;
        // The entry is read once with a volatile read, since another thread may take it out at the
        // same time.
        var entry = Volatile.Read(ref _repairEntry);
        if (entry is null)
        {
            return;
        }
        // For example, a visible panel that shows a determinate bar at 40 moves the entry to 40; a
        // hidden panel, no bar or indeterminate progress passes null, and the entry is left
        // indeterminate.
        entry.Follow(panel.IsVisible && panel.ShowBar && !panel.IsIndeterminate ? panel.Percent : null);
    }

    /// <summary>
    /// Runs in this order: verify the runtime, repair it, verify it again, then verify the models
    /// and fetch them only if that check fails. The result succeeds only when the repair, the
    /// second check and any fetch all succeed.
    /// </summary>
    private async Task<MaintenanceReport> RepairEverythingAsync(
        IProgress<string> live,
        IProgress<string> technical,
        IProgress<MaintenanceLiveProgress> detail,
        Availability updates,
        CancellationToken cancellationToken)
    {
        var lines = new List<string>();
        var technicalLines = new List<string>();

        var report = await _maintenance!.VerifyRuntimeAsync(cancellationToken).ConfigureAwait(false);
        // From the first check only the technical lines are kept; its user lines are not added to
        // what the user sees.
        technicalLines.AddRange(report.TechnicalLines);
        var repaired = await _maintenance.RepairRuntimeAsync(live, technical, detail, cancellationToken).ConfigureAwait(false);
        lines.AddRange(repaired.Lines);

        // The second check is the one that says whether the repair worked.
        var succeeded = repaired.Succeeded;
        var recheck = await _maintenance.VerifyRuntimeAsync(cancellationToken).ConfigureAwait(false);
        lines.AddRange(recheck.Lines);
        technicalLines.AddRange(recheck.TechnicalLines);
        // For example, a repair that reports success while the second check fails makes the whole
        // result fail.
        succeeded = succeeded && recheck.Succeeded;

        var verified = await _maintenance.VerifyModelsAsync(cancellationToken).ConfigureAwait(false);
        lines.AddRange(verified.Lines);
        technicalLines.AddRange(verified.TechnicalLines);
        if (!verified.Succeeded)
        {
            // While training runs no fetch is tried, and the result fails with the training reason
            // even when the runtime is now sound.
            if (DuringRun("Training is running. A model can be replaced once it finishes.") is { IsAvailable: false, Reason: { } training })
            {
                lines.Add(training);
                return new(false, lines) { TechnicalLines = technicalLines };
            }

            // The fourth argument is true when the models.update entitlement is refused.
            var fetched = await _maintenance.FetchModelsAsync(live, technical, detail, !updates.IsAvailable, cancellationToken).ConfigureAwait(false);
            lines.AddRange(fetched.Lines);
            // When the fetch kept older models and the entitlement gave a reason, that reason is
            // added, so the user sees why the newer ones did not arrive.
            if (fetched.KeptOlder > 0 && updates.Reason is { } refused)
            {
                lines.Add(refused);
            }
            succeeded = succeeded && fetched.Succeeded;
        }

        // When the models verified, the result rests on the runtime alone.
        return new(succeeded, lines) { TechnicalLines = technicalLines };
    }

    /// <summary>True for the named gap of incomplete photograph tools, whose repair also settles the start-up guard.</summary>
    private static bool ClosesPhotographToolsExamine(NamedToolsGap gap)
        => gap.Component == Calletec.Runtime.Manifest.RuntimeComponent.Backend && gap.Kind == NamedToolsGapKind.IncompleteTools;

    /// <summary>
    /// Wraps an action that takes no progress reporters: the three reporters are ignored, nothing
    /// is reported live, and the run neither comes from a named gap nor closes the examine-tools
    /// gap.
    /// </summary>
    private Task RunMaintenanceAsync(Func<CancellationToken, Task<MaintenanceReport>> action, string what, CancellationToken cancellationToken)
        => RunMaintenanceAsync(
            (_, _, _) => action(cancellationToken),
            what,
            false,
            cancellationToken,
            false,
            false);

    /// <summary>Goes back to where the repair was taken from: the scene, or the Run page with the gap that was repaired.</summary>
    private void ReturnFromRepair()
    {
        // Both a return target and a recorded origin are needed; without either the screen stays
        // where it is.
        if (_repairReturn is null || _namedToolsGapOrigin is null)
        {
            return;
        }
        if (_namedToolsGapOrigin == NamedToolsGapOrigin.Scene)
        {
            _repairReturn.ReturnToScene();
        }
        else
        {
            // Every origin other than Scene goes back to the Run page with the gap recorded when
            // the scoped repair started.
            _repairReturn.ReturnToRun(_repairedGap);
        }
        // The gap is cleared after returning, so the screen no longer offers a repair for it.
        ClearNamedToolsGap();
    }

    /// <summary>Writes the kept lines to the repair record and shows where it went. Nothing is written when there were none.</summary>
    private void WriteRecord()
    {
        if (TechnicalLines.Count > 0)
        {
            // The lines are copied into a new array under the maintenance name, and Record.Path
            // becomes whatever the write returns, which is null when there is no technical record.
            Record.Path = _technicalRecord?.Write("maintenance", [.. TechnicalLines]);
        }
    }

    /// <summary>
    /// Adds a line to the maintenance log, keeping only the most recent ones.
    /// </summary>
    private void Append(string line)
    {
        MaintenanceLines.Add(line);
        // A loop rather than one removal, so any overflow is trimmed from the front; one line over
        // the limit removes exactly the oldest line.
        while (MaintenanceLines.Count > MaintenanceLineLimit)
        {
            MaintenanceLines.RemoveAt(0);
        }
        // Raised because the log can go from empty to non-empty here.
        OnPropertyChanged(nameof(ShowsMaintenanceLog));
    }

    private void AppendTechnical(string line)
    {
        TechnicalLines.Add(line);
        // Trimmed the same way as the maintenance log, but nothing is raised, since no property
        // tracks these lines.
        while (TechnicalLines.Count > TechnicalLineLimit)
        {
            TechnicalLines.RemoveAt(0);
        }
    }

    /// <summary>
    /// Every value that depends on training or running work is raised again in one dispatcher post,
    /// together with the run-gated commands and the three folder commands.
    /// </summary>
    private void OnRunInFlightChanged(object? sender, EventArgs e) => _dispatcher.Post(() =>
    {
        OnPropertyChanged(nameof(IsTrainingRunning));
        OnPropertyChanged(nameof(RunGateNotice));
        OnPropertyChanged(nameof(MaintenanceAvailability));
        OnPropertyChanged(nameof(RemovalAvailability));
        OnPropertyChanged(nameof(ReplaceAvailability));
        OnPropertyChanged(nameof(ResetMachineSetupAvailability));
        OnPropertyChanged(nameof(DataRootAvailability));
        OnPropertyChanged(nameof(ModelsFolderAvailability));
        foreach (var command in _runGatedCommands)
        {
            command.NotifyCanExecuteChanged();
        }
        _chooseDataRootCommand.NotifyCanExecuteChanged();
        _chooseModelsFolderCommand.NotifyCanExecuteChanged();
        _useDataRootForModelsCommand.NotifyCanExecuteChanged();
        AnnounceHostingerChanged();
    });

    private void OnWorkChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means all properties changed, so it is treated as a change to
        // Working.
        if (e.PropertyName is null or nameof(IWorkInProgress.Working))
        {
            OnRunInFlightChanged(sender, EventArgs.Empty);
        }
    }

    /// <summary>Republishes what the entitlements decide: model replacement, the pass command and the gated commands.</summary>
    private void OnEntitlementsChanged(object? sender, EventArgs e)
    {
        // Raised directly rather than posted, unlike the run and work changes.
        OnPropertyChanged(nameof(ReplaceAvailability));
        OnPropertyChanged(nameof(ShowPassCommand));
        foreach (var command in _runGatedCommands)
        {
            command.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Takes the maintenance hold, or returns null when one is already held.
    /// The check and the take are one interlocked operation, so two callers cannot both take it.</summary>
    private MaintenanceHold? TryEnterMaintenance(bool changes = true)
    {
        // 0 means free and 1 means held; only the caller that swaps 0 for 1 gets a hold.
        if (Interlocked.CompareExchange(ref _maintenanceHeld, 1, 0) != 0)
        {
            return null;
        }
        // No work item is tracked when nothing will change, as with measuring, or when a repair is
        // running. Callers dispose the hold returned here with using.
        var hold = changes && !_repairRunning ? _work?.Track(WorkKind.Maintenance, _activity.Ledger, null, null, SettingsChangeWorkName) : null;
        AnnounceHold();
        return new MaintenanceHold(this, hold);
    }

    /// <summary>Releases it and republishes, so the screen reflects what is held rather than what was asked.</summary>
    private void ReleaseMaintenance()
    {
        // A volatile write, so the release is seen by the next CompareExchange on any thread.
        Volatile.Write(ref _maintenanceHeld, 0);
        AnnounceHold();
    }

    /// <summary>
    /// Publishes the places the held flag is read: what the screen reports as running, and each command's availability.
    /// </summary>
    private void AnnounceHold()
    {
        // Each of these reads the held flag, so they are raised every time the hold is taken or
        // released.
        OnPropertyChanged(nameof(IsMaintenanceRunning));
        OnPropertyChanged(nameof(ShowsMaintenanceLog));
        OnPropertyChanged(nameof(ShowsScopedRepair));
        OnPropertyChanged(nameof(ResetMachineSetupAvailability));
        foreach (var command in _allCommands)
        {
            command.NotifyCanExecuteChanged();
        }
        _scopedRepairCommand.NotifyCanExecuteChanged();
        _useDataRootForModelsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Shows why an operation was refused.</summary>
    private void Refuse(string reason) => _dispatcher.Post(() => FailureNotice = reason);

    public string CrashReportsSaveNote => _crashReportsSaveNote;

    /// <summary>
    /// True for any non-empty note; the setter clears the note before every save attempt.
    /// </summary>
    public bool HasCrashReportsSaveNote => _crashReportsSaveNote.Length > 0;

    public ReadingModeViewModel Reading { get; }

    /// <summary>
    /// False when there is no relaunch service.
    /// </summary>
    public bool CanRestartNow => _relaunch?.CanRelaunch ?? false;

    public static string RestartNowLabel => "Restart now";

    public RelayCommand RestartNowCommand { get; }

    public bool ShowsAdvanced { get; }

    /// <summary>Crash-report consent. A choice that could not be saved is named on screen; a consent that could not be saved is
    /// taken back, while a withdrawal stays in effect.</summary>
    public bool CrashReportsConsent
    {
        get => _crashReportsConsent;
        set
        {
            // Setting the same value does nothing, so nothing is saved and no note changes.
            if (_crashReportsConsent == value)
            {
                return;
            }

            var previous = _crashReportsConsent;
            _crashReportsConsent = value;
            _crashReportsSaveNote = string.Empty;
            // When turning consent on cannot be saved it is taken back; a withdrawal that cannot
            // be saved stays off. Either way the note and the notice are shown.
            if (!RecordCrashReportsConsent(_settingsStore, value))
            {
                _crashReportsSaveNote = CrashReportsNotSavedNote;
                if (value)
                {
                    _crashReportsConsent = previous;
                }
                _notice?.Show(Notice.DeadEnd("That did not go through", ChangeNotSavedSentence));
            }
            // Always raised, so a consent that was taken back returns the switch on screen to off.
            PublishCrashConsent();
        }
    }

    /// <summary>Stores the consent and applies it to the crash gate. A withdrawal takes effect before the store is written;
    /// a consent only once it has been stored.</summary>
    internal static bool RecordCrashReportsConsent(ISettingsStore? store, bool value)
    {
        if (!value)
        {
            // A withdrawal reaches the crash gate before the store is touched, so reports stop
            // even if saving then fails.
            SentryCrashGate.SetRecordedConsent(false);
            SentryCrashGate.Apply(false, SentryCrashGate.ReadDsn(), null);
        }

        // With no store there is nothing to save, and the change counts as saved.
        if (store is not null)
        {
            try
            {
                store.CrashReportsConsent = value;
            }
            catch (Exception)
            {
                // Any exception from the store counts as not saved; a withdrawal already applied
                // stays in effect.
                return false;
            }
        }

        SentryCrashGate.SetRecordedConsent(value);
        if (value)
        {
            // A consent is applied only after it has been stored.
            SentryCrashGate.Apply(true, SentryCrashGate.ReadDsn(), null);
        }
        return true;
    }

    private void PublishCrashConsent()
    {
        OnPropertyChanged(nameof(CrashReportsConsent));
        OnPropertyChanged(nameof(CrashReportsSaveNote));
        OnPropertyChanged(nameof(HasCrashReportsSaveNote));
    }

    public string ModelDownloadsSubtitle
    {
        get
        {
            // Checked in this order: no downloads gives an empty subtitle, then unread copy, then
            // the current progress label, then the checking or unchosen copy.
            if (_modelDownloads is null)
            {
                return string.Empty;
            }
            if (ModelDownloadsUnread)
            {
                return ModelDownloadsUnreadCopy;
            }

            var progress = _modelDownloads.OverallProgressLabel;
            if (progress.Length > 0)
            {
                return progress;
            }
            return _modelDownloads.ShowTransfers ? ModelDownloadsCheckingCopy : ModelDownloadsUnchosenCopy;
        }
    }

    public string? ModelDownloadDifferenceNote =>
        _modelDownloads?.Brings.DownloadDifferenceNote(FirstRunMarkers.Exists(_paths, ".runtime-ready"), ModelDownloadPlan?.Bytes);

    public IAsyncRelayCommand FetchModelsCommand => _fetchModelsCommand;

    public IAsyncRelayCommand RemovePreviousModelsCommand => _removePreviousCommand;

    public IAsyncRelayCommand RestorePreviousModelsCommand => _restorePreviousCommand;

    /// <summary>
    /// Only the three model prompts count; any other open prompt leaves this false.
    /// </summary>
    public bool IsModelsPromptOpen =>
        OpenPrompt is SettingsPrompt.FetchModels or SettingsPrompt.RemovePrevious or SettingsPrompt.RestorePrevious;

    public long? PreviousModelsBytes
    {
        get => _previousModelsBytes;
        private set
        {
            // SetProperty returns true only on a real change, so the dependent properties and
            // commands are raised only then.
            if (SetProperty(ref _previousModelsBytes, value))
            {
                OnPropertyChanged(nameof(HasPreviousModels));
                OnPropertyChanged(nameof(PreviousModelsNote));
                _removePreviousCommand.NotifyCanExecuteChanged();
                _restorePreviousCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Null or zero bytes both give false, because a lifted comparison with null is false.
    /// </summary>
    public bool HasPreviousModels => PreviousModelsBytes > 0;

    /// <summary>
    /// Formatted with the invariant culture and the byte size described; empty when nothing is
    /// kept.
    /// </summary>
    public string PreviousModelsNote => HasPreviousModels
        ? string.Format(CultureInfo.InvariantCulture, ReclaimFormats.PreviousKept, ByteSize.Describe(PreviousModelsBytes))
        : string.Empty;

    public string? ModelsOutcome
    {
        get => _modelsOutcome;
        private set => SetProperty(ref _modelsOutcome, value);
    }

    /// <summary>Refused by the entitlement first, and otherwise while training runs.</summary>
    public Availability ReplaceAvailability
    {
        get
        {
            var entitlement = Entitlement("models.update");
            // The entitlement is checked before training: when it is missing or allows the change,
            // the training check decides.
            if (entitlement is null || entitlement.IsAvailable)
            {
                return DuringRun("Training is running. A model can be replaced once it finishes.");
            }
            return entitlement;
        }
    }

    /// <summary>
    /// Restoring is gated only by a running training, not by the entitlement.
    /// </summary>
    public Availability RestoreAvailability => DuringRun("Training is running. A model can be replaced once it finishes.");

    public IRelayCommand? ShowPassCommand => _entitlements?.ShowPass;

    /// <summary>
    /// Without an entitlements service every feature counts as available.
    /// </summary>
    private Availability Entitlement(string featureId) => _entitlements?.ForFeature(featureId) ?? Availability.Available;

    /// <summary>Measures what a fetch would bring and asks before doing it.</summary>
    private async Task AskToFetchModelsAsync(CancellationToken cancellationToken)
    {
        const string SizesOnlyChecked = "Calletec has checked the size of every model on this machine and not the contents. Fetching checks each one properly and downloads anything that does not match, which can take hours and can replace a model that is already here.";

        if (ReplaceAvailability is { IsAvailable: false, Reason: { } refused })
        {
            Refuse(refused);
            return;
        }

        // The hold is taken without tracking a change, and it is released when this method
        // returns, so the later confirmed fetch takes a hold of its own.
        using var hold = TryEnterMaintenance(changes: false);
        if (hold is null)
        {
            Refuse("Something else is running here. This can be done once it finishes.");
            return;
        }

        using var activity = _activity.Begin("Measuring what is on disk.");
        _dispatcher.Post(() =>
        {
            FailureNotice = null;
            ModelsOutcome = null;
            ClosePrompt();
        });
        // With no previewer or no data root chosen, the outcome line is shown and no prompt
        // follows.
        if (_fetchPreview is null || _dataRoot.Current is null)
        {
            _dispatcher.Post(() => ModelsOutcome = "No data root chosen yet, so there is nothing here to remove.");
            return;
        }

        // The preview runs on the thread pool and then resumes on the captured context.
        var plan = await Task.Run(_fetchPreview.Preview, cancellationToken).ConfigureAwait(true);
        if (plan.NothingToDo)
        {
            _dispatcher.Post(() => ModelsOutcome = "Every model this version of Calletec expects is on this machine.");
            return;
        }

        string question;
        // An empty plan that still has work to do shows only the sizes-only sentence.
        if (plan.IsEmpty)
        {
            question = SizesOnlyChecked;
        }
        else
        {
            // For example, a plan with bytes, Replaces set and two unchecked models gives the size
            // sentence, then the replacement sentence, then the sizes-only sentence.
            question = string.Format(CultureInfo.InvariantCulture, ReclaimFormats.FetchConfirm, ByteSize.Describe(plan.Bytes));
            if (plan.Replaces)
            {
                question += " One model is replaced rather than added, so a likeness made before may render differently; the one you have now is kept until you remove it.";
            }
            if (plan.Unchecked > 0)
            {
                question += " " + SizesOnlyChecked;
            }
        }

        _dispatcher.Post(() => ShowPrompt(SettingsPrompt.FetchModels, question));
    }

    private Task AskToRemovePreviousAsync(CancellationToken cancellationToken)
    {
        // Refuses for the removal reason first; with no kept models it shows an outcome line and
        // no prompt.
        if (RemovalAvailability is { IsAvailable: false, Reason: { } refused })
        {
            Refuse(refused);
            return Task.CompletedTask;
        }
        if (!HasPreviousModels)
        {
            _dispatcher.Post(() => ModelsOutcome = "There was nothing there to remove.");
            return Task.CompletedTask;
        }

        _dispatcher.Post(() => ShowPrompt(
            SettingsPrompt.RemovePrevious,
            string.Format(CultureInfo.InvariantCulture, ReclaimFormats.PreviousRemoveConfirm, ByteSize.Describe(PreviousModelsBytes))));
        return Task.CompletedTask;
    }

    private Task AskToRestorePreviousAsync(CancellationToken cancellationToken)
    {
        // Gated the same way as removal, but by restore availability, and the prompt text here is
        // fixed.
        if (RestoreAvailability is { IsAvailable: false, Reason: { } refused })
        {
            Refuse(refused);
            return Task.CompletedTask;
        }
        if (!HasPreviousModels)
        {
            _dispatcher.Post(() => ModelsOutcome = "There was nothing there to remove.");
            return Task.CompletedTask;
        }

        _dispatcher.Post(() => ShowPrompt(
            SettingsPrompt.RestorePrevious,
            "The newer ones are replaced. Calletec will then call them older than expected, which is correct."));
        return Task.CompletedTask;
    }

    /// <summary>Carries out whatever the open prompt asked.</summary>
    private Task ConfirmPromptAsync(CancellationToken cancellationToken) => OpenPrompt switch
    {
        SettingsPrompt.RemoveModels or SettingsPrompt.RemoveRuntime => RemoveConfirmedAsync(cancellationToken),
        SettingsPrompt.FetchModels => FetchConfirmedAsync(cancellationToken),
        SettingsPrompt.RemovePrevious => PreviousConfirmedAsync(true, cancellationToken),
        SettingsPrompt.RestorePrevious => PreviousConfirmedAsync(false, cancellationToken),
        SettingsPrompt.ResetMachineSetup => ResetMachineSetupConfirmedAsync(cancellationToken),
        _ => Task.CompletedTask,
    };

    private async Task FetchConfirmedAsync(CancellationToken cancellationToken)
    {
        // Checked again because training or the entitlement may have changed while the prompt was
        // open.
        if (ReplaceAvailability is { IsAvailable: false, Reason: { } refused })
        {
            Refuse(refused);
            return;
        }

        _dispatcher.Post(ClosePrompt);
        await RunMaintenanceAsync(
            (live, technical, detail) => _maintenance!.FetchModelsAsync(live, technical, detail, cancellationToken),
            "Fetching the models. The large ones take hours.",
            false,
            cancellationToken,
            false,
            false).ConfigureAwait(true);
        // Unlike the repair, this refresh uses the caller's token, so a cancelled fetch also
        // cancels it.
        await RefreshFiguresAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Removes the previously kept models, or puts them back, under the maintenance hold.</summary>
    private async Task PreviousConfirmedAsync(bool remove, CancellationToken cancellationToken)
    {
        // Removal and restore each check their own availability.
        if ((remove ? RemovalAvailability : RestoreAvailability) is { IsAvailable: false, Reason: { } refused })
        {
            Refuse(refused);
            return;
        }
        // With no service for the kept models, the prompt is only closed.
        if (_superseded is null)
        {
            _dispatcher.Post(ClosePrompt);
            return;
        }

        // Unlike measuring, this hold is tracked as a change.
        using var hold = TryEnterMaintenance(changes: true);
        if (hold is null)
        {
            Refuse("Something else is running here. This can be done once it finishes.");
            return;
        }

        using var activity = _activity.Begin(remove ? "Removing the previous models." : "Putting the previous models back.");
        _dispatcher.Post(() =>
        {
            ClosePrompt();
            FailureNotice = null;
            // The technical lines and the record are cleared first, so the record written
            // afterwards holds only this run.
            TechnicalLines.Clear();
            Record.Clear();
        });

        var report = remove
            ? await _superseded.RemoveAsync(cancellationToken).ConfigureAwait(true)
            : await _superseded.RestoreAsync(cancellationToken).ConfigureAwait(true);
        _dispatcher.Post(() =>
        {
            // The outcome joins the report's lines with spaces, and the technical lines are
            // appended before the record is written.
            ModelsOutcome = string.Join(' ', report.Lines);
            foreach (var line in report.TechnicalLines)
            {
                AppendTechnical(line);
            }
            WriteRecord();
        });
        // The refresh recomputes the figures, PreviousModelsBytes among them, and that raises the
        // commands again.
        await RefreshFiguresAsync(cancellationToken).ConfigureAwait(true);
    }

    public bool ShowsImprovements => _improvements?.IsAvailable ?? false;

    public bool ImprovementsOn
    {
        get => _improvements?.OptedIn ?? false;
        set
        {
            // Does nothing without an improvements service or when the value is unchanged, and
            // only ImprovementsOn is raised afterwards.
            if (_improvements is null || value == ImprovementsOn)
            {
                return;
            }
            _improvements.SetOptedIn(value);
            OnPropertyChanged();
        }
    }

    public string? ImprovementsLine => _improvements is null
        ? null
        : ModelRecommendationsCopy.LineFor(_improvements.View, _timeProvider.GetLocalNow());

    public bool ShowsImprovementsLine => ImprovementsLine is not null;

    public bool ImprovementsShowsBar =>
        ImprovementsKindNow is ImprovementsKind.Downloading or ImprovementsKind.Installing or ImprovementsKind.UpdatingCalletec;

    /// <summary>
    /// 0 when there is no improvements service.
    /// </summary>
    public double ImprovementsPercent => _improvements?.View.Percent ?? 0d;
}
