/*
 * Keeps the training-lane, voice-offer and window-recording parts of the new-Likeness workbench in
 * step with shared stores and the UI thread. A lane choice is written to a shared lane store and
 * read back through its Changed event. Each change refreshes credit quotes whose async results are
 * kept only if no newer request has started; generation counters track this, and disposal bumps
 * them too. Once a training job id is known, a five-second timer posts bind reads to the
 * dispatcher until the server answers with something other than waiting, or twelve reads in a row
 * come back empty. A recording's sound can become a voice offer: an owned file is parked in a temp
 * folder, then deleted or moved into the Likeness's voice folder when the Owner answers. Recorded
 * frames reach the dataset through a single intake pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony.Passage;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Library.Voice;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Retirement;
using DradeDor.Sections.Work;
using DradeDor.Wizard;
using Calletec.Core.Cloud;
using Calletec.Core.Consent;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// The workbench an Owner builds a new Likeness at: the training lane and its cost,
/// the voice offered from a recording, and the window recording that feeds the dataset.
/// </summary>
public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, IScreenWithSteps, IWindowRecordingHost
{
    /// <summary>
    /// Whether the training cost shows: the lane is a real choice and the training is
    /// asked for on Calletec Cloud.
    /// </summary>
    public bool ShowsTrainCost => ShowsTrainLaneChoice && AsksForCalletecCloudTrain;

    /// <summary>The Standard lane's credit line, or null while not yet read.</summary>
    public string? StandardCreditCost { get => _standardCreditCost; private set => SetProperty(ref _standardCreditCost, value); }

    /// <summary>The Fast lane's credit line, or null while not yet read.</summary>
    public string? FastCreditCost { get => _fastCreditCost; private set => SetProperty(ref _fastCreditCost, value); }

    /// <summary>One calm line on what this Start's training is bound to, or null when not bound.</summary>
    public string? TrainLaneBindLine { get => _trainLaneBindLine; private set => SetProperty(ref _trainLaneBindLine, value); }

    /// <summary>True when the Owner has chosen Fast.</summary>
    public bool TrainLaneIsFast
    {
        // Reads the same backing flag as TrainLaneIsStandard, so the two always disagree and
        // exactly one is true.
        get => _trainLaneIsFast;
        set
        {
            // Writing false is ignored, and so is writing true while already Fast; the lane moves
            // only when this option is set true from Standard, so a pair of option buttons can
            // both write without undoing each other.
            if (!value || _trainLaneIsFast) return;
            _trainLaneIsFast = true;
            // Both names are raised because they share one flag.
            OnPropertyChanged(nameof(TrainLaneIsFast));
            OnPropertyChanged(nameof(TrainLaneIsStandard));
            // The store is told as well, so that other windows watching it follow, and so that its
            // Changed event comes back here as a no-op because the flag already matches.
            _calletecTrainLane?.SetLane(CalletecCloudTrainLane.Fast);
            // The estimate is started and not awaited; its own generation counter drops a stale
            // result.
            _ = RefreshCloudTrainEstimateAsync();
        }
    }

    /// <summary>True when the Owner has chosen Standard.</summary>
    public bool TrainLaneIsStandard
    {
        get => !_trainLaneIsFast;
        set
        {
            // Mirrors TrainLaneIsFast: only setting true while Fast moves the lane back to
            // Standard.
            if (!value || !_trainLaneIsFast) return;
            _trainLaneIsFast = false;
            OnPropertyChanged(nameof(TrainLaneIsFast));
            OnPropertyChanged(nameof(TrainLaneIsStandard));
            _calletecTrainLane?.SetLane(CalletecCloudTrainLane.Standard);
            _ = RefreshCloudTrainEstimateAsync();
        }
    }

    /// <summary>Bind the seams at Params handoff. Its existing voice preview is untouched.</summary>
    private void AttachTrainLane(ICalletecCloudOptInStore? optIn, ICalletecCloudTierSelectionStore? tierSelection,
        ICalletecCloudTrainLaneStore? lane, ICalletecCloudTrainLaneQuoter? quote, ICalletecCloudJobReader? reader)
    {
        // These store, quote and reader references are kept for the view model's life and unhooked
        // in DisposeTrainLane.
        _calletecOptIn = optIn;
        _calletecTierSelection = tierSelection;
        _calletecTrainLane = lane;
        _calletecTrainQuote = quote;
        _calletecJobReader = reader;
        // With no lane store the flag stays false, so Standard is shown.
        _trainLaneIsFast = lane?.Lane == CalletecCloudTrainLane.Fast;
        // A Start the Owner already chose on leaves its last answer with them.
        if (lane is not null && lane.LastTrainOnCalletecCloud) _lastTrainAskedForCalletecCloud = true;
        // Opt-in and tier changes share one handler, because either can change whether the lane
        // choice and its cost show.
        if (optIn is not null) optIn.Changed += OnTrainContextChanged;
        if (tierSelection is not null) tierSelection.Changed += OnTrainContextChanged;
        if (lane is not null)
        {
            lane.Changed += OnTrainLaneStoreChanged;
            // A job id left by an earlier Start means a bind may still be pending, so polling
            // starts at once instead of waiting for a store change.
            if (lane.LastTrainJobId is { Length: > 0 }) ArmTrainLaneBindRefresh();
        }
    }

    /// <summary>A seam's fact changed: re-read whether this is still a real choice and what it reads.</summary>
    private void OnTrainContextChanged(object? sender, EventArgs e)
    {
        // Events can still arrive after disposal until the handlers are removed, so a disposed
        // instance ignores them.
        if (_disposed) return;
        EnsureCloudTierWhenTrainingOnCloud();
        AnnounceExecutionChoiceChanged();
        OnPropertyChanged(nameof(ShowsTrainLaneChoice));
        OnPropertyChanged(nameof(ShowsTrainCost));
        // Quotes are only fetched while the train step is showing; other steps just re-raise
        // visibility.
        if (IsTrainStep) _ = RefreshTrainLaneQuoteAsync();
    }

    /// <summary>The lane store changed: another window of this Host may have chosen here. Stay a mirror.</summary>
    private void OnTrainLaneStoreChanged(object? sender, EventArgs e)
    {
        // The store is the source of truth here; this handler copies its lane into the flag rather
        // than writing back.
        if (_disposed) return;
        bool fast = _calletecTrainLane?.Lane == CalletecCloudTrainLane.Fast;
        // Properties are raised and the estimate refreshed only on a real difference, which keeps
        // the echo from this view model's own SetLane quiet.
        if (_trainLaneIsFast != fast)
        {
            _trainLaneIsFast = fast;
            OnPropertyChanged(nameof(TrainLaneIsFast));
            OnPropertyChanged(nameof(TrainLaneIsStandard));
            _ = RefreshCloudTrainEstimateAsync();
        }
        if (_calletecTrainLane?.LastTrainJobId is { Length: > 0 })
        {
            // A fresh job id restarts the miss count, so a new job gets its full twelve tries
            // before it is forgotten.
            _trainLaneBindUnanswered = 0;
            ArmTrainLaneBindRefresh();
            // Reads at once, while the timer covers later reads.
            _ = RefreshTrainLaneBindAsync();
        }
    }

    /// <summary>Refresh both lane credit costs and their user estimates.</summary>
    public async Task RefreshTrainLaneQuoteAsync(CancellationToken cancellationToken = default)
    {
        // Each call takes a new generation number; after the await a result is applied only if no
        // later call or disposal bumped the counter. For example, call A gets 4 and call B gets 5,
        // so A finishes, sees 5 and drops its answer.
        int generation = Interlocked.Increment(ref _trainLaneQuoteGeneration);
        // The per-user estimate is refreshed alongside, without waiting, and is guarded by its own
        // generation.
        _ = RefreshCloudTrainEstimateAsync(cancellationToken);
        if (_calletecTrainQuote is null) return;
        // A plan with zero or negative total steps asks the quoter without a step count.
        int? steps = _plan.TotalSteps > 0 ? _plan.TotalSteps : null;
        // ConfigureAwait(true) resumes on the captured context so the property setters below run
        // there.
        CalletecCloudTrainLaneQuote? quote = await _calletecTrainQuote.TryReadAsync(steps, cancellationToken).ConfigureAwait(true);
        if (generation != Volatile.Read(ref _trainLaneQuoteGeneration) || _disposed) return;
        // A failed or empty quote clears both lines, so no old cost outlives the quote it came
        // from.
        if (quote is null)
        {
            StandardCreditCost = null;
            FastCreditCost = null;
        }
        else
        {
            StandardCreditCost = CalletecCloudTrainLaneCopy.CreditCost(quote.StandardCredits);
            FastCreditCost = CalletecCloudTrainLaneCopy.CreditCost(quote.FastCredits);
        }
        // Visibility is re-raised after every quote, because whether the choice and cost show may
        // depend on what was read.
        OnPropertyChanged(nameof(ShowsTrainLaneChoice));
        OnPropertyChanged(nameof(ShowsTrainCost));
    }

    private CalletecCloudJobStartRequest CloudTrainQuoteRequest()
    {
        // The tier comes from the shared tier selection and may be null when none is chosen.
        string? tier = _calletecTierSelection?.SelectedTierId;
        // The request is fixed to the train-pipeline kind and carries the plan's input, so a quote
        // reflects the training that would actually start.
        return new CalletecCloudJobStartRequest
        {
            Kind = "train-pipeline",
            TierId = tier,
            Input = CalletecCloudTrainingStart.InputFor(_plan),
            Lane = CalletecCloudTrainLanes.OffersFast(tier) && _calletecTrainLane?.Lane == CalletecCloudTrainLane.Fast
                ? CalletecCloudTrainLane.Fast
                : CalletecCloudTrainLane.Standard,
        };
    }

    /// <summary>Ask the server which lane this Start's training is bound to. Fails quiet.</summary>
    public async Task RefreshTrainLaneBindAsync(CancellationToken cancellationToken = default)
    {
        // The generation is bumped before the early returns, so even a call that reads nothing
        // supersedes an older read still in flight.
        int generation = Interlocked.Increment(ref _trainLaneBindGeneration);
        if (_calletecJobReader is null) return;
        string? jobId = _calletecTrainLane?.LastTrainJobId;
        if (jobId is not { Length: > 0 }) return;
        CalletecCloudJobSnapshot? snapshot = await _calletecJobReader.TryReadAsync(jobId, cancellationToken).ConfigureAwait(true);
        // A read that was overtaken, or that finishes after disposal, leaves the line and the
        // counters alone.
        if (generation != Volatile.Read(ref _trainLaneBindGeneration) || _disposed) return;
        if (snapshot is null)
        {
            // Each empty answer counts as a miss. At the timer's five-second pace, twelve misses
            // in a row span about a minute of ticks; then polling stops and the store forgets the
            // job id, so a later Start or store change begins afresh.
            if (++_trainLaneBindUnanswered >= 12)
            {
                _trainLaneBindTimer?.Dispose();
                _trainLaneBindTimer = null;
                _calletecTrainLane?.ForgetTrain(jobId);
            }
            return;
        }
        // Any answer resets the miss count, so only consecutive silences end the polling.
        _trainLaneBindUnanswered = 0;
        TrainLaneBindLine = CalletecCloudTrainLaneCopy.BindLine(snapshot.FastLane, snapshot.Lane);
        // Polling continues only while the server's answer reads as waiting for a machine; any
        // other bind line is final, so the timer is stopped.
        if (TrainLaneBindLine != "Waiting for a machine to start this training.") { _trainLaneBindTimer?.Dispose(); _trainLaneBindTimer = null; }
    }

    private void ArmTrainLaneBindRefresh()
    {
        // The ??= keeps at most one timer; a second arm while one runs does nothing.
        _trainLaneBindTimer ??= new System.Threading.Timer(_ => _dispatcher.Post(() =>
        {
            // A tick already queued when disposal happened is dropped here.
            if (_disposed) return;
            _ = RefreshTrainLaneBindAsync();
        }), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    private void DisposeTrainLane()
    {
        // Unhooking from each store stops it from keeping this view model alive and calling into
        // it after disposal.
        if (_calletecOptIn is not null) _calletecOptIn.Changed -= OnTrainContextChanged;
        if (_calletecTierSelection is not null) _calletecTierSelection.Changed -= OnTrainContextChanged;
        if (_calletecTrainLane is not null) _calletecTrainLane.Changed -= OnTrainLaneStoreChanged;
        // The balance watch was hooked elsewhere and is unhooked and cleared here too, so it is
        // released only once.
        if (_watchedBalance is not null)
        {
            _watchedBalance.PropertyChanged -= OnCalletecCloudBalanceChanged;
            _watchedBalance = null;
        }
        // Bumping all three generations makes every await still in flight discard its result when
        // it returns.
        Interlocked.Increment(ref _trainLaneQuoteGeneration);
        Interlocked.Increment(ref _trainLaneBindGeneration);
        Interlocked.Increment(ref _cloudTrainEstimateGeneration);
        // The timer is disposed last; a tick that was already posted is caught by the disposed
        // check in its callback.
        _trainLaneBindTimer?.Dispose();
        _trainLaneBindTimer = null;
    }

    /// <summary>
    /// Where the next Start will do its work: Calletec Cloud when the training is asked
    /// for there, a GPU the Owner rents when it trains on one, otherwise this computer.
    /// Re-read through <see cref="RaiseTheRunsOnRows"/>.
    /// </summary>
    public string TrainRunsOnLine => AsksForCalletecCloudTrain
        ? CalletecCloudPlace
        : TrainsOnARentedGpu ? "A GPU you rent" : "This computer";

    /// <summary>A phrase for the same place, set alongside it at Start.</summary>
    public string TrainRunsOnMeaning => AsksForCalletecCloudTrain
        ? CalletecCloudDoesTheWork
        : TrainsOnARentedGpu ? RentedCardDoesTheWork : ThisComputerDoesTheWork;

    /// <summary>
    /// True when Start sends the training away from this computer: it trains on a rented
    /// GPU that is offered, or Calletec Cloud training is ready.
    /// </summary>
    public bool TrainRunLeavesThisComputer => TrainsOnARentedGpu && (OffersRentedGpu || IsCalletecCloudTrainReady);

    /// <summary>
    /// The first reason Start refuses, or null where
    /// <see cref="StartRefusalCausesWithTheName"/> gives none.
    /// </summary>
    public string? StartFirstReason => StartRefusalCausesWithTheName() is { Count: >= 1 } causes ? causes[0] : null;

    /// <summary>
    /// Called wherever the place of the work may have changed, since these properties are computed
    /// and do not raise their own change.
    /// </summary>
    private void RaiseTheRunsOnRows()
    {
        OnPropertyChanged(nameof(TrainRunsOnLine));
        OnPropertyChanged(nameof(TrainRunsOnMeaning));
        OnPropertyChanged(nameof(TrainRunLeavesThisComputer));
        // ShowsTrainCost depends on whether cloud training is asked for, so it is redrawn with the
        // place rows.
        OnPropertyChanged(nameof(ShowsTrainCost));
    }

    // ── voice from the screen recording ────────────────────────────────────────────

    /// <summary>
    /// What this hands a kept recording's sound to when one is offered. Null where none
    /// can be learnt; no offer is then made.
    /// </summary>
    internal IVoiceFromVideo? VoiceFromVideo { get; set; }

    /// <summary>
    /// The folder a waiting offer's sound is parked in before it is kept with a Likeness.
    /// Null, the usual, is a folder of its own under the temp path.
    /// </summary>
    internal string? VoiceOfferRoot { get; set; }

    /// <summary>
    /// Where pressing that button keeps the sound for the named Likeness. Null, the
    /// usual, is the library's <see cref="LikenessVoice.FolderOf"/>.
    /// </summary>
    internal Func<string, string>? VoiceFolderOf { get; set; }

    /// <summary>
    /// Each read combines the temp path afresh unless a root was set, so a test or host can point
    /// parking elsewhere.
    /// </summary>
    private string VoiceOfferFolderPath => VoiceOfferRoot ?? Path.Combine(Path.GetTempPath(), VoiceOfferFolder);

    /// <summary>
    /// What the recorder listens through. Null, the usual, lets the recorder pick its own.
    /// </summary>
    internal IListen? WindowRecordingListen { get; set; }

    /// <summary>The recording whose voice is waiting to be learnt, or null.</summary>
    public string? VoiceOffer => _voiceOffer;

    /// <summary>Whether the proposal stands over the page.</summary>
    public bool ShowsVoiceOffer => _voiceOffer is not null && !IsImporting;

    /// <summary>
    /// Put <paramref name="recording"/>'s sound before the Owner. Nothing comes of it
    /// unless there is a learner and a Likeness whose consent covers the voice; then a
    /// recording this method owns is deleted. Where both are there, an owned recording
    /// is moved into the offer folder until the Owner answers. A caller's recording
    /// stays theirs.
    /// </summary>
    internal void OfferVoiceFrom(string recording, bool owned)
    {
        // A null or blank path throws before anything is swept or moved.
        ArgumentException.ThrowIfNullOrWhiteSpace(recording);
        // Parked offers older than the keep time go first.
        RecordingSound.SweepOlderThan(VoiceOfferFolderPath, _clock.GetUtcNow() - VoiceOfferKeptFor,
            keep: _voiceOffer);
        // With no learner, no qualifying Likeness, or after disposal, no offer is made; an owned
        // file is deleted so it is not left orphaned, while a caller's file is left where it is.
        if (_disposed || VoiceFromVideo is null || VoiceOfferLikeness() is null)
        {
            if (owned) TryDeleteFile(recording);
            return;
        }
        // A caller's recording is offered at its own path; only an owned one is moved.
        string kept = recording;
        if (owned)
        {
            try
            {
                // Moving into the offer folder is what lets the sweep above clear it if the Owner
                // never answers.
                kept = RecordingSound.MoveInto(recording, VoiceOfferFolderPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // If the move fails, the owned original is deleted and no offer is made.
                TryDeleteFile(recording);
                return;
            }
        }
        // A new offer replaces a waiting one.
        WithdrawVoiceOffer();
        // The owned flag travels with the path, so later answers know whether the file is theirs
        // to delete or move.
        _voiceOffer = kept;
        _voiceOfferOwned = owned;
        RaiseVoiceOffer();
    }

    /// <summary>
    /// The Likeness and name a voice would be learnt for: the current identity when it is
    /// this draft's own and its consent covers the voice, else the draft's saved Likeness
    /// under the name as typed when its consent does. Null otherwise.
    /// </summary>
    private (string LikenessId, string Name)? VoiceOfferLikeness()
    {
        // Without a consent store, no Likeness qualifies and no voice is ever offered.
        IPicturedConsentStore? store = _consentStore;
        if (store is null) return null;
        LikenessIdentity? current = _identities?.Current;
        // The current identity wins only when it is this draft's own; another Likeness that
        // happens to be current is never chosen.
        if (current is not null && PicturedConsent.IsTheDraftOf(current.Id) && CoversVoice(store, current.Id))
            return (current.Id, current.Name);
        string? draftId = _draft.LikenessId;
        // The fallback uses the draft's saved id with the name box trimmed; an empty id gives
        // null.
        return draftId is { Length: > 0 } && CoversVoice(store, draftId)
            ? (draftId, Name.Trim())
            : null;
    }

    /// <summary>
    /// Whether the Likeness's pictured consent permits learning its voice.
    /// </summary>
    private static bool CoversVoice(IPicturedConsentStore store, string likenessId)
    {
        try
        {
            // A Likeness with no pictured consent is judged by PermitsVoice on whatever Find
            // returns.
            return PicturedConsentPolicy.PermitsVoice(store.Find(likenessId));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // An answer that is not to be read permits nothing and learns nothing.
            return false;
        }
    }

    /// <summary>The proposal's affirmative answer.</summary>
    [RelayCommand]
    private async Task LearnTheVoiceTooAsync()
    {
        // The offer is captured and then cleared before any await, so a second press finds nothing
        // and cannot learn the same file twice.
        string? offered = _voiceOffer;
        IVoiceFromVideo? learner = VoiceFromVideo;
        if (offered is null || learner is null) return;
        bool owned = _voiceOfferOwned;
        _voiceOffer = null;
        _voiceOfferOwned = false;
        RaiseVoiceOffer();
        // Consent or the current identity may have changed while the offer waited, so the Likeness
        // is looked up again rather than remembered.
        if (VoiceOfferLikeness() is not var (likenessId, name))
        {
            // The Likeness it was offered for no longer qualifies.
            if (owned) TryDeleteFile(offered);
            return;
        }
        if (owned)
        {
            string? kept = KeepWithTheLikeness(likenessId, offered);
            if (kept is null)
            {
                // No folder to keep it in — and parking it again would offer it for
                // nothing, to be swept away where it sat.
                TryDeleteFile(offered);
                return;
            }
            offered = kept;
        }
        // The learner is handed the file's final place, inside the Likeness's voice folder when
        // owned.
        await learner.LearnAsync(likenessId, name, offered).ConfigureAwait(true);
    }

    /// <summary>Moves the parked recording into the Likeness's voice folder; null where it has none.</summary>
    private string? KeepWithTheLikeness(string likenessId, string recording)
    {
        // A set VoiceFolderOf replaces the library lookup entirely.
        Func<string, string>? folderOf = VoiceFolderOf;
        string? folder = folderOf is not null
            ? folderOf(likenessId)
            : LikenessVoice.FolderOf(new AppDataPaths(), likenessId);
        // A null folder means there is nowhere to keep the sound; the caller then deletes the
        // parked file.
        if (folder is null) return null;
        try
        {
            // The sound goes into a subfolder of the Likeness's voice folder.
            return RecordingSound.MoveInto(recording, Path.Combine(folder, VoiceRecordingFolder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed move reports null, and the caller deletes the parked file.
            return null;
        }
    }

    /// <summary>The proposal's negative answer.</summary>
    [RelayCommand]
    private void DeclineVoiceOffer()
    {
        // Declining deletes an owned parked file; a caller's recording is only forgotten.
        WithdrawVoiceOffer();
        RaiseVoiceOffer();
    }

    /// <summary>
    /// Proposes the voice of the first named video among <paramref name="videos"/> that
    /// has any sound in it; one proposal at a time, since answering it changes the picture
    /// the proposal was made against. Nothing learnable, or no learner, sets nothing up.
    /// </summary>
    private void OfferVoiceFromVideos(IEnumerable<string> videos)
    {
        // Without a learner, the files are not even opened to look for sound.
        if (VoiceFromVideo is null) return;
        foreach (string video in videos)
        {
            // Videos without sound are skipped; the first one with sound is offered and the loop
            // ends, so later videos are never looked at.
            if (!VideoSound.HasSound(video)) continue;
            // Imported videos belong to the caller, so they are never moved or deleted by the
            // offer.
            OfferVoiceFrom(video, owned: false);
            return;
        }
    }

    /// <summary>
    /// Sound handed over by the recorder is owned here, so it is parked, then moved or deleted.
    /// </summary>
    void IWindowRecordingHost.OfferVoiceFrom(string sound) => OfferVoiceFrom(sound, owned: true);

    /// <summary>Lets a parked offer and its recording go; only those are ours to throw away.</summary>
    private void WithdrawVoiceOffer()
    {
        // Only owned files are deleted; the state is cleared either way, and callers raise the
        // change themselves.
        if (_voiceOfferOwned && _voiceOffer is { } parked) TryDeleteFile(parked);
        _voiceOffer = null;
        _voiceOfferOwned = false;
    }

    private void RaiseVoiceOffer()
    {
        // ShowsVoiceOffer is computed from the offer, so it is raised alongside it.
        OnPropertyChanged(nameof(VoiceOffer));
        OnPropertyChanged(nameof(ShowsVoiceOffer));
    }

    /// <summary>Deletes a recording through <see cref="RecordingSound.Discard"/>.</summary>
    private static void TryDeleteFile(string path) => RecordingSound.Discard(path);

    // ── the window recording ────────────────────────────────────────────────

    /// <summary>Where a kept recording's folder lives; null lets <see cref="WindowRecordingViewModel"/> choose the data root's.</summary>
    internal string? WindowRecordingRoot { get; set; }

    /// <summary>Where off-thread finishing waits; null means straight on.</summary>
    internal Func<Func<Task>, Task>? WindowRecordingBackground { get; set; }

    /// <summary><c>true</c> where the host drives the recorder's clock by hand.</summary>
    internal bool WindowRecordingByHand { get; set; }

    /// <summary>The recorder, built when first opened; null until then.</summary>
    public WindowRecordingViewModel? WindowRecording => _windowRecording;

    /// <summary>True where the page underneath is showing the recording screen, not the step.</summary>
    public bool ShowsWindowRecording => IsChooseStep && _showsWindowRecording;

    /// <summary>
    /// <c>true</c> where the choose step's own content stands rather than the recording screen.
    /// </summary>
    public bool ShowsChoosePage => IsChooseStep && !_showsWindowRecording;

    /// <summary>
    /// The recordings the Owner has stopped that are not in the dataset yet, phrased; null
    /// once they all are, or while the screen that decides what becomes of them is open.
    /// </summary>
    public string? RecordingsWaitingLine
    {
        get
        {
            WindowRecordingViewModel? recording = _windowRecording;
            // While the recording screen is open the line is hidden, since that screen decides
            // what becomes of the recordings.
            if (recording is null || !recording.HasRecordings || _showsWindowRecording) return null;
            return WindowRecordingCopy.NotAddedYet(recording.Recordings.Count);
        }
    }

    /// <summary>The Work Zone row's verb for reaching the recording screen.</summary>
    public static string RecordAWindowPhrase => "Record a window";

    /// <summary>Opens the window recording.</summary>
    [RelayCommand(CanExecute = nameof(CanAcceptPhotographs))]
    private Task RecordAWindow() => OpenWindowRecordingAsync();

    /// <summary>
    /// Shows the recorder over the choose step, building it on first use; does nothing
    /// while importing or until the Owner has agreed.
    /// </summary>
    internal Task OpenWindowRecordingAsync()
    {
        // RefuseUnlessAgreed is checked after IsImporting, so while importing nothing is asked of
        // the Owner.
        if (IsImporting || RefuseUnlessAgreed()) return Task.CompletedTask;
        // The recorder is built once and reused, so recordings made earlier survive closing and
        // reopening the screen.
        _windowRecording ??= MakeWindowRecording();
        // The flag is set before raising, so the choose page and step bars redraw with the
        // recorder on top.
        _showsWindowRecording = true;
        RaiseWindowRecording();
        return _windowRecording.OpenAsync();
    }

    // ── IWindowRecordingHost ──
    bool IWindowRecordingHost.RefuseUnlessAgreed() => RefuseUnlessAgreed();
    /// <summary>
    /// Leaving only hides the screen; the recorder and its recordings stay, which is what lets the
    /// waiting line show.
    /// </summary>
    void IWindowRecordingHost.LeaveRecording() { _showsWindowRecording = false; RaiseWindowRecording(); }
    void IWindowRecordingHost.RecordingsChanged() => OnPropertyChanged(nameof(RecordingsWaitingLine));

    /// <summary>Reads the recorded frames into the dataset, with this host's lock, progress, and failure wording around the one pass.</summary>
    async Task<bool> IWindowRecordingHost.AddRecordedFramesAsync(
        IReadOnlyList<RecordedFrameToAdd> frames, int videos, int otherPeople, int overlayOnPerson)
    {
        // Null frames throw; empty frames, or a run while another import is going, report false
        // without touching state.
        ArgumentNullException.ThrowIfNull(frames);
        if (IsImporting || frames.Count == 0) return false;
        // The gesture begins before the data-root check, so even the refusal below counts as one.
        BeginGesture();
        // Without an intake root the frames have nowhere to live; a plain outcome is shown instead
        // of a failure, and false is returned.
        if (_intake.IntakeRoot is null)
        {
            ImportFailure = null;
            ImportOutcome = "Photographs added this way need a chosen data root to live under.";
            RaiseWhatArrived();
            return false;
        }

        // Stays false on failure, on a stop, or when an exception is caught; only a completed
        // intake sets it.
        bool landedAny = false;
        IsImporting = true;
        ImportPercent = 0;
        // Whatever the read hands back is handed over at the end, however it ended.
        IReadOnlyList<DraftImage> handedBack = Array.Empty<DraftImage>();
        // Progress is reported synchronously from the intake and posted to the dispatcher so that
        // ApplyProgress runs on the UI thread.
        var progress = new SynchronousProgress<JobProgress>(snapshot =>
            _dispatcher.Post(() => ApplyProgress(snapshot)));
        CancellationToken stoppable = BeginStoppableRead();
        try
        {
            // All frames go through one intake call, in order, so each keeps its source.
            var taken = frames
                .Select(frame => new VideoFrame(frame.Bytes, PhotographIntake.FrameExtension(frame.Path),
                    PhotographIntake.FrameStem(frame.Source), frame.Source))
                .ToList();
            // The draft's subject class and training resolution go with the frames, so they are
            // prepared the same way as chosen photographs.
            PhotographIntakeOutcome landed = await _intake.IntakePromisedAsync(
                _draft.SubjectClass, _draft.TrainingSettings.Resolution,
                [.. taken.Select(frame => new PromisedFile(frame.Bytes, frame.Extension, frame.Stem))],
                progress, stoppable).ConfigureAwait(true);
            handedBack = landed.Photographs;
            EndStoppableRead();
            // After disposal, nothing more is applied; the finally below still hands the
            // photographs over.
            if (_disposed) return false;
            // The set of existing paths is taken before AbsorbAsync, and matched ignoring case.
            // For example, if 5 photographs land and 2 of their paths are already in the draft,
            // added is 3.
            var before = new HashSet<string>(_draft.Images.Select(image => image.Path), StringComparer.OrdinalIgnoreCase);
            int added = landed.Photographs.Count(photograph => !before.Contains(photograph.Path));
            // Sources are recorded from the frames in intake order, before the photographs are
            // absorbed into the draft.
            RecordFrameSources(landed.Photographs, taken);
            await AbsorbAsync(handedBack).ConfigureAwait(true);
            if (landed.Failure is { } failure)
            {
                ImportOutcome = null;
                ImportFailure = failure;
            }
            else if (landed.End == IntakeEnd.Stopped)
            {
                // A stop that added nothing gets its own wording; a stop after some frames uses
                // the ordinary stopped phrase.
                ImportOutcome = added == 0 ? StoppedBeforeAnyReadPhrase : StoppedPhrase;
            }
            else
            {
                ImportFailure = null;
                // The arrival line counts only new photographs, plus the counts the recorder
                // passed in.
                ImportOutcome = WindowRecordingCopy.Arrived(added, videos, otherPeople, overlayOnPerson);
                // A pass that ended any other way still shows its outcome but reports false.
                landedAny = landed.End == IntakeEnd.Completed;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException
            or UnauthorizedAccessException or JsonException)
        {
            // Known file, JSON and state failures become the examine failure; other exceptions are
            // not caught here.
            RememberExamineFailure(ex);
        }
        finally
        {
            // Runs however the pass ended, so every photograph the intake returned is handed over
            // exactly once.
            PhotographCopies.HandedOver(handedBack);
            EndStoppableRead();
            IsImporting = false;
            ImportPercent = 0;
        }

        // Raised after the finally, so the redraw sees IsImporting already false.
        RaiseWhatArrivedUnlessGone();
        return landedAny;
    }

    /// <summary>
    /// Builds the recorder. Where the host drives it by hand, it neither ticks itself nor
    /// waits a motion gap; a host's own listener stands, and otherwise the loopback is
    /// listened through unless the host drives it by hand.
    /// </summary>
    private WindowRecordingViewModel MakeWindowRecording()
    {
        // The recorder gets this view model as its host, which is how it reaches
        // RefuseUnlessAgreed, LeaveRecording and AddRecordedFramesAsync.
        var recording = new WindowRecordingViewModel(WindowCaptureFactoryFor(), _intake, _dispatcher, _clock, this,
            root: WindowRecordingRoot);
        if (WindowRecordingBackground is { } background) recording.Background = background;
        if (WindowRecordingByHand)
        {
            recording.TicksItself = false;
            recording.MotionGapFor = TimeSpan.Zero;
        }
        // A host's listener is always used; otherwise by-hand mode gets no listener, and normal
        // mode listens through the loopback.
        recording.Listen = WindowRecordingListen ?? (WindowRecordingByHand ? null : new LoopbackListen());
        return recording;
    }

    /// <summary>Redraws the recording's page: whether the recorder stands over it, and whether Options may move yet.</summary>
    private void RaiseWindowRecording()
    {
        OnPropertyChanged(nameof(WindowRecording));
        OnPropertyChanged(nameof(ShowsWindowRecording));
        OnPropertyChanged(nameof(ShowsChoosePage));
        // The step bars are raised too, because the recorder covering the choose step changes
        // which bar shows.
        OnPropertyChanged(nameof(ShowsChooseBar));
        OnPropertyChanged(nameof(ShowsStepBar));
        OnPropertyChanged(nameof(RecordingsWaitingLine));
    }

    /// <summary>
    /// Away from the choose step, a recording still running or paused is stopped.
    /// </summary>
    private void StopWindowRecordingOffChoose()
    {
        // Only leaving the choose step stops a recording; returning to it does nothing.
        if (IsChooseStep) return;
        WindowRecordingViewModel? recording = _windowRecording;
        if (recording is null || !(recording.IsRecordingScreen || recording.IsPausedScreen)) return;
        // The stop is started and not awaited, and it applies only to the recording and paused
        // screens.
        recording.StopAsync();
    }

    private void DisposeWindowRecording()
    {
        // The recorder is disposed and cleared, so a later open would build a new one.
        _windowRecording?.Dispose();
        _windowRecording = null;
    }
}
