/*
 * Drives the scenes screen's state: it keeps the subject, frame shape, size and style choices in
 * step with their selectable cards, and runs export and delete of shelf pictures through pending
 * paths that are never both open at once. It stops renders by job id on this machine or through
 * the Calletec Cloud path. Changes on Activity, RentedRender and RenderLedger each raise handlers
 * that call RefreshRenderEffort and NotifyRenderBandChanged, which rebuild the ledger's rows and
 * percent and raise the headline and message again. The full-size viewer is tied to the shelf
 * through _fullSize, so only the walk opened last can report pictures shown or closed. When the
 * archive is reread, the open record follows the shelf's copy.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony.Passage;
using DradeDor.Controls;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using Calletec.Worker;
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Sections.Scenes;

public sealed partial class ScenesViewModel : ObservableObject, IDisposable, ICalletecCloudQualitySpeedHost, IScreenWithSteps
{
    /// A word the person typed into the subject field joins the suggested subjects, first in the list, and becomes the subject the person owns from here on.
    private void ApplyRecordedSubject(string subject)
    {
        // Blank or whitespace input leaves the options, the descriptor and the owner flag all
        // untouched.
        if (string.IsNullOrWhiteSpace(subject)) return;
        var word = subject.Trim();
        // The match ignores case, so typing "Beach" when "beach" is already offered adds no
        // duplicate, though the typed spelling still becomes the descriptor below.
        if (!_subjectOptions.Any(option => option.Equals(word, StringComparison.OrdinalIgnoreCase)))
        {
            // A new array is built with the word in front rather than changing the old list, then
            // SubjectOptions is raised so bindings read the new one.
            _subjectOptions = [word, .. _subjectOptions];
            OnPropertyChanged(nameof(SubjectOptions));
        }
        // From here on the name belongs to the person and is never switched under them.
        _descriptorIsOwnerEdited = true;
        // SetProperty raises Descriptor only when the value differs, so the note and shape are
        // raised unconditionally after it, even when the word already matched.
        SetProperty(ref _descriptor, word, nameof(Descriptor));
        OnPropertyChanged(nameof(SubjectPersonNote));
        RaiseSubjectShape();
    }

    /// Asks before a picture leaves the shelf for good, and puts the prompt up in the notice strip: nothing leaves the disk until the person answers.
    private void AskDeleteScene(SceneImage scene)
    {
        if (scene is null || string.IsNullOrWhiteSpace(scene.Path)) return;
        // Clearing any pending export first keeps only one of the two prompts open; AskExportScene
        // does the mirror with CancelDeleteScene.
        CancelExportScene();
        // The notice's buttons run commands with a null argument, so ConfirmDeleteScene reads the
        // picture back from PendingDeletePath set here.
        PendingDeletePath = scene.Path;
        _notice?.Show(Notice.Decision(
            DeleteConfirmAsk, DeleteNote,
            "Delete", () => ConfirmDeleteSceneCommand.Execute(null),
            "Keep it", () => CancelDeleteSceneCommand.Execute(null)));
    }

    /// Asks where a picture should be saved.
    private void AskExportScene(SceneImage scene)
    {
        if (scene is null || string.IsNullOrWhiteSpace(scene.Path)) return;
        CancelDeleteScene();
        // The cutout gap is read once when the export is asked, falling back to Snug when there is
        // no cutout service, and the transparent-export properties are raised so bindings read
        // them again with it.
        _cutoutGap = _cutout?.Gap ?? SceneCutoutGap.Snug;
        OnPropertyChanged(nameof(TransparentExportWithheldReason));
        OnPropertyChanged(nameof(HasTransparentExportWithheldReason));
        OnPropertyChanged(nameof(CanExportTransparent));
        OnPropertyChanged(nameof(CanPressTransparentExport));
        // PendingExportPath is set last, after the transparent-export state has been refreshed.
        PendingExportPath = scene.Path;
    }

    private void CancelExportScene() => PendingExportPath = null;

    /// Returns whether an export was accepted; a second call while one is running returns false.
    public async Task<bool> ExportSceneAsync(
        SceneImage image,
        string destinationDirectory,
        SceneExportFormat format)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        // The guard reads the backing field; while IsExporting is true every further call returns
        // false without touching the file system.
        if (_isExporting) return false;
        IsExporting = true;
        try
        {
            // A new exporter is built for each export, sharing the same cutout service whose gap
            // AskExportScene read.
            var exporter = new FileSceneExport(_cutout);
            // ConfigureAwait(true) resumes on the captured context, so the Status post and the
            // property changes that follow stay on the UI thread.
            var result = await exporter.ExportAsync(image, destinationDirectory, format).ConfigureAwait(true);
            // A refused result is still reported through the saved copy, but as a warning rather
            // than a title toast.
            Status.Post(ExportSavedCopy(result),
                result.Refused ? ToastSeverity.Warn : ToastSeverity.Title);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation skips this catch and propagates to the caller after the finally block;
            // any other failure becomes one error toast.
            Status.Post(ExportFailedCopy, ToastSeverity.Error);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the busy flag and the pending
            // export prompt are always cleared.
            IsExporting = false;
            CancelExportScene();
        }
        // True means the export was accepted, not that it succeeded: a failed export also reaches
        // this line after its error toast.
        return true;
    }

    internal async Task RunPictureActionAsync(Func<Task> action, string failedCopy)
    {
        // Cancellation is silent and any other exception becomes one error toast with the given
        // copy; nothing is rethrown, so callers never see the failure.
        ArgumentNullException.ThrowIfNull(action);
        try { await action().ConfigureAwait(true); }
        catch (OperationCanceledException) { }
        catch (Exception) { Status.Post(failedCopy, ToastSeverity.Error); }
    }

    private void CancelDeleteScene() => PendingDeletePath = null;

    /// <summary>Called by the window as it closes, to stop a render still running.</summary>
    internal void StopRenderForClose()
    {
        // Returning when not rendering or already stopping means a second close or cancel never
        // sends a second stop.
        if (!_isRendering || _isStoppingRender) return;
        _isStoppingRender = true;
        // The command and CanCancelRender are refreshed right after the flag is set, so the stop
        // button greys out before any awaited call.
        CancelRenderCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanCancelRender));
        if (_renderingOnCalletecCloud) { StopCalletecCloudRender(); return; }
        // Unlike CancelRender, closing never abandons the watch, and with no job id nothing is
        // sent at all; the stop is kept in RenderStopTask.
        if (_activeJobId != default)
            RenderStopTask = StopRenderJobAsync(_activeJobId);
    }

    /// Stop, then stop waiting for the answer once the worker has heard the stop. With no job yet, the screen lets go straight away.
    private void CancelRender()
    {
        if (!_isRendering || _isStoppingRender) return;
        _isStoppingRender = true;
        CancelRenderCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanCancelRender));
        if (_renderingOnCalletecCloud) { StopCalletecCloudRender(); return; }
        // With a job id the watch is dropped only after StopRenderJobAsync reports the stop was
        // heard; with none there is nothing to stop, so the render command is cancelled at once.
        if (_activeJobId != default) RenderStopTask = StopThenAbandonAsync(_activeJobId);
        else AbandonTheWatch();
    }

    internal Task? RenderStopTask { get; private set; }

    private async Task StopThenAbandonAsync(JobId job)
    {
        if (await StopRenderJobAsync(job).ConfigureAwait(true))
            AbandonTheWatch();
    }

    private void AbandonTheWatch()
    {
        // The render command is cancelled only while it runs, so calling this after the render
        // finished does nothing.
        if (_renderCommand.IsRunning) _renderCommand.Cancel();
    }

    /// Asks the worker to stop this job. When the worker could not be reached, the stop button comes back for the same render and the person is told.
    private async Task<bool> StopRenderJobAsync(JobId job)
    {
        // Every outcome except Unreachable counts as heard and returns true; only Unreachable
        // brings the stop button back.
        if (await JobCancel.CancelHeardAsync(_jobs, job).ConfigureAwait(true) != CancelOutcome.Unreachable)
            return true;
        // The restore is posted to the dispatcher and checks again that this same job is still the
        // active render, so a render that ended or was replaced meanwhile keeps its state.
        _dispatcher.Post(() =>
        {
            if (!_isRendering || _activeJobId != job) return;
            _isStoppingRender = false;
            CancelRenderCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanCancelRender));
            Status.Post(RenderStopUnheardCopy, ToastSeverity.Warn);
        });
        return false;
    }

    private static DateTimeOffset? TryFileStamp(string path)
    {
        try
        {
            // GetLastWriteTimeUtc yields a UTC time, so it is paired with a zero offset; a missing
            // file, an IO error or refused access all give null.
            return File.Exists(path) ? new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero) : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// The person has answered yes: the record is forgotten, then the picture leaves the shelf and its graded copies are cleared too.
    private void ConfirmDeleteScene()
    {
        var path = PendingDeletePath;
        if (string.IsNullOrWhiteSpace(path)) return;
        // Only KeptWithoutConfirmedPath stops the deletion; any other result, including null when
        // there is no finished-scenes store, goes on to remove the picture from the shelf.
        switch (_finishedScenes?.ForgetScene(path))
        {
            case SceneForgetResult.KeptWithoutConfirmedPath:
                Status.Post(PictureKeptCopy(path), ToastSeverity.Error);
                PendingDeletePath = null;
                return;
        }
        // The path match ignores case, the same rule SamePicture uses.
        var image = _gallery.Images.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
        if (image is not null)
        {
            // The picture's place among the visible images is held in _neighbourOfDeleted only
            // while Remove runs, and the finally clears it even if Remove throws; deleting the
            // third visible picture sets it to 2 for that time.
            var at = VisibleImages.IndexOf(image);
            _neighbourOfDeleted = at >= 0 ? at : null;
            try { _gallery.Remove(image); } finally { _neighbourOfDeleted = null; }
        }
        // Graded copies are cleared even when no shelf entry matched the path.
        ForgetGradedCopies(path);
        // A deleted picture that is open at the time is closed as well.
        if (_openScene is not null && string.Equals(_openScene.Path, path, StringComparison.OrdinalIgnoreCase))
            OpenScene = null;
        PendingDeletePath = null;
        // These notes are raised again because the shelf has just changed.
        OnPropertyChanged(nameof(NoTrainedRunNote));
        OnPropertyChanged(nameof(NoLikenessTitle));
    }

    /// The graded copies beside the picture, one per <see cref="SceneLook.Graded"/> look, found where `SceneGradedPath` puts them.
    private static void ForgetGradedCopies(string path)
    {
        foreach (var look in SceneLook.Graded)
        {
            // SceneGradedPath.For may give null for a look, which is then skipped; every path it
            // does name goes to TryDeleteCopy.
            if (SceneGradedPath.For(path, look) is { } copy) TryDeleteCopy(copy);
        }
    }

    public static string RegenerateOtherLikenessCopy(string likenessName) =>
        $"To make this scene again, choose {likenessName}'s Scenes in the menu.";

    public static string PictureKeptCopy(string path) =>
        $"The picture {Path.GetFileName(path)} could not be deleted, so it is still on this machine. Another program may have it open: close it there, then delete it again.";

    /// Calletec Cloud no longer offers the tier the pick still names, and says so rather than failing the render quietly.
    internal static string CloudTierGoneCopy(string tierId) =>
        $"Calletec Cloud no longer offers the tier “{tierId}”, so it was cleared and nothing was rendered. Choose a tier, then press Render again.";

    /// Watch the render, the way the other screens watch their work.
    public DradeDor.Navigation.EffortLedgerViewModel RenderLedger =>
        _renderLedger ??= new DradeDor.Navigation.EffortLedgerViewModel(_clock, _motion);

    public bool ShowsRenderLedger => RenderLedger.IsWorking;

    public string? RenderHeadline
    {
        get
        {
            var job = RenderLedger.Active?.Title;
            // On a rented GPU before any stage is known, the ledger's active title wins over the
            // activity message; otherwise the message wins, with the title as fallback.
            if (RendersOnARentedGpu && RentedRender.Stage is null && job is not null) return job;
            return Activity.Message ?? job;
        }
    }

    public bool ShowsRenderHeadline => RenderHeadline is not null;

    public string? RenderMessage
    {
        get
        {
            var carried = Activity.Message;
            // The message is hidden when it repeats the ledger's active title or is the local
            // placeholder count, so the band never shows the same words twice.
            return carried is null || string.Equals(carried, RenderLedger.Active?.Title, StringComparison.Ordinal) || IsANoughtOfOneCountHere()
                ? null
                : carried;
        }
    }

    /// <summary>
    /// True only for a local render at step 0 of 1 with exactly that message; a rented render or
    /// any other count keeps the message shown.
    /// </summary>
    private bool IsANoughtOfOneCountHere() =>
        !RendersOnARentedGpu &&
        Activity.TotalSteps == 1 && Activity.Step == 0 &&
        string.Equals(Activity.Message, "Rendering 0/1", StringComparison.Ordinal);

    public bool ShowsRenderPercent
    {
        // Locally any measured progress shows the percent; on a rented GPU it shows only while
        // packaging, or while preparing the GPU once _figureIsTheCardsOwn is set, and every other
        // stage or no stage hides it.
        get => Activity.HasMeasuredProgress &&
               (!RendersOnARentedGpu || RentedRender.Stage switch
               {
                   RentedRunStage.Running => _figureIsTheCardsOwn,
                   RentedRunStage.Sending => true,
                   _ => false,
               });
    }

    /// Hooks the render's effort band to the activity, the rented read-out and the ledger.
    private void HookRenderEffort(IWorkInProgress? work, IMotionSettings motion)
    {
        // The motion settings are stored before RenderLedger is read below, so a ledger first
        // built by those reads gets them.
        _motion = motion;
        Activity.PropertyChanged += OnRenderEffortActivityChanged;
        RentedRender.PropertyChanged += OnRenderEffortReadoutChanged;
        RenderLedger.PropertyChanged += OnRenderLedgerChanged;
        // With no work tracker nothing follows the render; otherwise the tracker is handed
        // StopRenderForClose as its way to stop it.
        work?.Track(WorkKind.Render, RenderLedger, "scenes", StopRenderForClose);
        // One refresh at hook time brings the ledger in line with whatever state the activity
        // already has.
        RefreshRenderEffort();
    }

    /// Busy and done refresh the band; a message refreshes it and its text; percent and measured progress decide the percent row.
    private void OnRenderEffortActivityChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(JobActivityViewModel.IsBusy):
            case nameof(JobActivityViewModel.IsDone):
                RefreshRenderEffort();
                break;
            case nameof(JobActivityViewModel.Message):
                RefreshRenderEffort();
                NotifyRenderBandChanged();
                break;
            case nameof(JobActivityViewModel.Percent):
            case nameof(JobActivityViewModel.HasMeasuredProgress):
                // The flag is set only when measured progress arrives during PreparingGpu;
                // OnRenderEffortReadoutChanged clears it when the stage moves on, so the percent
                // shows only for progress measured in that stage.
                if (RentedRender.Stage is RentedRunStage.Running && Activity.HasMeasuredProgress)
                    _figureIsTheCardsOwn = true;
                OnPropertyChanged(nameof(ShowsRenderPercent));
                SyncLedgerPercent();
                break;
        }
    }

    private void OnRenderEffortReadoutChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RentedMachineReadoutViewModel.Stage))
        {
            // Only a Stage change clears the flag here, and only when the new stage is not
            // PreparingGpu.
            if (RentedRender.Stage is not RentedRunStage.Running)
                _figureIsTheCardsOwn = false;
        }

        // Rent, stage or card changes can alter the row reached and the stage list, so the ledger
        // is refreshed before the headline and message are raised.
        if (e.PropertyName is nameof(RentedMachineReadoutViewModel.IsRented) or nameof(RentedMachineReadoutViewModel.Stage) or nameof(RentedMachineReadoutViewModel.HasCard))
        {
            RefreshRenderEffort();
            NotifyRenderBandChanged();
        }
    }

    private void OnRenderLedgerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EffortLedgerViewModel.IsWorking))
            OnPropertyChanged(nameof(ShowsRenderLedger));
        if (e.PropertyName == nameof(EffortLedgerViewModel.Active))
        {
            OnPropertyChanged(nameof(RenderHeadline));
            OnPropertyChanged(nameof(ShowsRenderHeadline));
            OnPropertyChanged(nameof(RenderMessage));
        }
    }

    private void NotifyRenderBandChanged()
    {
        OnPropertyChanged(nameof(RenderHeadline));
        OnPropertyChanged(nameof(ShowsRenderHeadline));
        OnPropertyChanged(nameof(RenderMessage));
        OnPropertyChanged(nameof(ShowsRenderPercent));
        SyncLedgerPercent();
    }

    /// <summary>
    /// The ledger's percent mirrors Activity.Percent only while the percent row is visible and is
    /// null otherwise, so the ledger and the band agree.
    /// </summary>
    private void SyncLedgerPercent() => RenderLedger.Percent = ShowsRenderPercent ? Activity.Percent : null;

    private void RefreshRenderEffort(LedgerEnd? ended = null)
    {
        // The ledger rests when the activity is idle and no cloud render runs; a cloud render
        // keeps it going even while the activity is idle.
        if (!Activity.IsBusy && !_renderingOnCalletecCloud)
        {
            RenderLedger.StartedAt = null;
            RenderLedger.Percent = null;
            _figureIsTheCardsOwn = false;
            // When no stage list was ever shown there is no ledger to end, so the reset above is
            // all that happens.
            if (!_renderLedgerBuilt) return;
            // An explicit ended wins; otherwise done gives Complete, an error gives Fail and
            // anything else Stop, and Fail falls to the last case, which clears the ledger.
            switch (ended ?? (Activity.IsDone ? LedgerEnd.Complete : Activity.HasError ? LedgerEnd.Fail : LedgerEnd.Stop))
            {
                case LedgerEnd.Complete: RenderLedger.Complete(); break;
                case LedgerEnd.Stop: RenderLedger.Stop(); break;
                case var done: RenderLedger.Clear(); break;
            }
            return;
        }

        var now = _clock.GetUtcNow();
        // StartedAt is set only on the first busy refresh, so the start time lasts through every
        // later refresh until the ledger rests.
        var startedAt = RenderLedger.StartedAt ?? now;
        if (RenderLedger.StartedAt is null) RenderLedger.StartedAt = startedAt;

        var rented = RendersOnARentedGpu;
        // A standing session is a rented render whose stage is SessionRunning or SessionCircuit.
        var standing = rented && RentedRender.Stage is RentedRunStage.StoreStanding or RentedRunStage.StoreStays;
        // The stage list is shown again only when it never was or when rented or standing changed;
        // a local render turning rented shows RentedRenderStages once and keeps it.
        if (!_renderLedgerBuilt || _renderLedgerRented != rented || _renderLedgerStanding != standing)
        {
            RenderLedger.Show(!rented ? LocalRenderStages : standing ? RentedSessionRenderStages : RentedRenderStages);
            _renderLedgerBuilt = true;
            _renderLedgerRented = rented;
            _renderLedgerStanding = standing;
        }

        // A local render always stays on row 0, and a standing session is marked complete at once.
        if (!rented) { RenderLedger.Advance(0, null); return; }
        if (standing) { RenderLedger.Complete(); return; }
        // A message on the activity counts as the worker having spoken, so PreparingGpu moves from
        // row 5 to 6, and Starting is row 4 with a card or 2 without; the stage start is now minus
        // the worker's wait, e.g. a 30-second wait gives a start 30 seconds ago.
        RenderLedger.Advance(RentedRowFor(RentedRender.Stage, RentedRender.HasCard, Activity.Message is not null), RenderStageBegan());
    }

    /// The row a rent has reached, as the stage names it. `SessionRunning` and `SessionCircuit` do not pass through here: the ledger is complete the moment the worker says either.
    internal static int RentedRowFor(RentedRunStage? stage, bool hasCard, bool workerSpoke) =>
        stage switch
        {
            null => 0,
            RentedRunStage.Queued => 0,
            RentedRunStage.Sending => 1,
            RentedRunStage.Starting => hasCard ? 4 : 2,
            RentedRunStage.PreparingStore => 4,
            RentedRunStage.Running => workerSpoke ? 6 : 5,
            RentedRunStage.Collecting => 7,
            RentedRunStage.RemovingStore => 8,
            var unknown => throw new ArgumentOutOfRangeException(nameof(stage), stage, "A rented stage the ledger has no row for."),
        };

    /// The moment the current stage began, in this session's clock, or null when the worker gave no wait.
    private DateTimeOffset? RenderStageBegan() =>
        RentedRender.Waited is { } waited ? _clock.GetUtcNow() - waited : null;

    /// <summary>
    /// The cast makes the division floating point, so a 3 by 2 shape gives 1.5.
    /// </summary>
    public double FrameRatio => (double)_shape.Shape.RatioWidth / _shape.Shape.RatioHeight;

    /// One line each for the half-screen panes, in everyday words.
    public string PaneShapeLine => _shape.Name + " " + _shape.RatioLabel;

    public string PaneSizeLine => _size.Name + " · " + FrameText;

    /// <summary>
    /// The none style shows its name alone; any other shows its name with its strength text.
    /// </summary>
    public string PaneStyleLine => _selectedSceneAdapter switch
    {
        { IsNone: true } n => n.Name,
        var s => s.Name + ", strength " + SceneAdapterStrengthText,
    };

    /// Whether the frame being cut for is the one the model was trained on (<see cref="SceneShapes.Default"/> at <see cref="SceneSizes.Default"/>).
    public bool IsTrainedFrame => _shape.Shape == SceneShapes.Default && _size.Size == SceneSizes.Default;

    public string FrameTrainedNote => IsTrainedFrame ? TrainedFrameNote : UntrainedFrameNote;

    /// <summary>
    /// Each card list is built once on first read, and SyncFrameCards keeps it selected in step
    /// afterwards.
    /// </summary>
    public IReadOnlyList<SceneShapeCard> ShapeCards => _shapeCards ??= BuildShapeCards();

    public IReadOnlyList<SceneSizeCard> SizeCards => _sizeCards ??= BuildSizeCards();

    public IReadOnlyList<SceneStyleCard> StyleCards => _styleCards ??= BuildStyleCards();
    public IReadOnlyList<ScenesIdea> Ideas { get; }
    public event EventHandler? IdeaUsed;

    [RelayCommand]
    private void ChooseShape(SceneShapeCard? card)
    {
        if (card is not null) Shape = card.Option;
    }

    [RelayCommand]
    private void ChooseSize(SceneSizeCard? card)
    {
        if (card is not null) Size = card.Option;
    }

    [RelayCommand]
    private void ChooseStyle(SceneStyleCard? card)
    {
        // A card that looks shut is ignored, so a style that cannot be chosen never becomes the
        // selection.
        if (card is null || card.LooksShut) return;
        SelectedSceneAdapter = card.Option;
    }

    [RelayCommand]
    private void UseIdea(ScenesIdea? idea)
    {
        if (idea is null) return;
        // Scene is set before IdeaUsed is raised, so handlers already see the new brief.
        Scene = idea.Brief;
        IdeaUsed?.Invoke(this, EventArgs.Empty);
    }

    /// Built once, and kept selected in step with <see cref="Shape"/>: a card's border is its selection, not something computed on every paint.
    private SceneShapeCard[] BuildShapeCards()
    {
        var cards = Shapes.Select(option => new SceneShapeCard(option)).ToArray();
        foreach (var card in cards) card.IsSelected = card.Option == _shape;
        return cards;
    }

    private SceneSizeCard[] BuildSizeCards()
    {
        // Size cards take the shape current at build time; SyncFrameCards later calls FollowShape
        // on them.
        var cards = Sizes.Select(option => new SceneSizeCard(option, _shape)).ToArray();
        foreach (var card in cards) card.IsSelected = card.Option == _size;
        return cards;
    }

    private SceneStyleCard[] BuildStyleCards()
    {
        // None comes first, then enabled styles, then disabled ones; OrderBy is stable, so each
        // group keeps its source order.
        var cards = _availableSceneAdapters
            .OrderBy(option => option.IsNone ? 0 : option.IsEnabled ? 1 : 2)
            .Select(option => new SceneStyleCard(option))
            .ToArray();
        SyncStyleCards(cards);
        return cards;
    }

    private void SyncFrameCards()
    {
        // Lists not yet built are skipped, since they take the current selection when first built.
        if (_shapeCards is not null)
            foreach (var card in _shapeCards) card.IsSelected = card.Option == _shape;
        if (_sizeCards is not null)
            foreach (var card in _sizeCards)
            {
                card.IsSelected = card.Option == _size;
                card.FollowShape(_shape);
            }
        if (_styleCards is not null) SyncStyleCards(_styleCards);

        OnPropertyChanged(nameof(FrameRatio));
        OnPropertyChanged(nameof(PaneShapeLine));
        OnPropertyChanged(nameof(PaneSizeLine));
        OnPropertyChanged(nameof(PaneStyleLine));
        OnPropertyChanged(nameof(IsTrainedFrame));
        OnPropertyChanged(nameof(FrameTrainedNote));
    }

    private void SyncStyleCards(IEnumerable<SceneStyleCard> cards)
    {
        // When styles cannot run, a chosen style goes back to none, and each open style card carries the reason.
        var availability = SceneStylesAvailability;
        // The reset to None happens before the loop, so each card's IsSelected reflects it.
        if (!availability.IsAvailable && !_selectedSceneAdapter.IsNone) SelectedSceneAdapter = SceneAdapterOption.None;
        foreach (var card in cards)
        {
            card.IsSelected = card.Option == _selectedSceneAdapter;
            // A card is shut when its option is disabled, or when it is a real style and the
            // picker is off; the None card is never shut by the picker.
            card.IsShut = !card.Option.IsEnabled || (!card.Option.IsNone && !IsSceneStylePickerEnabled);
            // The reason rides only on real styles that are open but cannot run now.
            card.InAPassReason = !card.IsShut && !card.Option.IsNone && !availability.IsAvailable
                ? availability.Reason
                : null;
        }
    }

    /// Opens one picture at full size, walking the visible pictures when it is among them, else the picture alone.
    private void OpenAtFullSize(SceneImage? scene)
    {
        if (scene is null) return;
        OpenScene = scene;
        // OpenScene is set even without a viewer, so the archive holds the record either way.
        if (_viewer is null) return;
        // The walk copies into its own array rather than holding the observable list.
        var pictures = VisibleImages.Any(picture => SamePicture(picture, scene)) ? VisibleImages.ToArray() : [scene];
        // When the picture is among the visible ones this is its index there; otherwise it is 0 in
        // the one-picture array.
        var at = Array.FindIndex(pictures, picture => SamePicture(picture, scene));
        var walk = new ScenesFullSizeWalk(this, pictures);
        // Remembering this walk lets ShownAtFullSize and ClosedAtFullSize ignore calls from an
        // older walk.
        _fullSize = walk;
        _viewer.Show(walk, at);
    }

    /// The walk has put another picture on the screen: the archive's open record follows it.
    internal void ShownAtFullSize(ScenesFullSizeWalk walk, SceneImage picture)
    {
        if (_fullSize != walk) return;
        // The flag lets FollowTheRecordAtFullSize skip rereading while the viewer itself changes
        // the record, and the finally resets it even if the setter throws.
        _showingAtFullSize = true;
        try { OpenScene = picture; }
        finally { _showingAtFullSize = false; }

        // The reference check avoids running ShowPicture again when the hand already holds this
        // very record.
        if (!ReferenceEquals(PictureInHand, picture)) ShowPictureCommand.Execute(picture);
    }

    /// The shelf's own copy of a picture the window may be holding, or the picture itself when the shelf has none.
    internal SceneImage LiveRecordOf(SceneImage picture) =>
        _gallery.Images.FirstOrDefault(image => SamePicture(image, picture)) ?? picture;

    /// Whether the well would show this picture: the picture in hand decides.
    internal bool WellShows(SceneImage picture) => ShowsPicture && _pictureInHand is { } hand && SamePicture(hand, picture);

    /// The record of the open picture changed: the full-size viewer showing this screen's details reads it again.
    private void FollowTheRecordAtFullSize(SceneImage was, SceneImage now)
    {
        // Returns when the viewer caused the change, no walk is open, either record is null, or
        // the record is the same object.
        if (_showingAtFullSize || _fullSize is null || was is null || now is null || ReferenceEquals(was, now)) return;
        // The viewer rereads only while its current details are this screen.
        if (_viewer?.Current is not { } viewer || !ReferenceEquals(viewer.Details, this)) return;
        viewer.Reread();
    }

    /// The shelf has read the archive again while a picture is open at full size: the open record follows the shelf's copy, or the picture closes when the shelf no longer has it.
    private void KeepTheOpenSceneOnItsRecord()
    {
        if (_fullSize is null || _openScene is not { } open) return;
        var live = _gallery.Images.FirstOrDefault(image => SamePicture(image, open));
        // A picture gone from the shelf closes; a different object with the same path becomes the
        // open record instead.
        if (live is null) { CloseSceneCommand.Execute(null); return; }
        if (!ReferenceEquals(live, open)) OpenScene = live;
    }

    /// The viewer shut itself: the archive's full-size view goes too, once.
    internal void ClosedAtFullSize(ScenesFullSizeWalk walk)
    {
        if (_fullSize != walk) return;
        // _fullSize is cleared before the close, so a later PutTheFullSizeViewAway finds nothing
        // to put away and does not close the viewer a second time.
        _fullSize = null;
        CloseSceneCommand.Execute(null);
    }

    /// The archive's own close: puts the full-size viewer away when it still shows this screen's details.
    private void PutTheFullSizeViewAway()
    {
        if (_fullSize is null) return;
        _fullSize = null;
        // The viewer is closed only while its current details are this screen, so a viewer since
        // handed to other details stays open.
        if (_viewer?.Current is { } viewer && ReferenceEquals(viewer.Details, this))
            _viewer.Close();
    }

    /// Pictures are matched by path alone.
    private static bool SamePicture(SceneImage one, SceneImage other) => string.Equals(one.Path, other.Path, StringComparison.OrdinalIgnoreCase);
}
