/*
 * Keeps the Settings page's bound state in step with the model download catalogue, the feature
 * rows, the hardware reading, the cloud answers and the tools repair. Events from these sources
 * may be raised off the page's thread, so most handlers post through _dispatcher and then raise
 * PropertyChanged for a whole group of derived properties, since the getters compute from fields
 * and are never cached. A choice held for sign-in in _heldForSignIn overrides the stored compute
 * intent wherever the way of working is shown, until the cloud answers allow it or the sign-in is
 * cancelled. The named tools gap and the repair-return flag drive the repair row, and both change
 * only inside posted work. ConnectFeatures subscribes to the feature set and DisconnectFeatures
 * undoes that, disposing the set only when this class built it.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Diagnostics;
using DradeDor.Navigation;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.CloudGpu;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.ModelChoice;
using Calletec.Infrastructure.OutputMark;
using Calletec.Runtime.Manifest;

namespace DradeDor.Sections.Settings;

/// <summary>
/// Backs the Settings page: model downloads, features, how this computer is
/// used, the Calletec Cloud sign-in, and repairing the tools. "Open local
/// storage..." raises <see cref="OpenStorageRequested"/> for the view to fulfil.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Reattaches to or starts the model downloads again, then clears the
    /// unread mark and opens the panel on any file that needs the owner. If the
    /// downloads cannot be read the unread mark is raised.
    /// </summary>
    public async Task RefreshModelDownloadsAsync(CancellationToken cancellationToken = default)
    {
        // With no download catalogue there is nothing to reattach, so the unread mark is left as
        // it was and no details panel is opened.
        if (_modelDownloads is null)
        {
            return;
        }

        try
        {
            // Checked before the reattach, so a token that is already cancelled lands in the
            // cancellation catch without reattaching and without touching any state.
            cancellationToken.ThrowIfCancellationRequested();

            // An injected delegate takes over when set; the catalogue's own reattach, tagged with
            // this method's name, runs when the delegate is null or returns a null task.
            // ConfigureAwait(false) lets the continuation run off the page's thread, which is why
            // everything after it is posted.
            await (ModelDownloadsReattach?.Invoke()
                   ?? _modelDownloads.ReattachAsync("RefreshModelDownloadsAsync"))
                .ConfigureAwait(false);

            // Both steps go in one posted action, so the mark is cleared and the owner-facing rows
            // are checked in that order on the dispatcher.
            _dispatcher.Post(() =>
            {
                SetModelDownloadsUnread(false);
                OpenOnAFileThatNeedsTheOwner();
            });
        }
        catch (OperationCanceledException)
        {
            // The view went away.
        }
        catch (Exception)
        {
            // Any failure other than cancellation raises the mark; through
            // NotifyModelDownloadsChanged that turns ModelDownloadsAllIn false until a later
            // refresh succeeds.
            _dispatcher.Post(() => SetModelDownloadsUnread(true));
        }
    }

    /// <summary>
    /// Whether the last read of the model downloads failed. While it is set
    /// <see cref="ModelDownloadsAllIn"/> is false.
    /// </summary>
    public bool ModelDownloadsUnread { get; private set; }

    /// <summary>Tries <see cref="RefreshModelDownloadsAsync"/> again.</summary>
    public IAsyncRelayCommand RetryModelDownloadsCommand =>
        _retryModelDownloadsCommand ??= new AsyncRelayCommand(() => RefreshModelDownloadsAsync());

    /// <summary>
    /// What a retry does instead of <see cref="DownloadManagerStep.ReattachAsync"/>;
    /// null means the downloads reattach themselves.
    /// </summary>
    internal Func<Task>? ModelDownloadsReattach { get; set; }

    /// <summary>
    /// The property has a plain private setter, so the change is raised here by hand, even when the
    /// value is unchanged; every download-derived property is raised as well because
    /// ModelDownloadsAllIn reads the mark.
    /// </summary>
    private void SetModelDownloadsUnread(bool unread)
    {
        ModelDownloadsUnread = unread;
        OnPropertyChanged(nameof(ModelDownloadsUnread));
        NotifyModelDownloadsChanged();
    }

    /// <summary>
    /// Whether every expected model is present, the transfers are shown and the
    /// last read did not fail.
    /// </summary>
    public bool ModelDownloadsAllIn
    {
        get
        {
            // Read once into a local so the null check and both flags are taken from the same
            // catalogue. Example: both flags true and the mark clear gives true; a null catalogue,
            // either flag false, or a raised mark gives false.
            var rows = _modelDownloads;
            return rows is { AllExpectedModelsPresent: true, ShowTransfers: true }
                   && !ModelDownloadsUnread;
        }
    }

    private void OnModelDownloadsChanged(object sender, EventArgs e)
    {
        // The catalogue changes from a download task's worker, so the broadcast is
        // marshalled like everything else Settings reacts to.
        _dispatcher.Post(NotifyModelDownloadsChanged);
    }

    /// <summary>
    /// The overall progress label changed, so the subtitle and the done state
    /// are raised again.
    /// </summary>
    private void OnModelDownloadsProgressChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every other property name on the catalogue is ignored, so the subtitle and done state
        // are raised again only when the overall progress label moves.
        if (e.PropertyName == nameof(DownloadManagerStep.OverallProgressLabel))
        {
            _dispatcher.Post(() =>
            {
                OnPropertyChanged(nameof(ModelDownloadsSubtitle));
                OnPropertyChanged(nameof(ModelDownloadsAllIn));
            });
        }
    }

    /// <summary>
    /// Opens the download details when a row needs the owner: an error or a
    /// newer copy.
    /// </summary>
    private void OpenOnAFileThatNeedsTheOwner()
    {
        // The Any check stops at the first row with an error or a newer copy; when no row matches,
        // ShowDownloadDetails is left as it was, so this method opens the panel but does not close
        // it.
        var rows = _modelDownloads;
        if (rows is not null
            && rows.Rows.Any(row => row.NeedsTheOwnerIsError || row.NeedsNewerCopy))
        {
            rows.ShowDownloadDetails = true;
        }
    }

    /// <summary>
    /// One place for everything derived from the catalogue or the unread mark; a new property that
    /// reads either has to be raised here to stay current on the page.
    /// </summary>
    private void NotifyModelDownloadsChanged()
    {
        OnPropertyChanged(nameof(ModelDownloadsNeedAttention));
        OnPropertyChanged(nameof(ModelDownloadsSubtitle));
        OnPropertyChanged(nameof(ModelDownloadsAllIn));
        OnPropertyChanged(nameof(ModelDownloads));
        OnPropertyChanged(nameof(ModelDownloadPlan));
        OnPropertyChanged(nameof(ModelDownloadSpokenSize));
        OnPropertyChanged(nameof(ModelDownloadDifferenceNote));
    }

    // -- The features ---------------------------------------------------------

    /// <summary>Whether the Features part of the page is there at all.</summary>
    public bool ShowsFeatures => _features is not null;

    /// <summary>The Pictures feature's part of the page, or null before it is reached.</summary>
    public FeatureRowViewModel? PicturesFeature { get; private set; }

    /// <summary>The Voice feature's part of the page, or null before it is reached.</summary>
    public FeatureRowViewModel? VoiceFeature { get; private set; }

    /// <summary>The Video feature's part of the page, or null before it is reached.</summary>
    public FeatureRowViewModel? VideoFeature { get; private set; }

    /// <summary>The Talking likeness feature's part of the page, or null before it is reached.</summary>
    public FeatureRowViewModel? TalkingFeature { get; private set; }

    /// <summary>The Sound feature's part of the page, or null before it is reached.</summary>
    public FeatureRowViewModel? SoundFeature { get; private set; }

    /// <summary>Raised for the view to fulfil the system file manager.</summary>
    public event EventHandler? OpenStorageRequested;

    /// <summary>The command bound by the page's "Open local storage..." action.</summary>
    public IRelayCommand OpenStorageCommand => _openStorageCommand ??= new RelayCommand(() =>
        OpenStorageRequested?.Invoke(this, EventArgs.Empty));

    /// <summary>
    /// Uses the given feature set, or builds and owns one when none is given
    /// but a metered connection and a downloader are.
    /// </summary>
    private void ConnectFeatures(
        FeatureDownloads? features,
        IMeteredConnection? metered,
        IModelChoiceService? modelChoice,
        IVerifiedDownloader? downloader)
    {
        // The local function reads _dataRoot.Current on every call, so rows holding it see no
        // model choice while no data root is current and the given service once one is.
        IModelChoiceService? ModelChoice() => _dataRoot.Current is null ? null : modelChoice;

        // A set built here needs all three of a missing feature set, a metered connection and a
        // downloader; a supplied set is used as given, and when none is supplied and either
        // dependency is missing, _features stays null and ShowsFeatures is false.
        if (features is null && metered is not null && downloader is not null)
        {
            var featureFiles = new List<IFeatureFiles>();
            // Recomputed from _paths at each call rather than captured as a string.
            string Models() => OutputMarkEnvironment.WeightsDirectory(_paths);

            // Pictures files are added only when a download catalogue exists; Voice files are
            // added in every built set.
            if (_modelDownloads is not null)
            {
                featureFiles.Add(new PicturesFeatureFiles(_modelDownloads, Models, _dispatcher));
            }

            featureFiles.Add(new VoiceFeatureFiles(ModelChoice, downloader, Models, _timeProvider));

            features = new FeatureDownloads(featureFiles, _settingsStore, _freeSpace, metered,
                _dispatcher, _timeProvider);
            // Recorded so DisconnectFeatures disposes only a set this class created, never one
            // passed in.
            _ownsFeatures = true;
        }

        _features = features;
        if (_features is null)
        {
            return;
        }

        // Subscribed before the rows are built; OnFeaturesChanged walks FeatureRows, so the rows
        // must be in place before a change is handled.
        _features.Changed += OnFeaturesChanged;

        // Each row shares the same feature set, the same model-choice function and the same
        // notice, and is told apart only by its key, title and description.
        PicturesFeature = new FeatureRowViewModel("pictures", "Pictures",
            "Make pictures of a likeness in any scene you describe.",
            _features, ModelChoice, _notice);

        VoiceFeature = new FeatureRowViewModel("voice", "Voice",
            "Hear a likeness say the words you write.",
            _features, ModelChoice, _notice);

        VideoFeature = new FeatureRowViewModel("video", "Video",
            "Short moving pictures of a likeness.",
            _features, ModelChoice, _notice);

        TalkingFeature = new FeatureRowViewModel("talking", "Talking likeness",
            "A likeness that speaks on screen, in its own voice.",
            _features, ModelChoice, _notice);

        SoundFeature = new FeatureRowViewModel("sound", "Sound",
            "Sound and music to go with your pictures.",
            _features, ModelChoice, _notice);

        // The collection's order is the order OnFeaturesChanged refreshes the rows in.
        FeatureRows = [PicturesFeature, VoiceFeature, VideoFeature, TalkingFeature, SoundFeature];
    }

    /// <summary>
    /// With no feature set, nothing was subscribed, so there is nothing to undo.
    /// </summary>
    private void DisconnectFeatures()
    {
        if (_features is null)
        {
            return;
        }

        // Unsubscribed before any disposal, so no Changed event reaches the rows while the set is
        // torn down.
        _features.Changed -= OnFeaturesChanged;
        if (_ownsFeatures)
        {
            _features.Dispose();
        }
    }

    /// <summary>
    /// Any change refreshes all five rows, whichever feature it concerned.
    /// </summary>
    private void OnFeaturesChanged(object? sender, EventArgs e)
    {
        foreach (var row in FeatureRows)
        {
            row.Refresh();
        }
    }

    // -- The machine ----------------------------------------------------------

    /// <summary>
    /// Shows the machine window attached through <see cref="AttachMachine"/>.
    /// </summary>
    public IRelayCommand OpenMachineCommand => _openMachineCommand;

    public void AttachMachine(IMachineSurface surface)
    {
        // A null surface throws; a later call replaces the earlier surface.
        ArgumentNullException.ThrowIfNull(surface);
        _machine = surface;
        // Lets the command re-check whether it can run now that a surface exists.
        _openMachineCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Loads the graphics card settings once the page shows them.</summary>
    public Task EnsureGraphicsCardLoadedAsync()
    {
        var graphicsCard = GraphicsCard;
        // With no graphics card settings the caller gets a finished task, so it can await either
        // way.
        return graphicsCard is null ? Task.CompletedTask : graphicsCard.LoadAsync();
    }

    /// <summary>
    /// Does nothing until a surface has been attached.
    /// </summary>
    private void OpenMachine() => _machine?.Show();

    /// <summary>
    /// The Calletec Cloud answers Settings gives; the rule lives in
    /// <see cref="CalletecCloudAnswerAvailability"/>.
    /// </summary>
    internal CalletecCloudAnswerAvailability CloudAnswers { get; }

    /// <summary>
    /// Whether this copy keeps its own answer to how this computer is used.
    /// </summary>
    public bool ShowsMachineSetupChoice => _computeIntent is not null;

    /// <summary>
    /// Whether this computer can host CUDA, as the model downloads read it or,
    /// without them, as the local GPU platform says.
    /// </summary>
    public bool MachineSetupCanHostCuda =>
        _modelDownloads?.MachineCanHostCuda ?? LocalGpuPlatform.CanHostCuda;

    /// <summary>Whether Local Training is offered: only where CUDA can be hosted.</summary>
    public bool ShowsMachineSetupLocalTraining => MachineSetupCanHostCuda;

    /// <summary>Whether both ways together are among the offers.</summary>
    public bool ShowsMachineSetupBoth => MachineSetupCanHostCuda;

    /// <summary>Whether Cloud Only is offered.</summary>
    public bool OffersMachineSetupCloudOnly =>
        CloudAnswers.OffersCloudOnly(ARentedRouteTrains);

    /// <summary>Whether Both is offered: it needs both the machine and the cloud.</summary>
    public bool OffersMachineSetupBoth => MachineSetupCanHostCuda && CloudAnswers.OffersBoth;

    /// <summary>
    /// Re-read on every access from the hardware; without hardware the reading is NotKnown, which
    /// makes both the cannot-train and the new-driver states false.
    /// </summary>
    private ThisComputerTrainingReading MachineSetupCardReading =>
        _hardware is not null ? ThisComputerTraining.Read(_hardware) : ThisComputerTrainingReading.NotKnown;

    /// <summary>
    /// Whether this computer has no graphics card it could train on. A read
    /// that has not finished is not this state.
    /// </summary>
    public bool MachineSetupThisComputerCannotTrain =>
        MachineSetupCardReading == ThisComputerTrainingReading.NoCardThatCanTrain;

    /// <summary>The reason shown where this computer cannot train.</summary>
    public string? MachineSetupThisComputerReason => MachineSetupThisComputerCannotTrain
        ? "It has no graphics card that can train."
        : null;

    /// <summary>Whether Both may be chosen from here.</summary>
    public bool MachineSetupBothCanBeChosen =>
        OffersMachineSetupBoth && !MachineSetupThisComputerCannotTrain;

    /// <summary>Whether this computer needs a newer graphics driver to train.</summary>
    public bool MachineSetupNeedsANewDriver =>
        MachineSetupCardReading == ThisComputerTrainingReading.NeedsANewDriver;

    /// <summary>The words telling the owner how to fix the driver.</summary>
    public static string MachineSetupDriverRemedy => "Update the graphics driver, then start Calletec again.";

    /// <summary>Whether the driver bar is shown.</summary>
    public bool MachineSetupShowsDriverBar =>
        MachineSetupNeedsANewDriver
        && ThisComputerTraining.AnswerLeavesTheTrainingHere(
            ShownMachineSetupChoice == MachineSetupChoiceKind.CloudOnly,
            ARentedRouteTrains,
            CloudAnswers);

    /// <summary>
    /// Property changes on the hardware and changes to its rows both lead to the same
    /// recomputation.
    /// </summary>
    private void OnHardwareChanged(object? sender, PropertyChangedEventArgs e) =>
        NotifyMachineSetupCardChanged();

    private void OnHardwareRowsChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        NotifyMachineSetupCardChanged();

    /// <summary>
    /// The hardware reading changed. While Both is held for sign-in and this
    /// computer cannot train, the held choice is applied.
    /// </summary>
    private void NotifyMachineSetupCardChanged()
    {
        // A Both held for sign-in is passed to SetMachineSetupChoice as soon as the reading says
        // no card can train, rather than waiting for the cloud answers to settle.
        if (_heldForSignIn == MachineSetupChoiceKind.Both && MachineSetupThisComputerCannotTrain)
        {
            SetMachineSetupChoice(MachineSetupChoiceKind.Both);
        }

        // The card-derived properties are raised first, then those that also depend on the cloud.
        OnPropertyChanged(nameof(MachineSetupThisComputerCannotTrain));
        OnPropertyChanged(nameof(MachineSetupThisComputerReason));
        OnPropertyChanged(nameof(MachineSetupNeedsANewDriver));
        NotifyMachineSetupWaysChanged();
    }

    /// <summary>
    /// The machine-setup properties that depend on both the hardware and the
    /// cloud: the Both offer and the driver bar.
    /// </summary>
    private void NotifyMachineSetupWaysChanged()
    {
        // These read both the hardware and the cloud answers, so this is called from both the card
        // and the cloud handlers.
        OnPropertyChanged(nameof(OffersMachineSetupBoth));
        OnPropertyChanged(nameof(MachineSetupBothCanBeChosen));
        OnPropertyChanged(nameof(MachineSetupShowsDriverBar));
    }

    // -- Cloud Only's and Cloud's reason, and their sign-in panel -------------

    /// <summary>Whether the reason why Calletec Cloud will not start is shown.</summary>
    public bool ShowsCalletecCloudUnavailableReason => CloudAnswers.ShowsUnavailableReason(ARentedRouteTrains);

    /// <summary>The reason Calletec Cloud is not available here.</summary>
    public string? CalletecCloudUnavailableReason =>
        CloudAnswers.UnavailableReason(ARentedRouteTrains);

    /// <summary>
    /// Whether the Calletec Cloud sign-in is shown: sign-in is offered and the
    /// answer is Cloud Only or Both.
    /// </summary>
    public bool ShowsCalletecCloudSignIn => CloudAnswers.OffersSignIn
        && (MachineSetupIsCloudOnly || MachineSetupIsBoth);

    /// <summary>The sign-in panel itself.</summary>
    public CalletecCloudSignInStrip CloudSignIn => CloudAnswers.SignIn;

    /// <summary>The Calletec Cloud tag, or null when it is not available here.</summary>
    public string? CloudTag => CloudAnswers.CloudTag;

    /// <summary>The Calletec Cloud availability as one shown value.</summary>
    public CalletecCloudAvailabilityAnswer CloudAvailability =>
        CloudAnswers.Answer(ARentedRouteTrains);

    /// <summary>Whether the rented route trains right now.</summary>
    private bool ARentedRouteTrains => CloudGpu?.RentedRouteTrains == true;

    /// <summary>
    /// The stored answer to how this computer is used, or null where this copy
    /// keeps none. Setting it applies the choice.
    /// </summary>
    public MachineSetupChoiceKind? SelectedMachineSetupChoice
    {
        // The stored compute intent is mapped to a choice on each read; with no intent kept the
        // value is null and none of the three ways reads as chosen unless one is held.
        get => _computeIntent is not null
            ? MachineSetupChoices.FromComputeIntent(_computeIntent.Current)
            : null;
        // A null value also goes through SetMachineSetupChoice and raises every dependent
        // property.
        set => SetMachineSetupChoice(value);
    }

    /// <summary>Applies a stored compute intent to the model downloads; set by the wiring.</summary>
    internal Func<ComputeIntent, bool>? ApplyStoredIntentToDownloads { get; set; }

    /// <summary>
    /// The held choice wins. Example: stored LocalTraining and held Both make MachineSetupIsBoth
    /// true and MachineSetupIsLocal false until the hold ends.
    /// </summary>
    private MachineSetupChoiceKind? ShownMachineSetupChoice =>
        _heldForSignIn ?? SelectedMachineSetupChoice;

    /// <summary>
    /// The ways of working, exposed one at a time: the choice held for sign-in
    /// if there is one, otherwise the stored choice.
    /// </summary>
    public bool MachineSetupIsLocal
    {
        get => ShownMachineSetupChoice == MachineSetupChoiceKind.LocalTraining;
        set
        {
            // A false write is ignored, so clearing one way never changes the choice; the choice
            // moves only when another way is set true.
            if (value)
            {
                SetMachineSetupChoice(MachineSetupChoiceKind.LocalTraining);
            }
        }
    }

    public bool MachineSetupIsCloudOnly
    {
        get => ShownMachineSetupChoice == MachineSetupChoiceKind.CloudOnly;
        set
        {
            if (value)
            {
                SetMachineSetupChoice(MachineSetupChoiceKind.CloudOnly);
            }
        }
    }

    public bool MachineSetupIsBoth
    {
        get => ShownMachineSetupChoice == MachineSetupChoiceKind.Both;
        set
        {
            if (value)
            {
                SetMachineSetupChoice(MachineSetupChoiceKind.Both);
            }
        }
    }

    /// <summary>
    /// The choice is applied first; whatever it does, the shown state is raised again afterwards,
    /// and an exception still propagates to the caller.
    /// </summary>
    private void SetMachineSetupChoice(MachineSetupChoiceKind? chosen)
    {
        // The properties are raised again even when applying the choice throws.
        try
        {
            // ApplyMachineSetupChoice receives the value as given, null included.
            ApplyMachineSetupChoice(chosen);
        }
        finally
        {
            // Runs in the finally, so after a failed apply the page re-reads the held and stored
            // choice instead of keeping what was clicked.
            NotifyMachineSetupChoiceChanged();
        }
    }

    /// <summary>
    /// The choice changes what the downloads bring and what the cloud offers, so the download
    /// notes, CUDA flags and every cloud property are raised with the three ways, ending with the
    /// cloud GPU section.
    /// </summary>
    private void NotifyMachineSetupChoiceChanged()
    {
        OnPropertyChanged(nameof(SelectedMachineSetupChoice));
        OnPropertyChanged(nameof(MachineSetupIsLocal));
        OnPropertyChanged(nameof(MachineSetupIsCloudOnly));
        OnPropertyChanged(nameof(MachineSetupIsBoth));
        OnPropertyChanged(nameof(MachineSetupChoiceNote));
        OnPropertyChanged(nameof(MachineSetupBringsBytes));
        OnPropertyChanged(nameof(MachineSetupCanHostCuda));
        OnPropertyChanged(nameof(ModelDownloadDifferenceNote));
        OnPropertyChanged(nameof(ModelDownloadsSubtitle));
        OnPropertyChanged(nameof(ShowsMachineSetupLocalTraining));
        OnPropertyChanged(nameof(ShowsMachineSetupBoth));
        OnPropertyChanged(nameof(OffersMachineSetupCloudOnly));
        NotifyMachineSetupWaysChanged();
        OnPropertyChanged(nameof(ShowsCalletecCloudUnavailableReason));
        OnPropertyChanged(nameof(CalletecCloudUnavailableReason));
        OnPropertyChanged(nameof(ShowsCalletecCloudSignIn));
        OnPropertyChanged(nameof(CloudTag));
        OnPropertyChanged(nameof(CloudAvailability));
        OnMachineSetupAffectsCloudGpu();
    }

    // A cancelled sign-in ends the hold, so the page shows the stored choice again.
    private void OnCloudSignInCancelled(object? sender, EventArgs e)
    {
        // Without a hold the page already shows the stored choice, so nothing is raised.
        if (_heldForSignIn is null)
        {
            return;
        }

        // Clearing the hold makes ShownMachineSetupChoice fall back to the stored intent.
        _heldForSignIn = null;
        NotifyMachineSetupChoiceChanged();
    }

    /// <summary>
    /// The cloud answers changed. A choice held for sign-in is applied once no
    /// sign-in is needed and the availability has been read; the cloud-dependent
    /// properties are raised again either way.
    /// </summary>
    private void OnCloudAnswersChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A held choice waits for both conditions. Example: sign-in completes but the availability
        // is not read yet, so the hold stays and the held way stays shown; a later change with the
        // availability read applies it.
        if (_heldForSignIn is MachineSetupChoiceKind held)
        {
            if (!CloudAnswers.NeedsSignIn && CloudAnswers.AvailabilityRead)
            {
                SetMachineSetupChoice(held);
            }
        }

        // Raised on every change, whatever property name arrived, unlike the progress handler.
        OnPropertyChanged(nameof(OffersMachineSetupCloudOnly));
        NotifyMachineSetupWaysChanged();
        OnPropertyChanged(nameof(ShowsCalletecCloudUnavailableReason));
        OnPropertyChanged(nameof(CalletecCloudUnavailableReason));
        OnPropertyChanged(nameof(ShowsCalletecCloudSignIn));
        OnPropertyChanged(nameof(CloudTag));
        OnPropertyChanged(nameof(CloudAvailability));
    }

    /// <summary>
    /// Bytes still to come for the chosen way of working, or null where the
    /// model downloads are not there.
    /// </summary>
    public long? MachineSetupBringsBytes => _modelDownloads?.Brings.BytesComing;

    /// <summary>
    /// What the currently held answer brings, in the panel's own words - null when
    /// this copy keeps no answer.
    /// </summary>
    public string? MachineSetupChoiceNote
    {
        get
        {
            // Checked before the hold, so where no answer is kept even a held choice gets no note.
            if (_computeIntent is null)
            {
                return null;
            }

            // While a choice is held, the note speaks for the hold, not the stored answer.
            if (_heldForSignIn is not null)
            {
                return HeldForSignInNote;
            }

            // The stored intent is mapped again here rather than through
            // SelectedMachineSetupChoice, since that getter also returns null when no intent is
            // kept.
            return MachineSetupChoices.FromComputeIntent(_computeIntent.Current) switch
            {
                MachineSetupChoiceKind.LocalTraining =>
                    "This computer. The base models will download onto this computer.",
                MachineSetupChoiceKind.CloudOnly =>
                    "Calletec Cloud. Calletec will not bring the base models onto this computer.",
                MachineSetupChoiceKind.Both =>
                    "This computer and Calletec Cloud. The base models will download onto this computer.",
                // Not chosen yet.
                _ => CloudGpu?.UsesCalletecCloudBranding is true && CloudGpu.IsCalletecCloudConfigured
                    ? MachineSetupNotChosenCloudOnNote
                    : MachineSetupNotChosenNote
            };
        }
    }

    /// <summary>
    /// The title of the install row while its run is going: a first install of
    /// the photograph tools, an install of the training tools, a scoped repair,
    /// or the plain repair.
    /// </summary>
    public string RepairingRowTitle => _runningRepairTitle ?? (
        IsPhotographToolsFirstInstall ? InstallingPhotographToolsTitle
        : _namedToolsGap is { } gap && IsTrainingTools(gap) ? InstallingTrainingToolsTitle
        : _scopedRepairRunning && _namedToolsGap is { } scopedGap
            ? ScopedRepairingTitle(scopedGap)
        : RepairingTitle);

    /// <summary>
    /// The repair's title while it fixes exactly what the gap named.
    /// </summary>
    private static string ScopedRepairingTitle(NamedToolsGap gap)
    {
        // A missing model names itself whatever the component; otherwise Core and TrainingTools
        // have their own words and every other component reads as the render tools.
        var component = gap.Kind == NamedToolsGapKind.MissingModel ? "the missing model"
            : gap.Component switch
            {
                RuntimeComponent.Backend => "the photograph tools",
                RuntimeComponent.Training => "the training tools",
                _ => "the render tools"
            };
        // Example: Kind MissingModel with Component Core gives "Fetching the missing model";
        // another kind with TrainingTools gives "Repairing the training tools".
        return gap.Kind == NamedToolsGapKind.MissingModel
            ? $"Fetching {component}"
            : $"Repairing {component}";
    }

    /// <summary>
    /// Whether the gap is the first install of the photograph tools.
    /// </summary>
    public bool IsPhotographToolsFirstInstall
        => _namedToolsGap is { } gap
           && gap.IsFirstInstall
           && gap.Component == RuntimeComponent.Backend;

    /// <summary>Whether a training run holds the runtime right now.</summary>
    public bool IsTrainingRunning => _runState?.Presence == RunPresence.Held;

    /// <summary>
    /// The words warning that a run is going, or null where none is.
    /// </summary>
    public string? RunGateNotice => IsTrainingRunning ? RunGateNoticeCopy : null;

    /// <summary>
    /// Whether the local record of run failures shows: only when there is at
    /// least one line and nothing is running or being returned from.
    /// </summary>
    public bool ShowsMaintenanceLog =>
        MaintenanceLines.Count > 0 && !IsMaintenanceRunning
        && !MaintenanceProgress.IsVisible && !_showsRepairReturn;

    // Follows the photograph tools install, whichever page started it.
    private void WatchPhotographTools(IPhotographToolsInstall? install)
    {
        // A null install leaves any earlier watch and its subscription as they were.
        if (install is null)
        {
            return;
        }

        // Kept so MaintenanceAvailability and ApplyPhotographToolsWatch can read whether the
        // install runs.
        _photographToolsWatch = install;
        install.PropertyChanged += OnPhotographToolsWatchChanged;
        // Applied at once, so an install already running when the watch starts shows its progress
        // without waiting for a change.
        ApplyPhotographToolsWatch();
    }

    /// <summary>
    /// The install raises its changes off its own worker, so they are posted
    /// to the page's dispatcher.
    /// </summary>
    private void OnPhotographToolsWatchChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Posted for every property name the install raises.
        _dispatcher.Post(ApplyPhotographToolsWatch);

        // Called directly on the raising thread with this page as the sender, after the apply has
        // been posted.
        OnRunInFlightChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shows the watched run's progress on the install row while it runs, and
    /// resets the bar when it is idle and the page is not running a repair itself.
    /// </summary>
    private void ApplyPhotographToolsWatch()
    {
        // Progress is taken from the live reading only while the install runs and has one.
        // Example: running with no live reading falls to the else branch and resets the bar unless
        // the page's own repair is running.
        if (_photographToolsWatch is { IsRunning: true } watch
            && watch.Live is { } live)
        {
            MaintenanceProgress.Apply(live);
        }
        else if (!_repairRunning)
        {
            // The page's own repair keeps its bar; only an idle page is reset here.
            MaintenanceProgress.Reset();
        }
    }

    /// <summary>The technical record notice.</summary>
    public TechnicalRecordNoticeViewModel Record { get; }

    /// <summary>The wording of the page's current failure notice, or null.</summary>
    public string? FailureNotice
    {
        get => _failureNotice;
        // SetProperty raises the change only when the wording differs.
        private set => SetProperty(ref _failureNotice, value);
    }

    /// <summary>
    /// Whether a repair may be started: withheld while a training run holds the
    /// runtime, or while the photograph tools install runs and the page is not
    /// running a repair itself.
    /// </summary>
    public Availability MaintenanceAvailability
    {
        get
        {
            // The run hold is checked first, so its wording wins when a run and an install are
            // both under way.
            if (_runState?.Presence == RunPresence.Held)
            {
                return Availability.Withheld(MaintenanceDuringRunCopy);
            }

            // While _repairRunning is set, a running photograph tools install does not withhold
            // the repair.
            if (_photographToolsWatch is { IsRunning: true } && !_repairRunning)
            {
                return Availability.Withheld(MaintenanceDuringPhotographToolsCopy);
            }

            return Availability.Available;
        }
    }

    /// <summary>Whether a repair is running right now.</summary>
    public bool IsMaintenanceRunning => Volatile.Read(in _maintenanceHeld) != 0;

    /// <summary>Repairs and reinstalls the tools.</summary>
    public IAsyncRelayCommand RepairCommand => _repairCommand;

    /// <summary>Asks the owner before repairing.</summary>
    public IAsyncRelayCommand AskToRepairCommand => _askToRepairCommand;

    /// <summary>Repairs exactly what the gap names.</summary>
    public IAsyncRelayCommand ScopedRepairCommand => _scopedRepairCommand;

    /// <summary>
    /// The gap the page was opened on (<see cref="ReceiveNamedToolsGap"/>), or
    /// null once cleared.
    /// </summary>
    public NamedToolsGap? NamedToolsGap => _namedToolsGap;

    /// <summary>
    /// Whether the scoped repair is shown: the gap offers a scoped fix, nothing
    /// is running and the return is not shown.
    /// </summary>
    public bool ShowsScopedRepair
    {
        get
        {
            // Read once, so the gap tested is the one the flag checks pair with.
            var gap = _namedToolsGap;
            return gap is { OffersScopedFix: true }
                   && !IsMaintenanceRunning
                   && !_showsRepairReturn;
        }
    }

    /// <summary>Whether the return after a repair is shown.</summary>
    public bool ShowsRepairReturn => _showsRepairReturn;

    /// <summary>
    /// Whether the return may be taken right now: shown and a surface attached.
    /// </summary>
    public bool CanReturnFromRepair => ShowsRepairReturn && _repairReturn is not null;

    /// <summary>
    /// Why the return cannot be taken, or null where it can.
    /// </summary>
    public string? RepairReturnUnavailableReason =>
        ShowsRepairReturn && _repairReturn is null ? RepairReturnUnavailable : null;

    /// <summary>
    /// The return command's label, worded for where the gap came from.
    /// </summary>
    public string RepairReturnLabel
        => _namedToolsGapOrigin == NamedToolsGapOrigin.Scene
            ? "Try the scene again"
            : "Back to the run";

    /// <summary>
    /// The return's body: its own wording where the model is already on disk.
    /// </summary>
    public string RepairReturnBodyText
        => _namedToolsGap is { ModelOnDisk: true } ? UnseenModelReturnBody : RepairReturnBody;

    /// <summary>Returns the owner to where the attached surface put them.</summary>
    public IRelayCommand RepairReturnCommand => _repairReturnCommand;

    /// <summary>The scoped repair's label.</summary>
    public string ScopedRepairLabel => _namedToolsGap?.ScopedRepairLabel ?? string.Empty;

    /// <summary>The scoped repair's one-sentence why.</summary>
    public string ScopedRepairNote => _namedToolsGap?.ScopedRepairNote ?? string.Empty;

    /// <summary>
    /// The gap's summary, or empty where there is none. Cleared in
    /// <see cref="ClearNamedToolsGap"/>.
    /// </summary>
    public string NamedToolsGapSummary => _namedToolsGap?.Summary ?? string.Empty;

    /// <summary>
    /// Receives the gap Settings speaks and raises the page's state for it.
    /// </summary>
    /// <param name="gap">The runtime's fact.</param>
    /// <param name="origin">Where the gap came from, which decides the return.</param>
    public void ReceiveNamedToolsGap(NamedToolsGap gap,
        NamedToolsGapOrigin origin = NamedToolsGapOrigin.StoppedRun)
    {
        // The fields are changed only inside the posted action, so callers may call from any
        // thread and the page reads them on its dispatcher.
        _dispatcher.Post(() =>
        {
            // Training tools that are not installed are asked for again.
            var needsAsking = gap == DradeDor.Sections.Settings.NamedToolsGap.TrainingToolsNotInstalled;
            // Matched by equality with the static TrainingToolsNotInstalled value; for that gap
            // the origin is dropped, so RepairReturnLabel falls back to "Back to the run".
            _namedToolsGap = gap;
            _namedToolsGapOrigin = needsAsking ? null : origin;
            // A new gap hides any return left from an earlier repair.
            _showsRepairReturn = false;
            AnnounceNamedToolsGap();

            if (needsAsking)
            {
                // With no compute intent kept, the ask is made as for LocalTraining.
                AskToInstallTrainingTools(
                    _computeIntent?.Current ?? ComputeIntent.ThisMachine);
            }
        });
    }

    /// <summary>
    /// Clears the gap and the return, when either is shown.
    /// </summary>
    public void ClearNamedToolsGap()
    {
        _dispatcher.Post(() =>
        {
            // When neither a gap nor a return is shown, nothing is raised.
            if (_namedToolsGap is null && !_showsRepairReturn)
            {
                return;
            }

            // The origin goes with the gap, so a later gap never inherits this one's wording.
            _namedToolsGap = null;
            _namedToolsGapOrigin = null;
            _showsRepairReturn = false;
            AnnounceNamedToolsGap();
        });
    }

    /// <summary>Attaches the surface the return command goes back to.</summary>
    public void AttachRepairReturn(IRepairReturnSurface surface)
    {
        // A null surface throws; a later call replaces the earlier one.
        ArgumentNullException.ThrowIfNull(surface);
        _repairReturn = surface;
        // Example: with the return shown and no surface, the reason reads RepairReturnUnavailable;
        // after attaching, CanReturnFromRepair turns true and the reason turns null.
        AnnounceRepairReturn();
    }

    /// <summary>
    /// Raises the gap's properties again and lets the scoped repair and return
    /// commands re-read whether they can run.
    /// </summary>
    private void AnnounceNamedToolsGap()
    {
        // The first-install flag and the row title are raised too, because both read the gap.
        OnPropertyChanged(nameof(NamedToolsGap));
        OnPropertyChanged(nameof(ShowsScopedRepair));
        OnPropertyChanged(nameof(ShowsRepairReturn));
        OnPropertyChanged(nameof(RepairReturnLabel));
        OnPropertyChanged(nameof(RepairReturnBodyText));
        OnPropertyChanged(nameof(CanReturnFromRepair));
        OnPropertyChanged(nameof(RepairReturnUnavailableReason));
        OnPropertyChanged(nameof(ScopedRepairLabel));
        OnPropertyChanged(nameof(ScopedRepairNote));
        OnPropertyChanged(nameof(NamedToolsGapSummary));
        OnPropertyChanged(nameof(IsPhotographToolsFirstInstall));
        OnPropertyChanged(nameof(RepairingRowTitle));
        // The gap decides whether these commands can run, so they re-check after every change to
        // it.
        _scopedRepairCommand.NotifyCanExecuteChanged();
        _repairReturnCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Raises the return's properties again.</summary>
    private void AnnounceRepairReturn()
    {
        // The part of AnnounceNamedToolsGap that depends on the return surface, for when only the
        // surface changed.
        OnPropertyChanged(nameof(ShowsRepairReturn));
        OnPropertyChanged(nameof(CanReturnFromRepair));
        OnPropertyChanged(nameof(RepairReturnUnavailableReason));
        _repairReturnCommand.NotifyCanExecuteChanged();
    }

}
