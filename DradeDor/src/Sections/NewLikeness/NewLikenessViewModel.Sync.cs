/*
 * The screen's settling pass and its gallery mechanics. Sync reads the set once (SetTally), takes
 * the readiness the draft evaluates, rebuilds the tiles and the set picture, lets the step follow
 * the set and raises what reads from them. RaiseStep marks the step strip and raises what reads
 * the step. The grid half keeps the tile size (a ladder rung, filled to the grid's width) and the
 * thumbnail decode queue: realized tiles first, then the gathered strip, at most
 * MaxConcurrentDecodes at once, each tile decoded at the width it is drawn at.
 */
using System.Diagnostics;
using Avalonia.Media;
using Calletec.Core.Cloud;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using DradeDor.Wizard;
using DradeDor.Wizard.Steps;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel
{
    /// <summary>Brings the whole screen into line with the draft.</summary>
    private void Sync()
    {
        _syncPending = false;
        if (_disposed)
            return;

        var tally = TallyTheSet();
        _live.Clear();
        _live.UnionWith(_draft.Images);
        _anythingCanTrain = tally.AnythingCanTrain;

        var readiness = _draft.EvaluateReadiness();
        _targets = readiness.Targets;
        Advice = new ReadinessSummaryViewModel(readiness);
        ShortfallAdvice = ComposeShortfallAdvice(tally.Included, tally.Total, tally.Missing, _targets.TotalMin);

        SyncTiles(tally);
        RecomposeSetPicture();
        RecomposeTrainSummary();
        // The training plan follows the set, so the cloud quote and start carry its photographs.
        Recompute();
        FollowTheSetWithTheStep();

        OnPropertyChanged(nameof(Advice));
        OnPropertyChanged(nameof(ShortfallAdvice));
        OnPropertyChanged(nameof(HasPhotographs));
        OnPropertyChanged(nameof(ShowAdvice));
        OnPropertyChanged(nameof(ShowInvitation));
        OnPropertyChanged(nameof(FilterSummary));
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(HasShotFacets));
        OnPropertyChanged(nameof(HasFacingFacets));
        OnPropertyChanged(nameof(HasCheckFacets));
        OnPropertyChanged(nameof(CanClear));
        OnPropertyChanged(nameof(HasFramingBelowTarget));
        OnPropertyChanged(nameof(StartLabel));
        ClearCommand.NotifyCanExecuteChanged();
        RaiseRemovalActions();
        RaisePhotographActions();
        RaiseTheTrainStepLines();
        RaiseStep();
        RaiseCanStart();
    }

    /// <summary>One read of the set: how many, how many missing or unusable, how many train, and how varied.</summary>
    private SetTally TallyTheSet()
    {
        var images = _draft.Images;
        var missing = 0;
        var unusable = 0;
        var kinds = new HashSet<Framing>();
        var facings = new HashSet<string>(StringComparer.Ordinal);
        foreach (var image in images)
        {
            if (image.IsMissing)
            {
                missing++;
                continue;
            }

            if (!image.CanTrain)
                unusable++;
            kinds.Add(image.EffectiveFraming);
            if (!string.IsNullOrEmpty(image.EffectiveFacing))
                facings.Add(image.EffectiveFacing);
        }

        return new SetTally(images.Count, missing, unusable, _draft.IncludedCount, CanTrainOn(_draft), kinds.Count, facings.Count);
    }

    /// <summary>The Train step's summary: the first few photographs that train, a headline and what they are made of.</summary>
    private void RecomposeTrainSummary()
    {
        var training = _shown.Where(tile => tile.WillTrain).ToList();
        TrainSummaryTiles = training.Take(TrainSummaryPictures).ToArray();
        TrainSummaryHeadline = ComposeTrainSummaryHeadline(training.Count);
        TrainSummaryComposition = ComposeTrainSummaryComposition(
            training.Count(tile => tile.Framing == Framing.Closeup),
            training.Count(tile => tile.Framing == Framing.Medium),
            training.Count(tile => tile.Framing == Framing.Full),
            training.Count(tile => tile.Framing is not (Framing.Closeup or Framing.Medium or Framing.Full)));
        OnPropertyChanged(nameof(TrainSummaryTiles));
        OnPropertyChanged(nameof(TrainSummaryHeadline));
        OnPropertyChanged(nameof(TrainSummaryComposition));
    }

    /// <summary>Marks the step strip and raises everything that reads the step.</summary>
    private void RaiseStep()
    {
        var step = Step;
        foreach (var item in Steps)
        {
            item.Mark = step == NewLikenessStep.Parts || item.Step > step
                ? NewLikenessStepMark.Ahead
                : item.Step == step ? NewLikenessStepMark.Current : NewLikenessStepMark.Done;
        }

        OnPropertyChanged(nameof(Step));
        OnPropertyChanged(nameof(IsPartsStep));
        OnPropertyChanged(nameof(IsChooseStep));
        OnPropertyChanged(nameof(IsReviewStep));
        OnPropertyChanged(nameof(IsTrainStep));
        OnPropertyChanged(nameof(ShowsChoosePage));
        OnPropertyChanged(nameof(ShowsWindowRecording));
        OnPropertyChanged(nameof(ShowsChooseBar));
        OnPropertyChanged(nameof(ShowsStepBar));
        OnPropertyChanged(nameof(ShowsGathered));
        OnPropertyChanged(nameof(ShowsChooseInvitation));
        OnPropertyChanged(nameof(ShowsChooseHeader));
        OnPropertyChanged(nameof(ShowsChooseArriving));
        OnPropertyChanged(nameof(ShowsChooseDropZone));
        OnPropertyChanged(nameof(ShowsSubjectClassChoice));
        OnPropertyChanged(nameof(ShowsTrainLaneChoice));
        OnPropertyChanged(nameof(ShowsTrainCost));
        RaiseChooseReason();
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        GoToStepCommand.NotifyCanExecuteChanged();
        if (IsTrainStep)
            _ = RefreshTrainLaneQuoteAsync();
    }

    /// <summary>Whether the likeness is said to be a woman or a man, as training asks.</summary>
    public bool HasChosenSubjectClass => _draft.SubjectClass.IsExplicitSimpleGender();

    /// <summary>Whether the Train step asks if the likeness is a woman or a man.</summary>
    public bool ShowsSubjectClassChoice => IsTrainStep;

    /// <summary>Woman or man, as the Train step asks; null until chosen.</summary>
    public SubjectClass? ChosenSubjectClass
    {
        get => HasChosenSubjectClass ? _draft.SubjectClass : null;
        set
        {
            if (value is not { } chosen || chosen == _draft.SubjectClass)
                return;
            _draft.SubjectClass = chosen;
            _draft.Descriptor = chosen.ToString().ToLowerInvariant();
            OnPropertyChanged(nameof(ChosenSubjectClass));
            OnPropertyChanged(nameof(HasChosenSubjectClass));
            RaiseCanStart();
        }
    }

    /// <summary>
    /// Whether the Standard/Fast lane is a real choice: Calletec Cloud is opted into and the chosen
    /// tier offers the fast lane.
    /// </summary>
    public bool ShowsTrainLaneChoice =>
        _calletecOptIn?.IsOptedIn == true && CalletecCloudTrainLanes.OffersFast(_calletecTierSelection?.SelectedTierId);

    // ---- grid sizing -----------------------------------------------------

    /// <summary>The tile size rung in use; setting it is the owner's choice and is kept.</summary>
    public double TileSize
    {
        get => _tileSize;
        set
        {
            var size = NearestTileSize((int)Math.Round(value));
            _tileSizeChosen = true;
            if (_settings is not null)
                _settings.GalleryTileSize = size;
            SetTileSize(size);
        }
    }

    /// <summary>Whether the owner chose the tile size, so fitting leaves it alone.</summary>
    public bool TileSizeChosen => _tileSizeChosen;

    /// <summary>How wide a tile is drawn: the rung filled to its share of the grid's width.</summary>
    public double TileWidth => _gridWidth > 0 ? FillTile(_tileSize, _gridWidth) : _tileSize;

    /// <summary>The rung of <see cref="TileSizes"/> nearest to <paramref name="size"/>.</summary>
    internal static int NearestTileSize(int size)
    {
        var nearest = TileSizes[0];
        foreach (var rung in TileSizes)
        {
            if (Math.Abs(rung - size) < Math.Abs(nearest - size))
                nearest = rung;
        }

        return nearest;
    }

    /// <summary>How many columns of a rung fit a width, at least one.</summary>
    internal static int FillColumns(int band, double width) =>
        band <= 0 || width <= 0 ? 1 : Math.Max(1, (int)Math.Floor(width / band));

    /// <summary>The width of each tile when a rung's columns share the width between them.</summary>
    internal static double FillTile(int band, double width) =>
        width <= 0 ? band : width / FillColumns(band, width);

    /// <summary>The width the grid lays its tiles out in.</summary>
    internal void ApplyGridWidth(double width)
    {
        if (width <= 0 || Math.Abs(width - _gridWidth) <= 0.5)
            return;
        _gridWidth = width;
        OnPropertyChanged(nameof(TileWidth));
        RequeueDecodes();
    }

    /// <summary>A rung the view fitted to the room; the owner's own choice is not overridden.</summary>
    internal void ApplyFittedTileSize(int size, double gridWidth = 0)
    {
        if (_tileSizeChosen)
            return;
        if (gridWidth > 0)
            _gridWidth = gridWidth;
        SetTileSize(NearestTileSize(size));
    }

    /// <summary>A smaller rung taken because not one whole row fitted.</summary>
    internal void ApplyRescueTileSize(int size) => SetTileSize(NearestTileSize(size));

    private void SetTileSize(int size)
    {
        if (size == _tileSize)
            return;
        _tileSize = size;
        OnPropertyChanged(nameof(TileSize));
        OnPropertyChanged(nameof(TileSizeChosen));
        OnPropertyChanged(nameof(TileWidth));
        RequeueDecodes();
    }

    /// <summary>The tiles the grid has realized, which are decoded first.</summary>
    internal void ReportRealizedRange(int first, int last)
    {
        if (first == _realizedFirst && last == _realizedLast)
            return;
        _realizedFirst = first;
        _realizedLast = last;
        PrioritiseRealized();
        PumpDecodes();
    }

    // ---- thumbnail decode queue -----------------------------------------

    /// <summary>The pixel width thumbnails are decoded at: the drawn width, rounded up.</summary>
    private int TileDecodeWidth => (int)Math.Ceiling(TileWidth);

    /// <summary>Whether the tile already holds a picture decoded at least this wide.</summary>
    private static bool DrawsAt(NewLikenessTileViewModel tile, int width) =>
        tile.Thumbnail is not null && tile.ThumbnailWidth >= width;

    /// <summary>Queues every shown tile that cannot draw at the current width.</summary>
    private void RequeueDecodes()
    {
        var width = TileDecodeWidth;
        _decodeQueue = new Queue<NewLikenessTileViewModel>(Tiles.Where(tile => !tile.IsMissing && !DrawsAt(tile, width)));
        QueueTheGathered();
        PrioritiseRealized();
        PumpDecodes();
    }

    /// <summary>Forgets the tiles of photographs no longer in the set.</summary>
    private void PruneTiles(HashSet<DraftImage> live)
    {
        foreach (var gone in _tilesByImage.Keys.Where(image => !live.Contains(image)).ToList())
        {
            var tile = _tilesByImage[gone];
            _tilesByImage.Remove(gone);
            _decodingAt.Remove(tile);
            _heldPictures.Remove(tile);
        }
    }

    /// <summary>Adds the gathered strip's tiles (within the range it reported, if any) behind the shown ones.</summary>
    private void QueueTheGathered()
    {
        var width = TileDecodeWidth;
        var queued = new HashSet<NewLikenessTileViewModel>(_decodeQueue);
        var first = _gatheredFirst < 0 ? 0 : _gatheredFirst;
        var last = _gatheredLast < 0 ? Gathered.Count - 1 : Math.Min(_gatheredLast, Gathered.Count - 1);
        for (var index = first; index <= last; index++)
        {
            var tile = Gathered[index];
            if (!tile.IsMissing && !DrawsAt(tile, width) && queued.Add(tile))
                _decodeQueue.Enqueue(tile);
        }
    }

    /// <summary>Moves the realized tiles to the front of the queue, in their order.</summary>
    private void PrioritiseRealized()
    {
        if (_realizedFirst < 0 || _realizedLast < _realizedFirst || _decodeQueue.Count == 0)
            return;

        var realized = new HashSet<NewLikenessTileViewModel>();
        for (var index = _realizedFirst; index <= _realizedLast && index < Tiles.Count; index++)
            realized.Add(Tiles[index]);

        var front = _decodeQueue.Where(realized.Contains).ToList();
        if (front.Count == 0)
            return;
        var back = _decodeQueue.Where(tile => !realized.Contains(tile)).ToList();
        _decodeQueue = new Queue<NewLikenessTileViewModel>(front.Concat(back));
    }

    /// <summary>Starts decodes from the queue while fewer than MaxConcurrentDecodes run.</summary>
    private void PumpDecodes()
    {
        if (_pumping || _disposed)
            return;
        _pumping = true;
        try
        {
            var width = TileDecodeWidth;
            while (_decodesInFlight < MaxConcurrentDecodes && _decodeQueue.Count > 0)
            {
                var tile = _decodeQueue.Dequeue();
                if (tile.IsMissing || DrawsAt(tile, width) || (_decodingAt.TryGetValue(tile, out var at) && at >= width))
                    continue;

                _thumbnailsBegan ??= _clock.GetUtcNow();
                _thumbnailsStarted++;
                _decodesInFlight++;
                _decodingAt[tile] = width;
                _ = DecodeAsync(tile, width);
            }
        }
        finally
        {
            _pumping = false;
        }

        if (_decodesInFlight == 0 && _decodeQueue.Count == 0)
            EndThumbnailsWait();
    }

    private async Task DecodeAsync(NewLikenessTileViewModel tile, int width)
    {
        IImage? picture = null;
        try
        {
            picture = await _thumbnails.LoadAsync(tile.Path, width, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A photograph that cannot be read draws nothing; its caption says so.
        }

        _dispatcher.Post(() =>
        {
            _decodesInFlight--;
            // Only the decode asked last for this tile writes its picture.
            if (_decodingAt.TryGetValue(tile, out var asked) && asked == width)
            {
                _decodingAt.Remove(tile);
                if (picture is not null)
                {
                    tile.ThumbnailWidth = width;
                    tile.Thumbnail = picture;
                }
                else
                {
                    tile.NoteNothingToDraw();
                }
            }

            PumpDecodes();
        });
    }

    /// <summary>Closes the wait for thumbnails, naming how many were decoded since it began.</summary>
    private void EndThumbnailsWait()
    {
        if (_thumbnailsBegan is not { } began)
            return;
        _thumbnailsBegan = null;
        using var wait = NewLikenessTelemetry.Source.StartActivity(NewLikenessTelemetry.Thumbnails, ActivityKind.Internal, default(ActivityContext), startTime: began);
        wait?.SetTag(NewLikenessTelemetry.PhotographsTag, _thumbnailsStarted);
        _thumbnailsStarted = 0;
    }
}
