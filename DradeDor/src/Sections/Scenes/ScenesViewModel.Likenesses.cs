/*
 * Groups trained runs into a list of likenesses and keeps one followed likeness id in step with
 * that list. It works out whether the followed likeness is missing, training or untrained, and
 * picks a face picture for each likeness from the gallery. It also decides whether scenes are
 * offered on the cloud tier, and whether sign-in, a tier picker or a retry prompt should show.
 * RebuildLikenesses rebuilds the list and then calls sync, face, follow, default-selection and gap
 * steps in that order. Cloud events are posted to the dispatcher, and they start tier or time
 * refreshes whose overlap is tracked by two read counters.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Threading;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Diagnostics;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;

namespace DradeDor.Sections.Scenes;

public sealed partial class ScenesViewModel : ObservableObject, IDisposable, ICalletecCloudQualitySpeedHost, IScreenWithSteps
{
    /// <summary>
    /// The heading depends on Gap. When nothing is followed, the wording depends only on whether
    /// the gallery already holds images.
    /// </summary>
    public string NoLikenessTitle => Gap switch
    {
        LikenessGap.Training => FollowedName + " is training",
        LikenessGap.NotTrained => FollowedName + " is not trained yet",
        LikenessGap.Gone => NoLikenessLeftHeading,
        _ => _gallery.Images.Count > 0 ? NoLikenessLeftHeading : NoLikenessHeading,
    };

    /// <summary>
    /// Gives null for None and NoLikeness, so only a followed likeness that is not listed gets an
    /// explanatory line.
    /// </summary>
    string? FollowedGapLine => Gap switch
    {
        LikenessGap.Training or LikenessGap.NotTrained =>
            "Scenes opens once " + FollowedName + " is trained.",
        LikenessGap.Gone =>
            FollowedName + " is no longer on this machine. Choose another likeness in the menu, or make a new one.",
        _ => null,
    };

    /// <summary>
    /// When the followed likeness is not listed, the result depends on whether it was listed at any
    /// time since it was last followed.
    /// </summary>
    internal LikenessGap Gap
    {
        get
        {
            // With nothing followed, or with the followed likeness present, the result only
            // separates an empty list from a normal one.
            if (_followedLikenessId == null || _likenesses.Any(IsFollowed))
                return ShowsNoLikeness ? LikenessGap.NoLikeness : LikenessGap.None;
            // If it was never listed: a Pictures part still training gives Training, and a Ready
            // part gives Gone because it is trained but has no run here. Anything else, including
            // a missing entry, gives NotTrained.
            if (!_followedWasListed)
                return _followedEntry?.StateOf(LikenessParts.Pictures)
                    is LikenessPartState.Training ? LikenessGap.Training
                    : _followedEntry?.StateOf(LikenessParts.Pictures)
                        is LikenessPartState.Ready ? LikenessGap.Gone
                        : LikenessGap.NotTrained;
            // The likeness was listed earlier and is now absent, for example after a delete, so it
            // counts as gone whatever its entry says.
            return LikenessGap.Gone;
        }
    }

    /// <summary>
    /// Falls back from the entry's name to the name remembered while the likeness was listed, then
    /// to generic text. Empty names are skipped.
    /// </summary>
    string FollowedName =>
        _followedEntry?.Name is { Length: > 0 } name ? name
        : _followedName is { Length: > 0 } held ? held
        : "This likeness";

    void RaiseLikenessGap()
    {
        OnPropertyChanged(nameof(NoLikenessTitle));
        OnPropertyChanged(nameof(NoTrainedRunNote));
        RaiseStepBar();
        // While any gap exists, the scene step is left for the Frame step so that scenes never
        // show without a usable likeness.
        if (Gap != LikenessGap.None && IsSceneStep)
            GoTo(ScenesStep.Frame);
    }

    /// <summary>
    /// Created once and reused, so bindings always see the same read-only view over _likenesses.
    /// </summary>
    public ReadOnlyObservableCollection<ScenesLikeness> Likenesses =>
        _likenessesView ??= new(_likenesses);

    public string? FollowedLikenessId => _followedLikenessId;

    public bool ShowsSubjectChoice =>
        _selectedRun != null && _subjectOptions.Count > 1;

    public ScenesLikeness? ChosenLikeness =>
        _likenesses.FirstOrDefault(likeness => likeness.IsSelected);

    /// <summary>
    /// A likeness that is being renamed takes the pane ahead of the chosen one, so the rename field
    /// stays visible.
    /// </summary>
    public ScenesLikeness? PaneLikeness =>
        _likenesses.FirstOrDefault(likeness => likeness.IsRenaming) is { } renaming ? renaming
        : ChosenLikeness;

    public bool ShowsPaneSubjectChoice =>
        ShowsSubjectChoice && PaneLikeness == ChosenLikeness;

    /// <summary>
    /// Prefers the selected run's display name and falls back to the chosen likeness's name, then
    /// to an empty string.
    /// </summary>
    public string ChosenLikenessName =>
        _selectedRun?.LikenessDisplay ?? ChosenLikeness?.Name ?? string.Empty;

    /// <summary>
    /// For example, the descriptor "woman" gives " · woman". Blank descriptors give no suffix.
    /// </summary>
    public string ChosenSubjectSuffix =>
        string.IsNullOrWhiteSpace(_descriptor) ? string.Empty : " · " + _descriptor;

    public string? ChosenFacePath => ChosenLikeness?.FacePath;

    public string ChosenRunDay => ChosenLikeness?.MadeOnDay ?? string.Empty;

    public bool ShowsRunLine => ChosenLikeness is not null;

    public bool ShowsRunChange => ChosenLikeness?.HasRunChoice == true;

    public bool ShowsLikenessMenu => ChosenLikeness?.HasMenu == true;

    public string ChangeRunSpokenName =>
        string.Create(CultureInfo.CurrentCulture, $"Change the run, {ChosenRunDay}");

    public string LikenessMenuSpokenName =>
        string.Create(CultureInfo.CurrentCulture, $"More for {ChosenLikenessName}");

    /// <summary>
    /// A blank id clears following. Ids are compared case-insensitively.
    /// </summary>
    public void FollowLikeness(string? likenessId, LikenessEntry? entry = null)
    {
        var id = string.IsNullOrWhiteSpace(likenessId) ? null : likenessId;
        // _followedWasListed is reset only when the id really changes. Following the same id again
        // keeps the distinction between Gone and NotTrained.
        if (!string.Equals(_followedLikenessId, id, StringComparison.OrdinalIgnoreCase))
        {
            _followedLikenessId = id;
            _followedWasListed = false;
            OnPropertyChanged(nameof(FollowedLikenessId));
        }
        // The entry is kept only when its Id matches the followed id. A mismatched or missing
        // entry is dropped, which makes Gap fall back to NotTrained.
        _followedEntry = id != null && entry != null
            && string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase)
            ? entry
            : null;
        ShowFollowedLikeness();
    }

    internal void ShowLikeness(ScenesLikeness likeness)
    {
        ArgumentNullException.ThrowIfNull(likeness);
        // A likeness without its own id is followed as "legacy:" plus its key, which is the form
        // IsFollowed matches.
        FollowLikeness(likeness.LikenessId ?? "legacy:" + likeness.Key);
    }

    /// <summary>
    /// Legacy ids match only likenesses that have no LikenessId, compared by key. All other ids go
    /// through SameLikeness.
    /// </summary>
    bool IsFollowed(ScenesLikeness likeness) =>
        _followedLikenessId is { } followed
        && (LikenessEntry.IsLegacyId(followed)
            ? likeness.LikenessId == null && string.Equals(
                "legacy:" + likeness.Key, followed, StringComparison.OrdinalIgnoreCase)
            : SameLikeness(likeness.LikenessId, followed));

    void ShowFollowedLikeness()
    {
        if (_followedLikenessId is not { } followed)
            return;
        var likeness = _likenesses.FirstOrDefault(IsFollowed);
        // Any rename in progress on a different likeness ends, so only the followed one can stay
        // in rename.
        foreach (var renaming in _likenesses.Where(other => other.IsRenaming && other != likeness).ToList())
            EndRename(renaming);
        if (likeness is not null)
        {
            // Marks the likeness as listed and remembers its name, so Gap and FollowedName still
            // work after it disappears from the list.
            _followedWasListed = true;
            _followedName = likeness.Name;
            // Selects only when this likeness is not already chosen, so a run the user picked
            // among several is not replaced by the likeness's default Run.
            if (!likeness.IsSelected)
                SelectedRun = likeness.Run;
        }
        else
        {
            // The followed likeness is absent, so the selection and checkpoint are cleared rather
            // than left on an unrelated likeness.
            if (_selectedRun is not null)
                SelectedRun = null;
            Checkpoint = null;
        }
        RaiseLikenessGap();
    }

    [RelayCommand]
    void ChooseRun(ScenesRunOption? option)
    {
        // Ignores options that belong to a likeness other than the chosen one, and ignores the run
        // that is already selected.
        if (option == null || option.Likeness != ChosenLikeness || _selectedRun == option.Run)
            return;
        SelectedRun = option.Run;
    }

    [RelayCommand]
    void AskRetire(ScenesLikeness? likeness)
    {
        if (likeness == null)
            return;
        BeginRetireLikeness(likeness.Run);
    }

    /// <summary>
    /// Returns false, without asking, when nothing is chosen or the chosen likeness cannot be
    /// retired.
    /// </summary>
    internal bool AskToDeleteChosen()
    {
        if (ChosenLikeness is not { CanRetire: true } likeness)
            return false;
        AskRetireCommand.Execute(likeness);
        return true;
    }

    /// <summary>
    /// Returns whether renaming actually started, because the command may leave IsRenaming false.
    /// </summary>
    internal bool BeginRenameOfChosen()
    {
        if (ChosenLikeness is not { CanRename: true } likeness)
            return false;
        BeginRenameCommand.Execute(likeness);
        return likeness.IsRenaming;
    }

    void RebuildLikenesses()
    {
        // Runs are grouped case-insensitively by LikenessKey, and a blank key falls back to
        // "name:" plus the display name. For example, runs A (k1), B (blank key, "Mia") and C (K1)
        // give k1:[A,C] and name:Mia:[B], in that order.
        var byKey = new Dictionary<string, List<TrainedRunOption>>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var option in _availableRuns)
        {
            var key = string.IsNullOrWhiteSpace(option.LikenessKey) ? "name:" + option.LikenessDisplay : option.LikenessKey;
            if (!byKey.TryGetValue(key, out var group))
            {
                group = new List<TrainedRunOption>();
                byKey[key] = group;
                order.Add(key);
            }
            group.Add(option);
        }

        // A likeness being renamed is kept as the same object while its key survives, so its edit
        // state is not lost. If its key is gone, the list is rebuilt and the rename ends.
        ScenesLikeness? kept =
            _likenesses.FirstOrDefault(likeness => likeness.IsRenaming);
        if (kept != null && byKey.TryGetValue(kept.Key, out var runs))
        {
            kept.Adopt(runs);
            ListAround(kept, order, byKey);
        }
        else
        {
            _likenesses.Clear();
            foreach (var key in order)
                _likenesses.Add(new ScenesLikeness(key, byKey[key]));
            if (kept != null)
                EndRename(kept);
        }

        // Flags are synced before faces, follow and the default selection. The gap is raised last,
        // once selection has settled.
        SyncLikenesses();
        RefreshLikenessFaces();
        ShowFollowedLikeness();
        ShowNewestWhenNoneIsNamed();
        RaiseLikenessGap();
    }

    /// <summary>
    /// Picks the first listed likeness only when no run is selected and nothing is followed.
    /// </summary>
    void ShowNewestWhenNoneIsNamed()
    {
        if (_selectedRun == null && _followedLikenessId == null && _likenesses.Count > 0)
            SelectedRun = _likenesses[0].Run;
    }

    /// <summary>
    /// Removes every item except kept, then inserts fresh items in key order. The insert index
    /// still advances past kept's key, so kept lands at its own position. For example, order
    /// [a,k,b] gives a at 0, a skip to 2, then b at 2, producing [a,k,b].
    /// </summary>
    void ListAround(ScenesLikeness kept, List<string> order, Dictionary<string, List<TrainedRunOption>> byKey)
    {
        for (var i = _likenesses.Count - 1; i >= 0; i--)
            if (_likenesses[i] != kept)
                _likenesses.RemoveAt(i);
        var at = 0;
        foreach (var key in order)
        {
            if (!string.Equals(key, kept.Key, StringComparison.OrdinalIgnoreCase))
                _likenesses.Insert(at, new ScenesLikeness(key, byKey[key]));
            at++;
        }
    }

    void SyncLikenesses()
    {
        foreach (var likeness in _likenesses)
        {
            // A likeness is chosen when its runs contain the selected run, so at most the likeness
            // owning that run is chosen.
            var chosen = _selectedRun != null && likeness.Runs.Contains(_selectedRun);
            if (chosen)
                likeness.RenderWith(_selectedRun!);
            likeness.IsSelected = chosen;
            likeness.SubjectSuffix = chosen
                ? ChosenSubjectSuffix
                : " · " + likeness.Run.SubjectWord;
            // Retiring needs an entry for the run and no retirement already underway.
            likeness.CanRetire = EntryFor(likeness.Run) != null && _retirement == null;
            // Renaming needs the identities service and a real LikenessId, so legacy likenesses
            // cannot be renamed. Any rename that is no longer allowed is cancelled just below.
            likeness.CanRename = _identities != null && likeness.LikenessId != null;
            if (!likeness.CanRename && likeness.IsRenaming)
                likeness.IsRenaming = false;
        }
        OnPropertyChanged(nameof(ChosenLikeness));
        RaisePaneLikeness();
        OnPropertyChanged(nameof(ChosenLikenessName));
        OnPropertyChanged(nameof(ChosenSubjectSuffix));
        OnPropertyChanged(nameof(ChosenFacePath));
        OnPropertyChanged(nameof(ChosenRunDay));
        OnPropertyChanged(nameof(ShowsRunLine));
        OnPropertyChanged(nameof(ShowsRunChange));
        OnPropertyChanged(nameof(ShowsLikenessMenu));
        OnPropertyChanged(nameof(ChangeRunSpokenName));
        OnPropertyChanged(nameof(LikenessMenuSpokenName));
        OnPropertyChanged(nameof(ShowsSubjectChoice));
        RaiseStepBar();
    }

    void RaisePaneLikeness()
    {
        OnPropertyChanged(nameof(PaneLikeness));
        OnPropertyChanged(nameof(ShowsPaneSubjectChoice));
    }

    void RefreshLikenessFaces()
    {
        foreach (var likeness in _likenesses)
            likeness.FacePath = FaceFor(likeness);
        OnPropertyChanged(nameof(ChosenFacePath));
    }

    /// <summary>
    /// Prefers the newest gallery image showing exactly one face and otherwise takes the newest
    /// image of any kind. Images without a path are skipped. Returns null when nothing belongs to
    /// the likeness.
    /// </summary>
    string? FaceFor(ScenesLikeness likeness)
    {
        SceneImage? alone = null;
        SceneImage? any = null;
        foreach (var image in _gallery.Images)
        {
            if (!BelongsTo(image, likeness) || string.IsNullOrWhiteSpace(image.Path))
                continue;
            if (any == null || Newer(image, any))
                any = image;
            if (image.FaceCount == 1 && (alone == null || Newer(image, alone)))
                alone = image;
        }
        return (alone ?? any)?.DisplayPath;
    }

    /// <summary>
    /// A missing RenderedAt counts as the oldest possible time. On equal times the comparison is
    /// strict, so the image seen first is kept.
    /// </summary>
    static bool Newer(SceneImage candidate, SceneImage than) =>
        (candidate.RenderedAt ?? DateTimeOffset.MinValue) > (than.RenderedAt ?? DateTimeOffset.MinValue);

    /// <summary>
    /// Needs a tier catalog and a selected provider id other than the excluded literal. A missing
    /// provider choice counts as not excluded.
    /// </summary>
    public bool UsesCalletecCloudBranding =>
        _calletecTierCatalog != null && _providerChoice?.SelectedProviderId != "hostinger";

    public bool OffersCalletecCloudOnScenes =>
        UsesCalletecCloudBranding
        && _trainingSetupChoice?.Mode is CalletecTrainingSetupMode.CloudOnly or CalletecTrainingSetupMode.Both;

    public CalletecCloudTierPickerViewModel? CalletecCloudTierPicker => _calletecTierPicker;

    public bool ShowsCalletecCloudTierPicker =>
        OffersCalletecCloudOnScenes && IsCalletecCloudOnHere && CalletecCloudTierPicker != null;

    public IReadOnlyList<CalletecCloudQualitySpeedRowViewModel> CalletecCloudQualitySpeedRows =>
        _calletecQualitySpeedRows ?? Array.Empty<CalletecCloudQualitySpeedRowViewModel>();

    public bool ShowsCalletecCloudQualitySpeed =>
        UsesCalletecCloudBranding && CalletecCloudQualitySpeedRows.Count > 0;

    /// <summary>
    /// When capabilities are unknown, local rendering is treated as possible. The choice is hidden
    /// in cloud-only setups.
    /// </summary>
    public bool ShowsLocalRenderChoice =>
        (_scenesIslandCapabilities?.IsLocalCapable ?? true) && !IsCloudOnlySetup;

    bool IsCloudOnlySetup =>
        OffersCalletecCloudOnScenes && _trainingSetupChoice?.Mode == CalletecTrainingSetupMode.CloudOnly;

    public bool IsCalletecCloudOnHere =>
        CalletecCloudOnForOwner.Read(
            _calletecOptIn,
            _trainingSetupChoice?.Mode,
            _calletecCloudSession?.IsSignedIn == true);

    /// <summary>
    /// Null means cloud-only setup is not blocking. The message asks first to turn the cloud on,
    /// then asks for a tier.
    /// </summary>
    string? CloudOnlyWithheld
    {
        get
        {
            if (!IsCloudOnlySetup || _calletecCloudSession is not { IsSignedIn: true })
                return null;
            if (!IsCalletecCloudOnHere)
                return TurnOnCalletecCloudToMakeScenesCopy;
            return WithheldForATier ? NoTierChosenCopy : null;
        }
    }

    bool WithheldForATier =>
        IsCloudOnlySetup
        && _calletecCloudSession is { IsSignedIn: true }
        && IsCalletecCloudOnHere
        && string.IsNullOrWhiteSpace(_calletecTierSelection?.SelectedTierId);

    /// <summary>
    /// When the picker is not shown, the read result picks the message. Any state other than none
    /// served or unreachable reads as still loading.
    /// </summary>
    string NoTierChosenCopy =>
        ShowsCalletecCloudTierPicker ? ChooseCalletecCloudTierCopy
        : _calletecTiersRead switch
        {
            TiersRead.NoneServed => CalletecCloudHasNothingForScenesCopy,
            TiersRead.CouldNotRead => CalletecCloudNotReachedForScenesCopy,
            _ => ReadingCalletecCloudTiersCopy,
        };

    bool TiersReadNamesTryAgain =>
        !ShowsCalletecCloudTierPicker
        && _calletecTiersRead is TiersRead.NoneServed or TiersRead.CouldNotRead;

    /// <summary>
    /// The tier sentence only holds up rendering when nothing is rendering and no run is starting
    /// or running.
    /// </summary>
    bool RenderHeldByTierSentence =>
        !_isRendering
        && WithheldForATier
        && !(_runState?.Presence is RunPresence.Starting or RunPresence.Running);

    public bool ShowsCalletecCloudTryAgain =>
        IsSceneStep && TiersReadNamesTryAgain && RenderHeldByTierSentence;

    /// <summary>
    /// Created on first use. It can run only while no tiers read is in flight.
    /// </summary>
    public IAsyncRelayCommand TryCalletecCloudAgainCommand =>
        _tryCalletecCloudAgain ??= new AsyncRelayCommand(
            () => RefreshCalletecCloudScenesAsync(CancellationToken.None),
            () => !IsCalletecCloudTiersReadGoing);

    /// <summary>
    /// Every read increments the started counter, and the newest read copies its number into the
    /// finished counter when it ends, so unequal counters mean a read is still going.
    /// </summary>
    bool IsCalletecCloudTiersReadGoing =>
        Volatile.Read(ref _calletecTiersReadStarted) != Volatile.Read(ref _calletecTiersReadFinished);

    bool IsNewestCalletecCloudTiersRead(int read) =>
        read == Volatile.Read(ref _calletecTiersReadStarted);

    int BeginCalletecCloudTiersRead()
    {
        // The interlocked increment gives overlapping reads distinct numbers.
        var read = Interlocked.Increment(ref _calletecTiersReadStarted);
        _tryCalletecCloudAgain?.NotifyCanExecuteChanged();
        return read;
    }

    void EndCalletecCloudTiersRead(int read)
    {
        // Only the newest read records its end. For example, with reads 1 and 2 started, read 1
        // ending leaves finished at 0, so read 2 still counts as going.
        if (IsNewestCalletecCloudTiersRead(read))
            Volatile.Write(ref _calletecTiersReadFinished, read);
        _tryCalletecCloudAgain?.NotifyCanExecuteChanged();
    }

    internal void Shown()
    {
        RaiseCalletecCloudOffer();
        // Starts a background tiers read only when the cloud is offered, no read is going, and
        // tiers have not yet been served.
        if (OffersCalletecCloudOnScenes && !IsCalletecCloudTiersReadGoing && _calletecTiersRead != TiersRead.Served)
            _ = RefreshCalletecCloudScenesAsync(CancellationToken.None);
    }

    /// <summary>
    /// A missing session never asks for sign-in, because the pattern needs a session that is
    /// present and signed out.
    /// </summary>
    public bool NeedsCalletecCloudSignInOnScenes =>
        OffersCalletecCloudOnScenes
        && _calletecCloudSession is { IsSignedIn: false }
        && (_trainingSetupChoice?.Mode == CalletecTrainingSetupMode.CloudOnly || AsksForCalletecCloudRender);

    public CalletecCloudSignInStrip? CalletecCloudSignIn => _calletecCloudSignIn;

    public bool ShowsCalletecCloudSignInOnScenes =>
        NeedsCalletecCloudSignInOnScenes && _calletecCloudSignIn != null;

    public bool ShowsWhereItIsMade =>
        OffersCalletecCloudOnScenes
        && (ShowsCalletecCloudSignInOnScenes || ShowsCalletecCloudTierPicker
            || ShowsCalletecCloudQualitySpeed || ShowsCalletecCloudTime);

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // The retry prompt depends on the render block and the step, so it is re-announced with
        // either one.
        if (e.PropertyName is "RenderBlockedReason" or nameof(IsSceneStep))
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ShowsCalletecCloudTryAgain)));
        if (e.PropertyName is nameof(OffersCalletecCloudOnScenes)
            or nameof(ShowsCalletecCloudSignInOnScenes)
            or nameof(ShowsCalletecCloudTierPicker)
            or nameof(ShowsCalletecCloudQualitySpeed)
            or nameof(ShowsCalletecCloudTime))
        {
            // ShowsWhereItIsMade is announced only when its value flips, and base is called
            // directly so the extra notices do not pass back through these checks.
            var shows = ShowsWhereItIsMade;
            if (_shownWhereItIsMade != shows)
            {
                _shownWhereItIsMade = shows;
                base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ShowsWhereItIsMade)));
            }
        }
    }

    void AttachCalletecCloudSession(ICalletecCloudSession? session, ITechnicalRecord technicalRecord)
    {
        // Without a session, no sign-in strip is made, so ShowsCalletecCloudSignInOnScenes stays
        // false.
        if (session == null)
            return;
        _calletecCloudSession = session;
        _calletecCloudSignIn = new CalletecCloudSignInStrip(session, _dispatcher, technicalRecord, null);
        session.Changed += OnCalletecCloudSessionChanged;
    }

    void DetachCalletecCloudSession()
    {
        if (_calletecCloudSession != null)
            _calletecCloudSession.Changed -= OnCalletecCloudSessionChanged;
        _calletecCloudSignIn?.Dispose();
    }

    void AttachCalletecCloudProviderChoice()
    {
        if (_providerChoice != null)
            _providerChoice.Changed += OnCalletecCloudProviderChoiceChanged;
    }

    void DetachCalletecCloudProviderChoice()
    {
        // The flag is set before unsubscribing, so a handler already posted to the dispatcher
        // returns without acting.
        _providerChoiceLetGo = true;
        if (_providerChoice != null)
            _providerChoice.Changed -= OnCalletecCloudProviderChoiceChanged;
        UnsubscribeCalletecCloudScenesOptIn();
    }

    void UnsubscribeCalletecCloudScenesOptIn()
    {
        if (_calletecOptIn != null)
            _calletecOptIn.Changed -= OnCalletecCloudScenesOptInChanged;
        if (_calletecTierSelection != null)
            _calletecTierSelection.Changed -= OnCalletecCloudTierSelectionChanged;
        if (_calletecOptIn is ICalletecCloudPlacementStore placement)
            placement.EuropeOnlyChanged -= OnCalletecCloudEuropeOnlyChanged;
    }

    void OnCalletecCloudScenesOptInChanged(object? sender, EventArgs e) =>
        _dispatcher.Post(() =>
        {
            AnnounceCalletecCloudRenderGate();
            _ = RefreshCalletecCloudScenesAsync(CancellationToken.None);
        });

    void OnCalletecCloudTierSelectionChanged(object? sender, EventArgs e)
    {
        // The gate notice is posted to the dispatcher, but the time refresh starts at once
        // on the thread that raised the change.
        _dispatcher.Post(AnnounceCalletecCloudRenderGate);
        _ = RefreshCalletecCloudTimeAsync(CancellationToken.None);
    }

    void OnCalletecCloudEuropeOnlyChanged(object? sender, EventArgs e)
    {
        _ = RefreshCalletecCloudTimeAsync(CancellationToken.None);
    }

    void OnCalletecCloudProviderChoiceChanged(object? sender, EventArgs e) =>
        _dispatcher.Post(() =>
        {
            if (_providerChoiceLetGo)
                return;
            RaiseCalletecCloudOffer();
            RaiseSceneStylePicker();
            // Refreshes when the cloud is offered, and also when branding no longer applies, so
            // state left over from the cloud is refreshed.
            if (OffersCalletecCloudOnScenes || !UsesCalletecCloudBranding)
                _ = RefreshCalletecCloudScenesAsync(CancellationToken.None);
        });

    void OnCalletecCloudSessionChanged(object? sender, EventArgs e) =>
        _dispatcher.Post(() =>
        {
            AnnounceCalletecCloudRenderGate();
            _ = RefreshCalletecCloudScenesAsync(CancellationToken.None);
        });

    /// <summary>
    /// Re-announces the sign-in flags and the render availability, then reruns the render gate with
    /// the new session or opt-in state.
    /// </summary>
    void AnnounceCalletecCloudRenderGate()
    {
        OnPropertyChanged(nameof(NeedsCalletecCloudSignInOnScenes));
        OnPropertyChanged(nameof(ShowsCalletecCloudSignInOnScenes));
        OnPropertyChanged("RenderAvailability");
        RefreshRenderGate();
    }

    void SubscribeCalletecCloudScenesOptIn()
    {
        if (_calletecOptIn != null)
        {
            _calletecOptIn.Changed += OnCalletecCloudScenesOptInChanged;
        }
        if (_calletecTierSelection != null)
        {
            _calletecTierSelection.Changed += OnCalletecCloudTierSelectionChanged;
        }
        // This applies only when the opt-in store is also a placement store. A change to the
        // region setting refreshes the time estimate and nothing else.
        if (_calletecOptIn is ICalletecCloudPlacementStore placement)
        {
            placement.EuropeOnlyChanged += OnCalletecCloudEuropeOnlyChanged;
        }
    }
}
