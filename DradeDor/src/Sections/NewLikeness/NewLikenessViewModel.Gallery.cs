/*
 * Builds the photograph gallery from the draft, narrows it by three facet rows, and carries this
 * screen's cloud-train members. SyncTiles reuses one tile per image and restates its flags. It
 * then sorts the whole set, reconciles the shot, facing and check rows, filters into Tiles and
 * queues decodes. While the rows are reconciled, _reconcilingRows makes the selection setters
 * ignore write-backs from bound controls. The cloud half attaches the cloud GPU, its job starter
 * and journal, and builds the trainings watcher once. It also decides which likeness a job belongs
 * to and where its results are delivered.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Wizard;
using Calletec.Core.Cloud;
using Calletec.Core.Evaluation;
using DradeDor.Sections.Library;

// The gallery and the narrowing over it.
//
// Three rows narrow what is shown — what is in the picture, where the face points, how the
// check read it — and they work together: a photograph is shown only when each row's choice
// describes it. The underlying display sort stays internal to the render path.
namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel
{
    /// <summary>
    /// Whether the gallery can be narrowed at all: any of the three rows offers a choice.
    /// </summary>
    public bool HasFilters
    {
        // Each row flag answers from its stored presence during an import, so this answer does
        // too.
        get { return HasShotFacets || HasFacingFacets || HasCheckFacets; }
    }

    // A row with one value would have no way out but the one it offers. Checks are quieter
    // still: their row sits only while the set carries a check reading.
    public bool HasCheckFacets
    {
        get
        {
            // While importing, the answer is the presence SyncChecks recorded at its last sync
            // outside an import.
            if (IsImporting)
                return _checkRowAsLastSettled;
            return CheckFilters.Count > 0;
        }
    }

    public NewLikenessFilterOption SelectedCheck
    {
        get => _selectedCheck;
        set
        {
            // A null from a binding means Every, so the row is never left without a choice.
            var option = value ?? _everyCheck;
            // Compared by reference: options are catalogue instances, so choosing the same one
            // again does nothing.
            if (ReferenceEquals(_selectedCheck, option))
                return;

            // Reconciling the rows writes the choice back through this setter, and a write-back
            // must not be taken for a choice - Sync runs anyway once the rows are in agreement.
            if (_reconcilingRows)
                return;

            _selectedCheck = option;
            OnPropertyChanged(nameof(SelectedCheck));
            Sync();
        }
    }

    // Counts the check options over the shown tiles, keeps those that describe any of them,
    // and says whether the row or its choice changed.
    private bool SyncChecks()
    {
        // One pass tallies every check's count; Count is observable, so re-setting an unchanged
        // tally would tell the row something changed that did not.
        var tally = new int[_checkCatalogue.Count];
        // Each option is tested independently, so a tile counts toward every option it matches;
        // the cost is tiles times catalogue entries.
        foreach (var tile in _shown)
        {
            for (var i = 0; i < tally.Length; i++)
            {
                if (_checkCatalogue[i].Matches(tile))
                    tally[i]++;
            }
        }
        var wanted = new List<NewLikenessFilterOption>(_checkCatalogue.Count);
        for (var i = 0; i < tally.Length; i++)
        {
            // Count is written even when the tally is zero, so an option that leaves the row reads
            // zero if it returns.
            _checkCatalogue[i].Count = tally[i];
            if (tally[i] > 0)
                wanted.Add(_checkCatalogue[i]);
        }

        // A choice whose option left the row falls back to Every — the same rule as the
        // other two rows.
        var previous = _selectedCheck ?? _everyCheck;
        // For example, if every tile under the chosen option is removed, its tally is 0, it leaves
        // wanted, and the choice becomes Every.
        _selectedCheck = _selectedCheck is not null && wanted.Contains(_selectedCheck)
            ? _selectedCheck
            : _everyCheck;
        // The field is written directly rather than through SelectedCheck, so no notification or
        // Sync is raised from inside the reconcile.
        var changed = Apply(CheckFilters, wanted);

        // Outside an import the row's presence is recorded; HasCheckFacets answers from it during
        // the next import.
        if (!IsImporting)
            _checkRowAsLastSettled = CheckFilters.Count > 0;

        // True when either the row's items or the chosen option moved; SyncFilters uses this to
        // decide whether to raise SelectedCheck.
        return changed || !ReferenceEquals(previous, _selectedCheck);
    }

    private bool PassesCheck(NewLikenessTileViewModel tile)
    {
        // With no choice at all, every tile passes.
        return _selectedCheck?.Matches(tile) ?? true;
    }

    // A facet is offered only when it can choose: a set of one kind has a row with one option
    // in it, and a row that picks nothing is not a control — it is a fact.
    public bool HasShotFacets
    {
        get
        {
            // During an import the row keeps the presence the arrival found, rather than following
            // the set's count of kinds.
            if (IsImporting)
                return _shotRowAsTheArrivalFoundIt;
            // The count comes from the SetTally copied in SyncFilters. For example, two kinds in
            // the set shows the row; one kind hides it.
            return _kindsInTheSet > 1;
        }
    }

    public bool HasFacingFacets
    {
        get
        {
            if (IsImporting)
                return _facingRowAsTheArrivalFoundIt;
            return _facingsInTheSet > 1;
        }
    }

    public NewLikenessFilterOption SelectedShot
    {
        get => _selectedShot;
        set
        {
            var option = value ?? _everyShot;
            if (ReferenceEquals(_selectedShot, option))
                return;

            // Same guard as SelectedCheck: a write arriving while the rows are reconciled is
            // ignored.
            if (_reconcilingRows)
                return;

            _selectedShot = option;
            OnPropertyChanged(nameof(SelectedShot));
            Sync();
        }
    }

    public NewLikenessFilterOption SelectedFacing
    {
        get => _selectedFacing;
        set
        {
            var option = value ?? _everyFacing;
            if (ReferenceEquals(_selectedFacing, option))
                return;

            if (_reconcilingRows)
                return;

            _selectedFacing = option;
            OnPropertyChanged(nameof(SelectedFacing));
            Sync();
        }
    }

    // Clearing what nothing narrows is not clearing anything, and the control says so —
    // "Clear filters" lit up on a page with no filters is a control that does nothing with
    // conviction.
    public bool CanClear
    {
        // Off during an import; otherwise on when any row holds a choice other than Everything. A
        // null choice counts as not narrowing, since null == false is false.
        get => !IsImporting && (
            _selectedShot?.IsEverything == false
            || _selectedFacing?.IsEverything == false
            || _selectedCheck?.IsEverything == false);
    }

    /// <summary>
    /// Puts every row back to Everything.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClear))]
    private void Clear()
    {
        // Re-checked because the method can be reached without going through the command's
        // CanExecute.
        if (!CanClear)
            return;

        // Fields are written directly and notified afterwards, so Sync runs once rather than once
        // per row.
        _selectedShot = _everyShot;
        _selectedFacing = _everyFacing;
        _selectedCheck = _everyCheck;

        OnPropertyChanged(nameof(SelectedShot));
        OnPropertyChanged(nameof(SelectedFacing));
        OnPropertyChanged(nameof(SelectedCheck));
        Sync();
    }

    // A value the picker does not offer falls back to its default ordering.
    public string SelectedOrdering
    {
        get => _selectedOrdering;
        set
        {
            // Matched ordinally against Orderings; anything else, null included, becomes
            // OrderingLabel.
            var normalized = value is not null && Orderings.Contains(value, StringComparer.Ordinal)
                ? value
                : OrderingLabel;

            if (string.Equals(_selectedOrdering, normalized, StringComparison.Ordinal))
                return;

            if (_reconcilingRows)
                return;

            _selectedOrdering = normalized;
            OnPropertyChanged(nameof(SelectedOrdering));
            Sync();
        }
    }

    public bool HasPhotographs => _draft.Images.Count > 0;

    public string? FilterSummary { get; private set; }

    /// <summary>
    /// Rebuilds the gallery from the draft: one tile per photograph, sorted, narrowed by the
    /// three rows, and queued for decoding.
    /// </summary>
    private void SyncTiles(SetTally tally)
    {
        // The reasons the selection gave are remembered per path before the tiles read them.
        RememberCurationReasons();

        // _shown is rebuilt in draft order, while the tiles themselves are reused from
        // _tilesByImage, so their existing state carries across syncs.
        _shown.Clear();
        // Asked once a sync, not once a photograph: the answer is about the set.
        var rule = CropCopyRule.CloseUpCopyPaths(_draft.Images, _cropper);
        foreach (var image in _draft.Images)
        {
            // A tile is made only for an image seen for the first time; the map is keyed by the
            // image object.
            if (!_tilesByImage.TryGetValue(image, out var tile))
            {
                tile = new NewLikenessTileViewModel(image);
                _tilesByImage[image] = tile;
            }

            // The tile reads the person's statements on the photograph from the draft.
            tile.WillTrain = image.WillTrain;
            tile.IsFavourite = image.IsFavourite;
            tile.IsMarkedForRemoval = _marked.Contains(image);
            tile.IsRepaired = image.PreparedPath is not null;
            // The rule holds paths, so membership is tested by the image's path.
            tile.IsCloseUpCopy = rule.Contains(image.Path);
            tile.NoteCuration(_reasons.GetValueOrDefault(image.Path));
            tile.RestateVerdict();
            _shown.Add(tile);
        }

        PruneTiles(_live);
        // A photograph that went with the set discards its marking with it: a set that kept
        // the file forever would hand a later tile an intention it never chose.
        _marked.IntersectWith(_live);
        // The whole set is sorted before narrowing, so the filtered list inherits the order
        // without a second sort.
        _shown.Sort(Ordering(_selectedOrdering));

        // Gathered is rebuilt only when its contents or order differ, so an unchanged set raises
        // no collection events.
        if (_shown.Count != Gathered.Count || !_shown.SequenceEqual(Gathered))
        {
            Gathered.Clear();
            foreach (var tile in _shown)
                Gathered.Add(tile);
        }

        // Rows are reconciled before filtering, so a choice whose option left the set is already
        // Everything when the tiles are tested below.
        SyncFilters(tally);

        var wanted = new List<NewLikenessTileViewModel>(_shown.Count);
        foreach (var tile in _shown)
        {
            // Comparing with false lets a null choice pass every tile, matching PassesCheck.
            if (_selectedShot?.Matches(tile) == false)
                continue;

            if (_selectedFacing?.Matches(tile) == false)
                continue;

            if (!PassesCheck(tile))
                continue;

            wanted.Add(tile);
        }

        var shown = ShowTheResult(wanted);
        // Same rule as Gathered: Tiles is replaced only when its sequence actually differs.
        if (shown.Count != Tiles.Count || !shown.SequenceEqual(Tiles))
        {
            Tiles.Clear();
            foreach (var tile in shown)
                Tiles.Add(tile);
        }

        // Tiles that cannot yet draw at the decode width are queued, in shown order; missing
        // files have nothing to decode.
        var width = TileDecodeWidth;
        // A fresh queue each sync drops decodes still queued for tiles that are no longer shown.
        _decodeQueue = new Queue<NewLikenessTileViewModel>(Tiles.Count);
        foreach (var tile in Tiles)
        {
            if (DrawsAt(tile, width))
                continue;

            if (!tile.IsMissing)
                _decodeQueue.Enqueue(tile);
        }

        QueueTheGathered();
        PrioritiseRealized();
        PumpDecodes();

        // Compares the narrowed count in Tiles with _shown, the whole sorted set.
        FilterSummary = ComposeFilterSummary(Tiles.Count, _shown.Count);
    }

    /// <summary>
    /// Runs the selection over the set and remembers its reasons, unless every photograph
    /// still in the set already has one.
    /// </summary>
    private void RememberCurationReasons()
    {
        // An empty draft leaves the remembered reasons as they are.
        if (_draft.Images.Count == 0)
            return;

        // A complete memory of the live members is reused without opening their files again;
        // one wanting member sends the whole set back through the selection.
        if (_reasons.Count > 0 && _draft.Images.All(image => image.IsMissing || _reasons.ContainsKey(image.Path)))
            return;

        // Reaching here means nothing is remembered yet or a present photograph lacks a reason;
        // missing files never force a rerun.
        var candidates = ToCandidates(_draft.Images);
        // With no candidates the selection is not run, and the existing memory stands.
        if (candidates.Count == 0)
            return;

        // The readiness targets are evaluated fresh for each selection run.
        Remember(DatasetAutoSelector.Select(candidates, _draft.EvaluateReadiness().Targets));
    }

    /// <summary>
    /// "Showing 3 of 110 photographs." — null when every photograph is there, because
    /// a line saying everything is shown is noise.
    /// </summary>
    internal static string? ComposeFilterSummary(int showing, int ofThese)
    {
        // Also null when showing exceeds the total, and for an empty set, where 0 of 0 gives no
        // line.
        if (showing >= ofThese)
            return null;

        // Only a total of one changes the noun, e.g. "Showing 0 of 1 photograph."
        return ofThese == 1
            ? string.Create(CultureInfo.InvariantCulture, $"Showing {showing} of 1 photograph.")
            : string.Create(CultureInfo.InvariantCulture, $"Showing {showing} of {ofThese} photographs.");
    }

    private static Comparison<NewLikenessTileViewModel> Ordering(string ordering)
    {
        // An unrecognised value never stops the sort: BestFirst is the gallery's own order.
        // Missing entries are always last, which every comparator below builds in.
        if (ordering == NeedsWorkOrderingLabel)
            return NeedsWorkFirst;
        if (ordering == FileNameOrderingLabel)
            return ByFileName;
        return BestFirst;
    }

    // Missing entries last under every ordering - a photograph without pixels is never
    // mistaken for the strongest or the weakest one; ties break on path, so the same set
    // sorts the same way run after run.
    private static int BestFirst(NewLikenessTileViewModel left, NewLikenessTileViewModel right)
    {
        if (left.IsMissing != right.IsMissing)
            return left.IsMissing ? 1 : -1;

        // Arguments are swapped so higher scores come first; for example, tiles scored 0.9 and 0.4
        // put the 0.9 tile ahead.
        var byScore = right.Score.CompareTo(left.Score);
        return byScore != 0 ? byScore : string.CompareOrdinal(left.Path, right.Path);
    }

    private static int NeedsWorkFirst(NewLikenessTileViewModel left, NewLikenessTileViewModel right)
    {
        if (left.IsMissing != right.IsMissing)
            return left.IsMissing ? 1 : -1;

        // Same comparison with the arguments in natural order, so the lowest score leads.
        var byScore = left.Score.CompareTo(right.Score);
        return byScore != 0 ? byScore : string.CompareOrdinal(left.Path, right.Path);
    }

    // Alphabetical by the file name rather than the whole path, so photographs gathered from
    // many folders read in order; the path breaks ties between files of the same name.
    private static int ByFileName(NewLikenessTileViewModel left, NewLikenessTileViewModel right)
    {
        // Missing entries last, as under every ordering.
        if (left.IsMissing != right.IsMissing)
            return left.IsMissing ? 1 : -1;

        // Case is ignored for the file name but not for the path that breaks ties.
        var byName = string.Compare(left.FileName, right.FileName, StringComparison.OrdinalIgnoreCase);
        return byName != 0 ? byName : string.CompareOrdinal(left.Path, right.Path);
    }

    // Recounts the rows over the shown tiles, reconciles them and their choices, and tells
    // what moved.
    private void SyncFilters(SetTally tally)
    {
        // The options carry the counts, so the row can show how much each choice leaves in.
        RecountBoth(out var wantedShots, out var wantedFacings);

        // HasShotFacets and HasFacingFacets read these set-level counts once the notifications
        // below are raised.
        _kindsInTheSet = tally.KindsInTheSet;
        _facingsInTheSet = tally.FacingsInTheSet;

        // The choices are kept when the options they name survive, and put back to
        // Everything when the set no longer holds them — an invisible narrowing left in
        // place would hide a photograph nobody asked to lose.
        var previousShot = _selectedShot;
        var previousFacing = _selectedFacing;
        // For example, a shot choice whose tiles all left has a count of zero, is absent from
        // wantedShots, and comes back as Everything.
        _selectedShot = Surviving(_selectedShot, wantedShots, _everyShot);
        _selectedFacing = Surviving(_selectedFacing, wantedFacings, _everyFacing);

        // The writes the rows make back into the selections while they are reconciled are
        // read-backs, not choices.
        _reconcilingRows = true;
        bool changed;
        bool facingRowChanged;
        bool checkRowChanged;
        try
        {
            // All three rows are reconciled even if an earlier one changed; their results are kept
            // apart so each selection is raised on its own.
            changed = Apply(ShotFilters, wantedShots);
            facingRowChanged = Apply(FacingFilters, wantedFacings);
            checkRowChanged = SyncChecks();
        }
        finally
        {
            // Reset in finally, so a throw during reconciliation cannot leave the setters ignoring
            // every later choice.
            _reconcilingRows = false;
        }

        // Each selection is told when its bound value moved or its row changed.
        if (!ReferenceEquals(previousShot, _selectedShot) || changed)
            OnPropertyChanged(nameof(SelectedShot));
        if (!ReferenceEquals(previousFacing, _selectedFacing) || facingRowChanged)
            OnPropertyChanged(nameof(SelectedFacing));
        // SyncChecks already folds the movement of the check choice into its result.
        if (checkRowChanged)
            OnPropertyChanged(nameof(SelectedCheck));

        // The facet-presence flags are raised on every sync, whether or not they changed.
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(HasShotFacets));
        OnPropertyChanged(nameof(HasFacingFacets));
        OnPropertyChanged(nameof(HasCheckFacets));
    }

    // One pass over the shown tiles counts both catalogues at once — the gallery reconciles
    // on every sync. A value with no tile in it is left out of its row.
    private void RecountBoth(out List<NewLikenessFilterOption> wantedShots, out List<NewLikenessFilterOption> wantedFacings)
    {
        // Writes each option's count and keeps only those above zero, in catalogue order, which
        // becomes the row's order.
        List<NewLikenessFilterOption> Wanted(IReadOnlyList<NewLikenessFilterOption> catalogue, int[] counts)
        {
            var wanted = new List<NewLikenessFilterOption>(catalogue.Count);
            for (var i = 0; i < catalogue.Count; i++)
            {
                catalogue[i].Count = counts[i];
                if (counts[i] > 0)
                    wanted.Add(catalogue[i]);
            }
            return wanted;
        }

        var shots = new int[_shotCatalogue.Count];
        var facings = new int[_facingCatalogue.Count];
        foreach (var tile in _shown)
        {
            for (var i = 0; i < shots.Length; i++)
            {
                if (_shotCatalogue[i].Matches(tile))
                    shots[i]++;
            }
            for (var i = 0; i < facings.Length; i++)
            {
                if (_facingCatalogue[i].Matches(tile))
                    facings[i]++;
            }
        }

        wantedShots = Wanted(_shotCatalogue, shots);
        wantedFacings = Wanted(_facingCatalogue, facings);
    }

    private static NewLikenessFilterOption Surviving(
        NewLikenessFilterOption? selected,
        List<NewLikenessFilterOption> wanted,
        NewLikenessFilterOption everything)
    {
        // A null choice, or one no longer wanted, becomes the row's everything option.
        if (selected is null || !wanted.Contains(selected))
            return everything;

        return selected;
    }

    // The row takes on exactly what is wanted, in order, inserting and removing only what
    // differs; the result says whether the row changed.
    private static bool Apply(
        ObservableCollection<NewLikenessFilterOption> row,
        List<NewLikenessFilterOption> wanted)
    {
        var changed = false;
        // For example, a row of [A,B,C] with wanted [A,C,D]: A matches at 0, B is removed so C
        // sits at 1, and D is inserted at 2, giving [A,C,D].
        for (var i = 0; i < wanted.Count; i++)
        {
            var index = IndexFrom(row, wanted[i], i);
            // When the option is absent from position i onward, it is inserted at i.
            while (index < 0)
            {
                row.Insert(i, wanted[i]);
                index = i;
                changed = true;
            }

            // Items between i and the match are removed, which shifts the match down to i.
            while (index > i)
            {
                row.RemoveAt(i);
                index--;
                changed = true;
            }
        }

        // Whatever remains past the wanted length is removed from the end.
        while (row.Count > wanted.Count)
        {
            row.RemoveAt(wanted.Count);
            changed = true;
        }

        return changed;
    }

    private static int IndexFrom(
        ObservableCollection<NewLikenessFilterOption> row,
        NewLikenessFilterOption option,
        int from)
    {
        // The search starts at from because earlier positions already hold wanted items; matching
        // is by reference.
        for (var i = from; i < row.Count; i++)
        {
            if (ReferenceEquals(row[i], option))
                return i;
        }
        return -1;
    }

    // ---- Calletec Cloud train
    public double? CalletecCloudGpuUtilPercent { get; private set; }

    public long? CalletecCloudProgressAtMs { get; private set; }

    public string CloudTrainStatus
    {
        get => _cloudTrainStatus;
        private set => SetProperty(ref _cloudTrainStatus, value);
    }

    /// <summary>
    /// Ready only with the cloud GPU attached, its branding used, the cloud on here and a tier
    /// chosen; an empty tier id counts as no tier.
    /// </summary>
    internal bool IsCalletecCloudTrainReady
    {
        get
        {
            var cloudGpu = _calletecCloudGpu;
            return cloudGpu is not null
                   && cloudGpu.UsesCalletecCloudBranding
                   && IsCalletecCloudOnHere
                   && !string.IsNullOrEmpty(_calletecTierSelection?.SelectedTierId);
        }
    }

    /// <summary>
    /// With the cloud GPU attached, its owner flag decides; before that, the opt-in's IsOptedIn
    /// does.
    /// </summary>
    internal bool IsCalletecCloudOnHere =>
        _calletecCloudGpu is { } cloudGpu
            ? cloudGpu.IsCalletecCloudOnForOwner
            : _calletecOptIn is { IsOptedIn: true };

    /// <summary>
    /// Unlike TrainsAgainOnCalletecCloud, this asks only when the rented side is the one chosen.
    /// </summary>
    internal bool AsksForCalletecCloudTrain =>
        _calletecCloudGpu is not null && _calletecJobStarter is not null
        && TrainsOnARentedGpu && IsCalletecCloudTrainReady;

    // Again — only when the cloud's own placement is asked, or is the only side that can
    // train: a set-up GPU renting is not turned back on by those words.
    internal bool TrainsAgainOnCalletecCloud =>
        _calletecCloudGpu is not null && _calletecJobStarter is not null
        && IsCalletecCloudTrainReady
        && (OnlyTheRentedSideCanTrain || _lastTrainAskedForCalletecCloud);

    internal bool HasCalletecCloudGpu => _calletecCloudGpu is not null;

    // "Train again" — when no cloud train is in flight or kept, a refusal is said with its
    // reason instead of starting one.
    internal Task TrainAgainOnCalletecCloudAsync()
    {
        // With a train in flight or kept, no refusal is checked, and the train is begun or taken
        // up.
        if (!_cloudTrainInFlight && KeptCloudTrain is null)
        {
            if (TrainAgainRefusal is { } refusal)
            {
                SayCloudTrain(refusal, failed: true, box: null, latch: true);
                return Task.CompletedTask;
            }
        }
        // The returned task is CloudTrain as it stands after beginning.
        BeginCalletecCloudTrain(pressed: true);
        return CloudTrain;
    }

    public void AttachCalletecCloudGpu(
        CloudGpuViewModel cloudGpu,
        ICalletecCloudJobStarter? starter = null,
        ICalletecCloudJobJournal? cloudJobs = null)
    {
        ArgumentNullException.ThrowIfNull(cloudGpu);
        _calletecCloudGpu = cloudGpu;
        _calletecJobStarter = starter;
        _cloudJobs = cloudJobs;
        // AttachCloudTrainings returns early after its first success, so attaching again keeps the
        // same watcher.
        AttachCloudTrainings(starter);
        // Unsubscribing first means repeated attaches leave the handler subscribed only once.
        cloudGpu.PropertyChanged -= OnCalletecCloudAvailabilityChanged;
        cloudGpu.PropertyChanged += OnCalletecCloudAvailabilityChanged;

        // If the run goes to the cloud, the tier behind it is settled as part of asking, not
        // at the moment of the run.
        EnsureCloudTierWhenTrainingOnCloud();

        // The unavailability notice starts from what is known; it is told later, in
        // OnCalletecCloudAvailabilityChanged, only when that changes.
        _saidCalletecCloudUnavailable = IsCalletecCloudUnavailableOnCloudOnly;
        WatchCalletecCloudBalance(cloudGpu.CalletecCloudOptIn);
        // Every derived property is announced once the new cloud GPU and its tier are in place.
        AnnounceExecutionChoiceChanged();
        // An availability not yet known while the cloud reads as off is refreshed; the answer
        // arrives through OnCalletecCloudAvailabilityChanged.
        if (IsCalletecCloudOffOnCloudOnly && cloudGpu.CloudAvailability == CloudGpuAvailability.Unknown)
        {
            cloudGpu.RefreshCalletecCloudAsync();
        }

        // A train kept from before is taken up again.
        if (KeptCloudTrain is not null)
        {
            BeginCalletecCloudTrain(pressed: false);
        }

        // The journal is watched for the job being taken up.
        _cloudTrainings?.WatchTheJournal(entry => string.Equals(entry.JobId, _cloudTrainTakingUp, StringComparison.Ordinal));
    }

    /// <summary>
    /// Whether the run is held for a cloud train — by this screen's own hold or by the
    /// trainings it watches.
    /// </summary>
    internal bool HoldsTheRunForCalletecCloud =>
        _cloudTrainHold is not null || (_cloudTrainings?.HoldsTheRunState ?? false);

    internal CalletecCloudTrainings? CloudTrainings => _cloudTrainings;

    // A job belongs to another likeness when its likeness is known and is not the one on screen.
    internal bool IsAnotherLikenessesTraining(string jobId)
    {
        // The watched trainings are asked first, and the journal's in-flight entries are the
        // fallback.
        var likenessId = _cloudTrainings?.Of(jobId)?.LikenessId;
        if (likenessId is null)
        {
            var entry = _cloudJobs?.InFlight.FirstOrDefault(e => string.Equals(e.JobId, jobId, StringComparison.Ordinal));
            likenessId = entry is not null ? LikenessOfTraining(entry) : null;
        }
        // A job whose likeness stays unknown is never counted as another likeness's.
        return likenessId is not null && !IsOnScreenLikeness(likenessId);
    }

    // The trainings are watched only once, and only when the starter can also poll its jobs.
    private void AttachCloudTrainings(ICalletecCloudJobStarter? starter)
    {
        // The starter must also implement ICalletecCloudJobPoll; a null starter fails the pattern
        // as well.
        if (_cloudTrainings is not null || starter is not ICalletecCloudJobPoll poll)
            return;

        // Several arguments are passed as delegates, so the journal, the poll interval and the
        // disposed state are read fresh on each use.
        _cloudTrainings = new CalletecCloudTrainings(
            poll,
            () => _cloudJobs,
            _clock,
            () => CalletecCloudPollInterval,
            12,
            () => _disposed,
            _runState as IRunInFlight,
            _likenessLibrary as ILikenessTrainingRecord,
            _identities,
            DestinationForTraining);
        _cloudTrainings.Changed += OnCloudTrainingsChanged;
        _cloudTrainings.Read += OnCloudTrainRead;
        _cloudTrainings.Ending += OnCloudTrainEnding;
        // The screen's own PropertyChanged is watched for the name field, since the name takes
        // part in deciding which likeness is on screen.
        PropertyChanged += OnShownLikenessMayHaveMoved;
        if (_identities is not null)
            _identities.LikenessesChanged += OnLikenessesChanged;
    }

    private void OnShownLikenessMayHaveMoved(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == NameFieldLabel)
            RefreshShownCloudTrain(null);
    }

    private void OnLikenessesChanged(object? sender, LikenessesChangedEventArgs e)
    {
        // The refresh is posted to the dispatcher rather than run inside the event.
        _dispatcher.Post(() => RefreshShownCloudTrain(null));
    }

    private void OnCloudTrainingsChanged(object? sender, EventArgs e)
    {
        RefreshShownCloudTrain(null);
        // Once disposed, no property change is raised.
        if (!_disposed)
            OnPropertyChanged(nameof(CanStopCloudTrain));
    }

    // Without an id or without identities there is nothing to tell apart, so the likeness
    // counts as the one on screen; otherwise the ids must match, and the names too when both
    // are given.
    private bool IsOnScreenLikeness(string? likenessId)
    {
        if (likenessId is null || _identities is null)
            return true;

        var current = _identities.Current;
        // Ids compare case-insensitively; a missing current identity means the likeness is not the
        // one on screen.
        if (current is null || !string.Equals(current.Id, likenessId, StringComparison.OrdinalIgnoreCase))
            return false;

        // A blank name on either side skips the name comparison.
        var name = Name?.Trim() ?? string.Empty;
        return name.Length == 0
               || current.Name.Length == 0
               || string.Equals(name, current.Name, StringComparison.OrdinalIgnoreCase);
    }

    private List<string> KnownLikenessIds()
    {
        return CalletecCloudTrainings.KnownLikenessIds(_identities);
    }

    // A training is delivered into its likeness's project folder when both are known, and
    // into the cloud train's own delivery folder otherwise.
    private string DestinationForTraining(CalletecCloudJournalEntry entry)
    {
        var projectsRoot = _dataRoot?.Current?.ProjectsRoot;
        // Both the projects root and the likeness id must be known; otherwise the cloud train's
        // delivery folder is used.
        if (!string.IsNullOrEmpty(projectsRoot) && LikenessOfTraining(entry) is { } likenessId)
            return Path.Combine(projectsRoot, likenessId);

        return CloudTrainDeliveryFolder();
    }

    private string? LikenessOfTraining(CalletecCloudJournalEntry entry)
    {
        // The likeness is resolved against the ids of the likenesses currently known.
        return entry.LikenessIdOf(KnownLikenessIds());
    }
}
