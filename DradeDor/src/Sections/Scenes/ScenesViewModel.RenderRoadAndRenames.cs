/*
 * Drives a step-by-step scenes screen (Frame, Scene, Pictures): the user picks a trained likeness,
 * composes a scene, and sees the rendered pictures. A render starts with BeginRender, which bumps
 * a generation counter and clears the rented readout, then ChooseRenderRoadAsync picks local or
 * rented, and later progress goes through ApplyRentedFacts, which swaps the local machine readout
 * and a wait ticker as the render enters or leaves a rented card. A credit pause stores the
 * request and checkpoint so CreditResumeAsync can replay it with resume parameters. Renames edit
 * one likeness draft at a time and are then pushed into the run list, likeness rows, gallery and
 * gallery filter, while deletion builds a retirement surface, asks through the notice host, and
 * refuses while that likeness renders. Most visibility properties are computed getters raised by
 * hand in groups, so those groups must be called after any state they read changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony.Passage;
using DradeDor.Controls;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Library;
using DradeDor.Sections.Retirement;
using DradeDor.Sections.Settings;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod.Billing;
using Calletec.Core.Cloud;
using Calletec.Core.Lifecycle;
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes;

public sealed partial class ScenesViewModel : ObservableObject, IDisposable, ICalletecCloudQualitySpeedHost, IScreenWithSteps
{
    /// <summary>
    /// Re-raises every computed visibility and facts property of the picture frame plus the step
    /// bar; these have no backing fields, so they go stale unless this runs after the render state
    /// they read changes, as the IsCreditPaused setter does.
    /// </summary>
    private void RaiseFrame()
    {
        OnPropertyChanged(nameof(ShowsMaking));
        OnPropertyChanged(nameof(ShowsCreditPause));
        OnPropertyChanged(nameof(ShowsFailure));
        OnPropertyChanged(nameof(ShowsRefusal));
        OnPropertyChanged(nameof(RefusalReason));
        OnPropertyChanged(nameof(ShowsOutcome));
        OnPropertyChanged(nameof(ShowsPicture));
        OnPropertyChanged(nameof(ShowsFaceAdvice));
        OnPropertyChanged(nameof(ShowsResemblance));
        OnPropertyChanged(nameof(FactsName));
        OnPropertyChanged(nameof(FactsSubjectSuffix));
        OnPropertyChanged(nameof(FactsScene));
        OnPropertyChanged(nameof(FactsFrame));
        OnPropertyChanged(nameof(FactsWhen));
        RaiseStepBar();
    }

    /// <summary>
    /// Carries the likeness whose draft has just been filled from its current name.
    /// </summary>
    public event EventHandler<ScenesLikeness>? LikenessRenameStarted;

    /// <summary>
    /// Carries the likeness Key, not its id, once rename mode ends, whether the name was kept or
    /// cancelled.
    /// </summary>
    public event EventHandler<string>? LikenessRenameEnded;

    /// <summary>
    /// Raised instead of LikenessRenameStarted when rename is begun again on a likeness already
    /// renaming; its draft is left as typed.
    /// </summary>
    public event EventHandler<ScenesLikeness>? LikenessRenameResumed;

    /// <summary>
    /// Only one likeness renames at a time. TakenBy is bound to the registry with this likeness's
    /// own id, so the taken-name check leaves the likeness itself out; with no registry TakenBy
    /// stays null.
    /// </summary>
    [RelayCommand]
    private void BeginRename(ScenesLikeness? likeness)
    {
        if (likeness is null || !likeness.CanRename) return;
        if (likeness.IsRenaming)
        {
            LikenessRenameResumed?.Invoke(this, likeness);
            return;
        }

        // Other open drafts are dropped here without EndRename, so no LikenessRenameEnded fires
        // for them and their typed text is lost.
        foreach (var other in _likenesses.Where(other => other.IsRenaming && !ReferenceEquals(other, likeness)))
        {
            other.IsRenaming = false;
            other.RenameFailed = false;
        }

        // Copied to locals so the lambda keeps this likeness's id and the registry as they were
        // when rename began.
        var id = likeness.LikenessId;
        var registry = _likenessRegistry;
        likeness.TakenBy = registry is null
            ? null
            : typed => registry.NameTakenBy(typed, id);

        likeness.NameDraft = likeness.Name;
        likeness.RenameFailed = false;
        likeness.IsRenaming = true;
        RaisePaneLikeness();
        LikenessRenameStarted?.Invoke(this, likeness);
    }

    /// <summary>
    /// The draft is trimmed first. An unchanged name just closes rename without writing; a failed
    /// write keeps rename open with RenameFailed set so the user can try another name; only a
    /// successful write reaches ApplyRename and closes.
    /// </summary>
    [RelayCommand]
    private void KeepRename(ScenesLikeness? likeness)
    {
        if (likeness is null || !likeness.IsRenaming || !likeness.CanKeepName) return;
        var name = likeness.NameDraft.Trim();

        // Ordinal compare: a draft "Mia " trims to "Mia" and matches Name "Mia", so nothing is
        // written, while "mia" counts as a new name and goes to TryRename.
        if (string.Equals(name, likeness.Name, StringComparison.Ordinal))
        {
            EndRename(likeness);
            return;
        }

        if (!TryRename(likeness.LikenessId, name))
        {
            likeness.RenameFailed = true;
            return;
        }

        ApplyRename(likeness.LikenessId, name);
        EndRename(likeness);
    }

    [RelayCommand]
    private void CancelRename(ScenesLikeness? likeness)
    {
        if (likeness is null || !likeness.IsRenaming) return;
        EndRename(likeness);
    }

    /// <summary>
    /// Takes a snapshot before ending, so the loop does not walk the live collection while
    /// EndRename raises events.
    /// </summary>
    public void CancelRenames()
    {
        foreach (var likeness in _likenesses.Where(likeness => likeness.IsRenaming).ToList())
            EndRename(likeness);
    }

    private void EndRename(ScenesLikeness likeness)
    {
        likeness.IsRenaming = false;
        likeness.RenameFailed = false;
        RaisePaneLikeness();
        LikenessRenameEnded?.Invoke(this, likeness.Key);
    }

    /// <summary>
    /// A missing identity store or blank id gives false. File-access failures also become false so
    /// KeepRename shows RenameFailed; any other exception propagates to the caller.
    /// </summary>
    private bool TryRename(string? likenessId, string name)
    {
        if (_identities is null || string.IsNullOrWhiteSpace(likenessId)) return false;
        try
        {
            return _identities.Rename(likenessId, name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null without a store or id, otherwise the store's current name for that id.
    /// </summary>
    private string? KeptNameOf(string? likenessId) =>
        _identities is null || string.IsNullOrWhiteSpace(likenessId) ? null : _identities.NameOf(likenessId);

    /// <summary>
    /// Posted to the dispatcher so ApplyRename runs there instead of on whichever thread raised the
    /// event.
    /// </summary>
    private void OnLikenessRenamed(object? sender, LikenessRenamedEventArgs e)
        => _dispatcher.Post(() => ApplyRename(e.LikenessId, e.Name));

    /// <summary>
    /// Blank id or name are ignored. Runs get the new KeptName; likeness rows only re-raise their
    /// name; then pictures, the gallery filter, the chosen name and the step bar follow. Every step
    /// overwrites with the same value, so applying one rename twice changes nothing more.
    /// </summary>
    private void ApplyRename(string? likenessId, string name)
    {
        if (string.IsNullOrWhiteSpace(likenessId) || string.IsNullOrWhiteSpace(name)) return;

        foreach (var run in _availableRuns)
            if (SameLikeness(run.LikenessId, likenessId)) run.KeptName = name;

        foreach (var likeness in _likenesses)
            if (SameLikeness(likeness.LikenessId, likenessId)) likeness.RaiseName();

        RenamePictures(likenessId, name.Trim());
        OnPropertyChanged(nameof(ChosenLikenessName));
        RaiseStepBar();
    }

    /// <summary>
    /// If the gallery is narrowed to a name other than the new one and some image of this likeness
    /// carries that narrowed name, the filter moves to the new name so those images stay in view.
    /// Example: filter "Ana", rename to "Anna", an image of this id shown as "ana" gives a filter
    /// of "Anna".
    /// </summary>
    private void RenamePictures(string likenessId, string name)
    {
        string? narrowedTo = _galleryFilter.IsAll ? null : _galleryFilter.LikenessName;

        if (narrowedTo is not null
            && !string.Equals(narrowedTo, name, StringComparison.OrdinalIgnoreCase)
            && _gallery.Images.Any(image => SameLikeness(image.LikenessId, likenessId)
                && string.Equals(image.LikenessDisplay, narrowedTo, StringComparison.OrdinalIgnoreCase)))
            _galleryFilter = GalleryFilterOption.ForLikeness(name);

        // Rewrite swaps matching images for new records; only when it reports changes is the open
        // scene looked up again by path, case-insensitively, and re-pointed at its rewritten
        // record so it shows the new name.
        if (_gallery.Rewrite(image => SameLikeness(image.LikenessId, likenessId)
                                     && !string.Equals(image.LikenessDisplay, name, StringComparison.Ordinal)
                ? image with { LikenessDisplay = name }
                : image) > 0
            && _openScene is { } open)
        {
            var remade = _gallery.Images.FirstOrDefault(image =>
                string.Equals(image.Path, open.Path, StringComparison.OrdinalIgnoreCase));
            if (remade is not null && !ReferenceEquals(remade, open)) OpenScene = remade;
        }
    }

    /// <summary>
    /// Images with an id match by id; images without one fall back to their display name through
    /// WasTrainedAs, and an image with neither belongs to no likeness.
    /// </summary>
    private static bool BelongsTo(SceneImage image, ScenesLikeness likeness)
    {
        if (string.IsNullOrWhiteSpace(image.LikenessId))
            return !string.IsNullOrWhiteSpace(image.LikenessDisplay)
                   && likeness.WasTrainedAs(image.LikenessDisplay);

        return SameLikeness(image.LikenessId, likeness.LikenessId);
    }

    /// <summary>
    /// A recorded id always wins. Otherwise the name is matched case-insensitively against trained
    /// display names, and an id is given only when every matching run shares one LikenessKey.
    /// Example: "Sam" matching runs keyed k1 and k1 gives the first non-blank id of those runs;
    /// keys k1 and k2 give null.
    /// </summary>
    private string? AttributedLikenessId(string? recordedId, string recordedName)
    {
        // The literal placeholder name below is treated like a blank name and yields no id.
        if (!string.IsNullOrWhiteSpace(recordedId)) return recordedId;
        if (string.IsNullOrWhiteSpace(recordedName) || recordedName == "Likeness not recorded")
            return null;

        var runs = _availableRuns.Where(run => run.TrainedLikenessDisplay.Equals(recordedName, StringComparison.OrdinalIgnoreCase)).ToList();
        if (runs.Count == 0 || runs.Select(run => run.LikenessKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
            return null;

        return runs.Select(run => run.LikenessId)
                   .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
    }

    /// <summary>
    /// The store's kept name is preferred; an absent or empty one falls back to the name recorded
    /// with the picture.
    /// </summary>
    private string ShownName(string? likenessId, string recordedName)
    {
        var keptName = KeptNameOf(likenessId);
        return string.IsNullOrEmpty(keptName) ? recordedName : keptName;
    }

    /// <summary>
    /// Case-insensitive; a blank first id never matches, not even another blank.
    /// </summary>
    private static bool SameLikeness(string? one, string? other) =>
        !string.IsNullOrWhiteSpace(one)
        && string.Equals(one, other, StringComparison.OrdinalIgnoreCase);

    public RentedMachineReadoutViewModel RentedRender { get; }

    public bool RendersOnARentedGpu => RentedRender.IsRented;

    /// <summary>
    /// Enabled whenever execution is not remote; with remote execution, only when this computer can
    /// host CUDA and no rented route is open.
    /// </summary>
    public bool IsSceneStylePickerEnabled =>
        _executionChoice?.Choice is not RemoteExecutionChoice.OnARentedGpu
        || (LocalGpuPlatform.CanHostCuda && !ARentedRouteIsOpen);

    /// <summary>
    /// A missing provider chooser counts as an open route; otherwise the first provider id being
    /// selectable opens it, or the second provider being both selected and selectable.
    /// </summary>
    private bool ARentedRouteIsOpen =>
        _providerChoice is null
        || _providerChoice.CanSelect("runpod")
        || ((_providerChoice.SelectedProviderId == "hostinger") && _providerChoice.CanSelect("hostinger"));

    public string? SceneStyleUnavailableNote =>
        IsSceneStylePickerEnabled ? null : SceneStylesUnavailableOnRentedCardCopy;

    /// <summary>
    /// When the picker turns off, a chosen scene adapter is reset to None first so no style stays
    /// selected behind a disabled picker, then frame cards resync.
    /// </summary>
    private void RaiseSceneStylePicker()
    {
        if (!IsSceneStylePickerEnabled && !_selectedSceneAdapter.IsNone)
            SelectedSceneAdapter = SceneAdapterOption.None;
        SyncFrameCards();
        OnPropertyChanged(nameof(IsSceneStylePickerEnabled));
        OnPropertyChanged(nameof(SceneStyleUnavailableNote));
        OnPropertyChanged(nameof(ShowsSceneStylesPassBar));
    }

    public bool RenderRoadPending => _renderRoadPending;

    public RenderRoadDecision? LastRenderRoad { get; private set; }

    /// <summary>
    /// Hidden while on a rented card, while the render road is being decided, or while rendering on
    /// the cloud service.
    /// </summary>
    public bool ShowsLocalMachineReadout =>
        Machine is not null && !RendersOnARentedGpu && !RenderRoadPending && !_renderingOnCalletecCloud;

    public string? LocalRenderStateLine =>
        Activity.IsBusy && ShowsLocalMachineReadout ? RenderingOnThisComputer : null;

    /// <summary>
    /// Ends any earlier rented render, which bumps _renderGeneration, and returns the bumped value
    /// as this render's generation.
    /// </summary>
    private int BeginRender()
    {
        EndRentedRender();
        return _renderGeneration;
    }

    /// <summary>
    /// Only a remote choice consults the road; otherwise this just starts the local machine readout
    /// and returns null. A missing road service yields NoRule. A non-local decision enters the
    /// rented readout only when RentedRender.Enter accepts the card, and then the local machine is
    /// never started.
    /// </summary>
    private async Task<RenderRoadDecision?> ChooseRenderRoadAsync(CancellationToken cancellationToken)
    {
        RenderRoadDecision? road = null;
        if (_executionChoice?.Choice is RemoteExecutionChoice.OnARentedGpu)
        {
            _renderRoadPending = true;
            NotifyRentedRenderChanged();
            RenderRoadDecision decision;
            try
            {
                decision = _renderRoad is { } renderRoad
                    ? await renderRoad.DecideAsync(cancellationToken).ConfigureAwait(true)
                    : RenderRoadDecision.NoRule;
            }
            catch
            {
                // The pending flag must drop before rethrowing, cancellation included, or the
                // local readout stays hidden.
                _renderRoadPending = false;
                NotifyRentedRenderChanged();
                throw;
            }

            _renderRoadPending = false;
            LastRenderRoad = decision;
            road = decision;
            if (!decision.IsLocal)
            {
                if (RentedRender.Enter(_rentedGpu?.Choice?.Card, null, _providerChoice?.SelectedProviderId))
                {
                    EnterRentedRender();
                    return road;
                }
            }

            // Reached for a local decision or a card Enter refused; raising now shows the readouts
            // again since pending is off, and the local machine starts below.
            NotifyRentedRenderChanged();
        }

        Machine?.Start();
        return road;
    }

    /// <summary>
    /// When one progress carries both flags, Left wins and Entered is ignored.
    /// </summary>
    private void ApplyRentedFacts(JobProgress progress)
    {
        var change = RentedRender.Apply(progress);
        if (change.HasFlag(RentedReadoutChange.Left))
        {
            LeaveRentedRender();
            return;
        }

        if (change.HasFlag(RentedReadoutChange.Entered))
            EnterRentedRender();
    }

    /// <summary>
    /// The generation is bumped on every call; properties are raised only when a rented render was
    /// showing, since otherwise nothing visible changed.
    /// </summary>
    private void EndRentedRender()
    {
        _renderGeneration++;
        StopRentedWaitTicker();
        var wasRented = RendersOnARentedGpu;
        RentedRender.Clear();
        if (wasRented)
            NotifyRentedRenderChanged();
    }

    /// <summary>
    /// Local sampling stops and its peak is forgotten so a later local readout does not show a peak
    /// from before the rented run.
    /// </summary>
    private void EnterRentedRender()
    {
        NotifyRentedRenderChanged();
        Machine?.Stop();
        Machine?.ForgetPeak();
        EnsureRentedWaitTicker();
    }

    /// <summary>
    /// The local machine resumes only if activity is still busy.
    /// </summary>
    private void LeaveRentedRender()
    {
        NotifyRentedRenderChanged();
        StopRentedWaitTicker();
        if (Activity.IsBusy)
            Machine?.Start();
    }

    private void NotifyRentedRenderChanged()
    {
        OnPropertyChanged(nameof(RendersOnARentedGpu));
        OnPropertyChanged(nameof(RenderRoadPending));
        OnPropertyChanged(nameof(HasMachineReadout));
        OnPropertyChanged(nameof(ShowsLocalMachineReadout));
        OnPropertyChanged(nameof(LocalRenderStateLine));
    }

    /// <summary>
    /// A running ticker is kept. The timer fires off the dispatcher, so Refresh is posted back;
    /// RentedWaitTick is both the first delay and the period.
    /// </summary>
    private void EnsureRentedWaitTicker()
    {
        if (_rentedWaitTicker is not null) return;
        _rentedWaitTicker = _clock.CreateTimer(_ => _dispatcher.Post(() => RentedRender.Refresh()), null, RentedWaitTick, RentedWaitTick);
    }

    /// <summary>
    /// Does nothing extra when no ticker exists.
    /// </summary>
    private void StopRentedWaitTicker()
    {
        _rentedWaitTicker?.Dispose();
        _rentedWaitTicker = null;
    }

    /// <summary>
    /// Side effects fire only on an actual change: the link visibility, the resume command's
    /// CanExecute and the whole frame.
    /// </summary>
    public bool IsCreditPaused
    {
        get => _isCreditPaused;
        private set
        {
            if (SetProperty(ref _isCreditPaused, value))
            {
                OnPropertyChanged(nameof(ShowsCreditPauseLink));
                _creditResumeCommand.NotifyCanExecuteChanged();
                RaiseFrame();
            }
        }
    }

    public string? CreditPauseNotice
    {
        get => _creditPauseNotice;
        private set => SetProperty(ref _creditPauseNotice, value);
    }

    public bool ShowsCreditPauseLink => IsCreditPaused && _cloudGpu is not null;

    public IAsyncRelayCommand CreditResumeCommand => _creditResumeCommand;

    public IRelayCommand OpenCloudGpuCommand => _openCloudGpuCommand;

    /// <summary>
    /// Sets only the notice and flag; with no captured request, CreditResumeAsync does nothing.
    /// </summary>
    internal void ReportCreditPause(string notice)
    {
        CreditPauseNotice = notice;
        IsCreditPaused = true;
    }

    /// <summary>
    /// NotifyCanExecuteChanged is raised here too because IsCreditPaused may already be true, and
    /// then its setter raises nothing.
    /// </summary>
    internal void CaptureCreditPause(JobRequest request, JobProgress progress)
    {
        _creditPausedRenderRequest = request;
        _creditPauseCheckpoint = progress.CreditPauseCheckpoint;
        CreditPauseNotice = progress.Message;
        IsCreditPaused = true;
        _creditResumeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The flag drops first, then notice, request and checkpoint, so a later resume has nothing to
    /// replay.
    /// </summary>
    internal void ClearCreditPause()
    {
        IsCreditPaused = false;
        CreditPauseNotice = null;
        _creditPausedRenderRequest = null;
        _creditPauseCheckpoint = null;
    }

    /// <summary>
    /// Keeps the pause and the captured request, so resume can be tried again; note the copy takes
    /// the shortfall before the available amount.
    /// </summary>
    internal void ReportCreditResumeStillShort(decimal availableUsd, decimal shortfallUsd)
    {
        CreditPauseNotice = RentedCreditPauseCopy.StillShort(shortfallUsd, availableUsd);
        IsCreditPaused = true;
        _creditResumeCommand.NotifyCanExecuteChanged();
    }

    internal void ReportCreditResumeRefused(string notice)
    {
        CreditPauseNotice = notice;
        IsCreditPaused = true;
        _creditResumeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Builds a new ordinal dictionary from the request's parameters, sets resume to true, and adds
    /// checkpoint only when non-blank. Example: {seed=1} with checkpoint "c" gives {seed=1,
    /// resume=true, checkpoint=c}; with a blank checkpoint any checkpoint key already in the
    /// request stays.
    /// </summary>
    private static JobRequest WithCreditPauseResume(JobRequest request, string? checkpoint)
    {
        var parameters = new Dictionary<string, string>(request.Parameters, StringComparer.Ordinal)
        {
            ["resume"] = "true"
        };

        if (!string.IsNullOrWhiteSpace(checkpoint))
            parameters["checkpoint"] = checkpoint!;

        return request with { Parameters = parameters };
    }

    /// <summary>
    /// Null throws; the link and open command re-evaluate now that a surface exists.
    /// </summary>
    public void AttachCloudGpu(DradeDor.Navigation.ICloudGpuSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        _cloudGpu = surface;
        _openCloudGpuCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowsCreditPauseLink));
    }

    private void OpenCloudGpu() => _cloudGpu?.Show();

    /// <summary>
    /// Does nothing without a captured request, as after ReportCreditPause alone or
    /// ClearCreditPause.
    /// </summary>
    private async Task CreditResumeAsync()
    {
        if (_creditPausedRenderRequest is null)
            return;

        await RenderFromCreditPauseAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Needs a non-retired library row for the selected run, a library and factory, no retirement
    /// already open, and that row not being rendered.
    /// </summary>
    public bool CanRetire
    {
        get
        {
            var entry = EntryFor(_selectedRun);
            return entry is not null && _retirement is null && !IsBeingRendered(entry);
        }
    }

    /// <summary>
    /// Ordinal compare of the row key to the entry id; an empty or null key never matches.
    /// </summary>
    private bool IsBeingRendered(LibraryEntry entry) =>
        _isRendering && _renderingLikenessKey is { Length: > 0 } key && string.Equals(key, entry.Id, StringComparison.Ordinal);

    /// <summary>
    /// Stored as a library row key so IsBeingRendered can compare it with entry ids.
    /// </summary>
    private void RenderingLikeness(string? likenessKey)
    {
        _renderingLikenessKey = RowKeyOf(likenessKey);
        RefreshRetireGate();
    }

    /// <summary>
    /// Prefers the selected run when its key matches, else the first run with that key; returns
    /// that run's row id, or the given key when no run or row is found. Null or empty comes back
    /// unchanged.
    /// </summary>
    private string? RowKeyOf(string? likenessKey)
    {
        if (string.IsNullOrEmpty(likenessKey)) return likenessKey;
        var run = _selectedRun is not null && string.Equals(_selectedRun.LikenessKey, likenessKey, StringComparison.Ordinal)
                    ? _selectedRun
                    : _availableRuns.FirstOrDefault(option => string.Equals(option.LikenessKey, likenessKey, StringComparison.Ordinal));
        var row = run is null ? null : RowFor(run);
        return row?.Id ?? likenessKey;
    }

    /// <summary>
    /// A shared legacy folder holding the run's checkpoint returns at once, even if an exact-key
    /// entry came earlier; otherwise the first entry whose id equals the run key. An empty key
    /// gives null.
    /// </summary>
    private LibraryEntry? RowFor(TrainedRunOption run)
    {
        if (_library is null || run.LikenessKey.Length == 0) return null;

        LibraryEntry? asRecorded = null;
        foreach (var entry in _library.Entries)
        {
            if (LikenessKeys.IsSharedLegacyFolder(entry.Id) && HoldsCheckpoint(entry.Id, run.CheckpointPath)) return entry;
            asRecorded ??= string.Equals(entry.Id, run.LikenessKey, StringComparison.Ordinal) ? entry : null;
        }
        return asRecorded;
    }

    /// <summary>
    /// A blank checkpoint, or a path OwnedPath.IsInside rejects with one of these exceptions, reads
    /// as not held.
    /// </summary>
    private static bool HoldsCheckpoint(string folder, string? checkpoint)
    {
        try { return !string.IsNullOrWhiteSpace(checkpoint) && OwnedPath.IsInside(checkpoint, folder); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    public IRelayCommand RetireCommand => _retireLikenessCommand;

    /// <summary>
    /// IsRetiring and the retire gate follow every change.
    /// </summary>
    public RetirementViewModel? Retirement
    {
        get => _retirement;
        private set
        {
            if (SetProperty(ref _retirement, value))
            {
                OnPropertyChanged(nameof(IsRetiring));
                RefreshRetireGate();
            }
        }
    }

    public bool IsRetiring => _retirement is not null;

    /// <summary>
    /// Retired rows give null, so they cannot be offered for retirement again.
    /// </summary>
    private LibraryEntry? EntryFor(TrainedRunOption? run)
    {
        if (_library is null || _retirementFactory is null || run is null) return null;
        var row = RowFor(run);
        return row is not null && row.State is not LikenessState.Retired ? row : null;
    }

    /// <summary>
    /// For a shared legacy folder whose name differs from the run's display name, the entry takes
    /// the run's name when it is one of the folder's recorded names; any other entry is returned
    /// unchanged.
    /// </summary>
    private LibraryEntry AsAsked(LibraryEntry entry, TrainedRunOption? run) =>
        run is not null && LikenessKeys.IsSharedLegacyFolder(entry.Id)
            && !string.Equals(run.LikenessDisplay, entry.Name, StringComparison.Ordinal)
            && _library is ILikenessRecordedNames names
            && names.RecordedNamesOf(entry.Id).Contains(run.LikenessDisplay, StringComparer.Ordinal)
                ? entry with { Name = run.LikenessDisplay }
                : entry;

    private void BeginRetireLikeness() => BeginRetireLikeness(_selectedRun);

    /// <summary>
    /// Returns silently without an entry or while a retirement is open. While that likeness renders
    /// it tells the user through the notice host or a status toast. Without a notice host the
    /// surface opens at once without asking. The confirm callback re-checks, because the likeness
    /// may be retired or start rendering while the question is open.
    /// </summary>
    private void BeginRetireLikeness(TrainedRunOption? run)
    {
        var entry = EntryFor(run);
        if (entry is null || _retirementFactory is null || _retirement is not null) return;
        if (IsBeingRendered(entry))
        {
            if (_notice is null) { Status.Post(RetireDuringRenderCopy, ToastSeverity.Info); return; }
            _notice.Show(Notice.Answer(RetireRefusedHeading, RetireDuringRenderCopy));
            return;
        }

        var surface = _retirementFactory.Create(AsAsked(entry, run));
        if (_notice is null)
        {
            Open(surface);
            return;
        }
        // An unavailable surface with no Reason falls through to the question below.
        if (surface.RetireAvailability is { IsAvailable: false } closed and { Reason: { } reason })
        {
            _notice.Show(Notice.Answer(RetireRefusedHeading, reason));
            return;
        }
        _notice.Show(Notice.Decision(
            RetireAskHeading,
            surface.ConfirmPrompt + " Finished scenes stay.",
            "Delete",
            () =>
            {
                if (_retirement is not null) return;
                var current = EntryFor(run);
                if (current is null || IsBeingRendered(current)) return;
                Open(surface);
                surface.BeginAgreed();
            },
            "Keep it"));
    }

    /// <summary>
    /// Closed is subscribed before assignment; OnRetirementClosed unsubscribes and clears it.
    /// </summary>
    private void Open(RetirementViewModel surface)
    {
        surface.Closed += OnRetirementClosed;
        Retirement = surface;
    }

    private void OnRetirementClosed(object? sender, EventArgs e)
    {
        if (sender is RetirementViewModel closed) closed.Closed -= OnRetirementClosed;
        Retirement = null;
        // A retired likeness's runs leave the list: the trained runs are read again.
        OnLibraryEntriesChanged();
    }

    /// <summary>
    /// With a runs source, runs are reprojected and refreshed; without one only the retire gate
    /// refreshes.
    /// </summary>
    private void OnLibraryEntriesChanged()
    {
        _trainedRuns?.Reproject();
        if (_trainedRuns is not null) RefreshAvailableRuns();
        else RefreshRetireGate();
    }

    /// <summary>
    /// Also resyncs likeness rows after raising the gate.
    /// </summary>
    private void RefreshRetireGate()
    {
        OnPropertyChanged(nameof(CanRetire));
        _retireLikenessCommand.NotifyCanExecuteChanged();
        SyncLikenesses();
    }

    public IReadOnlyList<ScenesStepItem> Steps { get; }

    public ScenesStep Step => _step;

    object? IScreenWithSteps.CurrentStep => Step;

    public bool IsFrameStep => _step == ScenesStep.Frame;

    /// <summary>
    /// Frame choices show only when no likeness gap is open.
    /// </summary>
    public bool ShowsFrameChoices => IsFrameStep && Gap == LikenessGap.None;

    public bool IsSceneStep => _step == ScenesStep.Scene;

    public bool IsPicturesStep => _step == ScenesStep.Pictures;

    /// <summary>
    /// With runs, a selected run counts; with none, a non-blank checkpoint path counts instead.
    /// </summary>
    public bool HasLikenessChosen => _selectedRun is not null || (!HasAvailableRuns && !string.IsNullOrWhiteSpace(_checkpoint));

    public bool ShowsNoLikeness => !HasAvailableRuns && string.IsNullOrWhiteSpace(_checkpoint);

    public bool ShowsNoLikenessState => Gap != LikenessGap.None && !IsPicturesStep;

    public bool HasPicturesToShow => _gallery.Images.Count > 0 || ShowsMaking || ShowsOutcome;

    /// <summary>
    /// The new-likeness button shows only for the NoLikeness and Gone gaps.
    /// </summary>
    public bool ShowsNewLikenessButton => ShowsNoLikenessState && Gap is LikenessGap.NoLikeness or LikenessGap.Gone;

    public bool ShowsNextToScene => ShowsFrameChoices;

    public bool NewSceneIsPrimary => IsPicturesStep && !ShowsMaking && !ShowsFailure && !ShowsCreditPause;

    public bool ShowsNewScene => IsPicturesStep && !ShowsMaking;

    public bool CanOpenNewLikeness => _photographs is not null;

    public bool CanOpenSettings => _settingsSurface is not null;

    public event EventHandler? SceneBoxFocusRequested;

    /// <summary>
    /// Moves only Frame to Scene; the guard repeats CanExecute for direct calls.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next()
    {
        if (!CanGoNext()) return;
        GoTo(ScenesStep.Scene);
    }

    private bool CanGoNext() => _step == ScenesStep.Frame && HasLikenessChosen;

    /// <summary>
    /// From Pictures it returns to Scene when a likeness is chosen, else to Frame; from Scene it
    /// returns to Frame.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        if (!CanGoBack()) return;
        GoTo(_step == ScenesStep.Pictures && HasLikenessChosen ? ScenesStep.Scene : ScenesStep.Frame);
    }

    private bool CanGoBack() => _step != ScenesStep.Frame;

    /// <summary>
    /// Refused while making; goes to Scene or Frame and raises the focus request even when the
    /// target is Frame.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartNewScene))]
    private void NewScene()
    {
        if (!CanStartNewScene()) return;
        GoTo(HasLikenessChosen ? ScenesStep.Scene : ScenesStep.Frame);
        SceneBoxFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    private bool CanStartNewScene() => !ShowsMaking;

    [RelayCommand(CanExecute = nameof(CanGoToStep))]
    private void GoToStep(ScenesStepItem? item)
    {
        if (item is null || !CanGoToStep(item)) return;
        GoTo(item.Step);
    }

    /// <summary>
    /// The current step is never a target. Pictures needs something to show; earlier steps allow
    /// Frame always and others only with a likeness; a later step must be the next one and pass
    /// CanGoNext, which only holds from Frame.
    /// </summary>
    private bool CanGoToStep(ScenesStepItem? item)
    {
        if (item is null || item.Step == _step) return false;
        if (item.Step == ScenesStep.Pictures) return HasPicturesToShow;
        if (item.Step < _step) return item.Step == ScenesStep.Frame || HasLikenessChosen;
        return item.Step == _step + 1 && CanGoNext();
    }

    [RelayCommand(CanExecute = nameof(CanOpenNewLikeness))]
    private void OpenNewLikeness() => _photographs?.Show();

    /// <summary>
    /// When the activity error classifies as a named-tools gap, settings open at that gap with the
    /// Scene origin; otherwise plainly.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenSettings))]
    private void OpenSettings()
    {
        if (_settingsSurface is null) return;
        if (NamedToolsGapClassifier.Classify(Activity.Error) is { } gap)
            _settingsSurface.Show(gap, NamedToolsGapOrigin.Scene);
        else
            _settingsSurface.Show();
    }

    /// <summary>
    /// Null throws; the command and property are raised so the new-likeness button enables.
    /// </summary>
    public void AttachPhotographs(IPhotographsSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        _photographs = surface;
        OpenNewLikenessCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanOpenNewLikeness));
    }

    /// <summary>
    /// Null throws; the command and property are raised so the settings button enables.
    /// </summary>
    public void AttachSettings(ISettingsSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        _settingsSurface = surface;
        OpenSettingsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanOpenSettings));
    }
}
