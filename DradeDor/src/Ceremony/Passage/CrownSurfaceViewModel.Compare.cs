/*
 * Runs the compare step between the newest two kept checkpoints. PrepareComparisonRows builds one
 * column per candidate and one row per locked prompt, OpenCompare clears votes and shuffles sides,
 * and Ask raises SamplesRequested for the cells to fill. The workflow answers through BeginSample,
 * ShowSample, SampleUnavailable, BindMatrixCell and EndSamples. Each ends in RaiseWizardState,
 * which recomputes every tally line and command state from the cells. The owner walks the rows
 * with the vote and navigation commands, and Advance reaches the tally once nothing is unjudged.
 * FinishCompare then closes through CloseWith, which restores the frame and raises VersionChosen.
 */
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Ceremony.Passage;

/// <summary>
/// The learning step: pictures from the two newest kept versions, sampled side by side for each
/// locked prompt. The owner walks the pairs, votes left, right or neither, and ends on a tally;
/// finishing announces the chosen version. Sides are shuffled on every open.
/// </summary>
public partial class CrownSurfaceViewModel
{
    public IReadOnlyList<CompareEpochColumnViewModel> EpochColumns
    {
        get => _epochColumns;
        private set
        {
            // No equality check here; PrepareComparisonRows assigns only when the checkpoint paths
            // differ.
            _epochColumns = value;
            OnPropertyChanged(nameof(EpochColumns));
        }
    }

    public IReadOnlyList<CompareRowViewModel> Rows
    {
        get => _rows;
        private set
        {
            // Replacing the list recomputes the whole wizard state. Hooking and unhooking
            // OnRowChanged is left to the callers.
            _rows = value;
            OnPropertyChanged(nameof(Rows));
            OnPropertyChanged(nameof(PairCount));
            OnPropertyChanged(nameof(CurrentRow));
            OnPropertyChanged(nameof(PairProgressLine));
            RaiseWizardState();
        }
    }

    public int PairCount => Rows.Count;

    public int CurrentPairIndex
    {
        get => _pairIndex;
        private set
        {
            // No range check here; CurrentRow returns null for an index outside Rows.
            if (SetProperty(ref _pairIndex, value))
            {
                OnPropertyChanged(nameof(CurrentRow));
                OnPropertyChanged(nameof(PairProgressLine));
                RaiseWizardState();
            }
        }
    }

    /// <summary>
    /// Null with no rows or when the index falls outside them.
    /// </summary>
    public CompareRowViewModel? CurrentRow =>
        Rows.Count > 0 && _pairIndex >= 0 && _pairIndex < Rows.Count ? Rows[_pairIndex] : null;

    /// <summary>
    /// Empty on the tally, with no rows, or when every picture is unavailable. Otherwise it counts
    /// from one: index 0 of 10 rows passes 1 and 10.
    /// </summary>
    public string PairProgressLine =>
        !IsOnTally && Rows.Count != 0 && !AllPicturesUnavailable
            ? CompareCopy.PairProgress(_pairIndex + 1, Rows.Count)
            : string.Empty;

    public bool ShowsPairNavigation => IsPairViewShown || IsOnTally;

    /// <summary>
    /// Next appears on a pair already voted or on one that cannot be judged, so an unjudgeable pair
    /// can be passed without a vote.
    /// </summary>
    public bool ShowsPairNext => IsPairViewShown && CurrentRow is { } row && (row.IsVoted || !row.IsJudgeable);

    public bool IsOnTally
    {
        get => _onTally;
        private set
        {
            // Moving to or from the tally changes the pair view, the progress line and every
            // wizard state that reads them.
            if (SetProperty(ref _onTally, value))
            {
                OnPropertyChanged(nameof(IsPairViewShown));
                OnPropertyChanged(nameof(PairProgressLine));
                RaiseWizardState();
            }
        }
    }

    /// <summary>
    /// The pair view gives way to the tally, and to the all-unavailable state when no picture
    /// arrived.
    /// </summary>
    public bool IsPairViewShown => IsComparing && !IsOnTally && !AllPicturesUnavailable;

    public bool ShowsNothingToJudgeLine => IsPairViewShown && NothingToJudge;

    /// <summary>
    /// The row-count guard keeps an empty compare from reading as all unavailable, since All over
    /// an empty sequence is true.
    /// </summary>
    public bool AllPicturesUnavailable =>
        Rows.Count > 0 && Rows.SelectMany(r => r.Cells).All(c => c.IsUnavailable);

    /// <summary>
    /// Built afresh from the rows on every read; each Tally* property below builds it again.
    /// </summary>
    public CompareTally Tally => CompareTally.Of(Rows, IsSampleInFlight);

    public string TallyLine => CompareCopy.TallyLine(Tally);

    public string TallyBarsName => CompareCopy.TallyBarsName(Tally);

    public int TallyMostRecent => Tally.MostRecent;

    public int TallyEarlier => Tally.Earlier;

    public int TallyNeither => Tally.Neither;

    public double TallyMostRecentPercent => ShareOfJudged(Tally.MostRecent);

    public double TallyEarlierPercent => ShareOfJudged(Tally.Earlier);

    public double TallyNeitherPercent => ShareOfJudged(Tally.Neither);

    public string TallySkippedLine => CompareCopy.SkippedLine(Tally);

    public string RecommendationLine => CompareCopy.RecommendationLine(Tally);

    public string? PhotographAdviceLine => CompareCopy.PhotographAdviceLine(Tally);

    public bool ShowsPhotographAdvice => PhotographAdviceLine is not null;

    /// <summary>
    /// Holds only once no sample is in flight, so rows still waiting for pictures are not treated
    /// as unjudgeable too early.
    /// </summary>
    public bool NothingToJudge =>
        Rows.Count > 0 && !IsSampleInFlight && Rows.All(r => !r.IsJudgeable);

    /// <summary>
    /// Finishing is allowed on the tally, or straight from the pairs when no row can be judged.
    /// </summary>
    public bool CompareCanFinish => IsComparing && (IsOnTally || NothingToJudge);

    public string? CompareBlockedReason
    {
        get
        {
            // Null when compare is closed or can already finish.
            if (!IsComparing || CompareCanFinish)
            {
                return null;
            }

            var tally = Tally;
            // The waiting message applies only when every row is voted or unjudgeable, yet an
            // unvoted row is still waiting and the tally still counts unjudged pairs. Any other
            // block reports judged pairs out of all of them.
            if (IsSampleInFlight
                && Rows.Any(r => r.IsWaiting && !r.IsVoted)
                && tally.Unjudged > 0
                && Rows.All(r => r.IsVoted || !r.IsJudgeable))
            {
                return "Pictures are still being made. Stop them, or wait.";
            }

            return CompareCopy.ChoosingBlocked(tally.Judged, tally.Judged + tally.Unjudged);
        }
    }

    /// <summary>
    /// Compare opens once two kept versions and the first scene stand, while no compare is open,
    /// none has closed this run and the likeness is not retired.
    /// </summary>
    public bool CompareAvailable =>
        !IsComparing && !_compareClosed && !_likenessRetired && Candidates.Count >= 2 && FirstScenePath is not null;

    public bool IsComparing
    {
        get => _isComparing;
        private set
        {
            // Opening or closing compare hides or restores the frame, clears or restores the
            // success copy, and re-signals compare, wizard and train-again state.
            if (SetProperty(ref _isComparing, value))
            {
                OnPropertyChanged(nameof(FirstSceneFrameShown));
                OnPropertyChanged(nameof(IsPairViewShown));
                OnPropertyChanged(nameof(ShowsSuccessCopy));
                RaiseCompareAvailability();
                RaiseWizardState();
                RaiseTrainAgainState();
            }
        }
    }

    public bool IsSampleInFlight
    {
        get => _sampleInFlight;
        private set
        {
            // Train-again and every wizard command read this flag, so both are re-signalled.
            if (SetProperty(ref _sampleInFlight, value))
            {
                RaiseTrainAgainState();
                RaiseWizardState();
            }
        }
    }

    public string? CompareDetail
    {
        get => _compareDetail;
        private set => SetProperty(ref _compareDetail, value);
    }

    public string? VersionInUseLine
    {
        get => _versionInUseLine;
        private set => SetProperty(ref _versionInUseLine, value);
    }

    private double ShareOfJudged(int count)
    {
        // Example: 3 of 4 judged pairs gives 75; with none judged every share reads 0 rather than
        // dividing by zero.
        var judged = Tally.Judged;
        return judged <= 0 ? 0d : 100d * count / judged;
    }

    /// <summary>
    /// Opens the comparison: rows are prepared if the prompts changed, every answer is cleared and the
    /// sides are reshuffled, so the walk always judges a fresh cast. The first scene's tick is held
    /// and dimmed until compare closes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CompareAvailable))]
    private void OpenCompare()
    {
        // The guard repeats CanExecute, since the command's Execute runs the method without
        // checking it.
        if (!CompareAvailable)
        {
            return;
        }

        // Rows are rebuilt only when their count no longer matches the locked prompts; otherwise
        // the existing rows and their pictures stay.
        if (Rows.Count != ComparePrompts.Count)
            PrepareComparisonRows();

        foreach (var r in Rows)
        {
            r.ClearVote();
        }

        // Fresh sides on every open, so positions from an earlier walk do not carry over to the
        // new votes.
        AssignSides();

        // Counters restart so Outcome describes only the samples of this open.
        _samplesAsked = 0;
        _samplesShown = 0;
        IsOnTally = false;
        CurrentPairIndex = 0;
        // The tick is remembered and dimmed here, and CloseWith restores it.
        _tickWasLitBeforeCompare = FirstSceneTickLit;
        FirstSceneTickLit = false;
        IsComparing = true;
        RaiseCompareCommandStates();
    }

    /// <summary>
    /// One side's judgement for the open pair. The button commands are disabled when no answer can be
    /// given, and a call that finds no judgeable row does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanVote))]
    private void VoteLeft() => Vote(CurrentRow?.Left.Epoch);

    [RelayCommand(CanExecute = nameof(CanVote))]
    private void VoteRight() => Vote(CurrentRow?.Right.Epoch);

    /// <summary>
    /// Owner-visible "neither" — a recorded choice. Advances via <see cref="Advance"/>, reaching the
    /// tally when the last pair is answered.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanVote))]
    private void VoteNeither()
    {
        if (!CanVote())
        {
            return;
        }

        // CanVote has just confirmed a judgeable current row, so CurrentRow is not null here.
        CurrentRow!.SetNeither();
        Advance();
    }

    /// <summary>An answer can be given only on a judgeable pair while the pair view is shown.</summary>
    private bool CanVote()
    {
        if (!IsPairViewShown)
        {
            return false;
        }

        var row = CurrentRow;
        return row is not null && row.IsJudgeable;
    }

    private void Vote(CompareEpoch? epoch)
    {
        // The epoch is null when there is no current row; the vote then does nothing.
        if (!CanVote() || epoch is null)
        {
            return;
        }

        CurrentRow!.SetVote(epoch.Value);
        Advance();
    }

    /// <summary>Back to the previous pair, or from the tally back to the last pair.</summary>
    [RelayCommand(CanExecute = nameof(CanGoPreviousPair))]
    private void PreviousPair()
    {
        if (!CanGoPreviousPair())
        {
            return;
        }

        if (IsOnTally)
        {
            // From the tally, Back returns to the last pair rather than the first.
            IsOnTally = false;
            CurrentPairIndex = Rows.Count - 1;
        }
        else
        {
            CurrentPairIndex -= 1;
        }
    }

    /// <summary>
    /// On to the next pair. Walking off the end lands on the tally once every pair is judged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNextPair))]
    private void NextPair()
    {
        if (!CanGoNextPair())
        {
            return;
        }

        Advance();
    }

    private void Advance()
    {
        // Moves to the next row. From the last row it goes to the tally only when every pair is
        // judged; otherwise it stays. Example: with 10 rows at index 9 and one pair still unvoted,
        // nothing changes.
        if (CurrentPairIndex < Rows.Count - 1)
        {
            CurrentPairIndex += 1;
            return;
        }

        if (Tally.Unjudged == 0)
        {
            IsOnTally = true;
        }
    }

    private bool CanGoPreviousPair()
        => IsComparing && (IsOnTally || CurrentPairIndex > 0);

    private bool CanGoNextPair()
    {
        if (!IsPairViewShown)
        {
            return false;
        }

        // Forward is always allowed before the last row; on the last row it needs every pair
        // judged, matching Advance.
        if (CurrentPairIndex < Rows.Count - 1)
        {
            return true;
        }

        return Tally.Unjudged == 0;
    }

    /// <summary>One more attempt at every cell that never came back — offered only when no picture
    /// arrived at all. Prompts and sides stay, so an answer lands on the pair it belongs to.</summary>
    [RelayCommand(CanExecute = nameof(CanTryAgain))]
    private void TryAgain()
    {
        if (!CanTryAgain())
        {
            return;
        }

        CompareDetail = null;

        // CanTryAgain requires every picture to be unavailable, so this collects every cell,
        // keeping each prompt index and epoch.
        var stuck = Rows
            .SelectMany(r => r.Cells)
            .Where(c => c.IsUnavailable)
            .Select(c => new CompareSample(c.PromptIndex, c.Epoch))
            .ToArray();

        Ask(stuck);
    }

    private bool CanTryAgain() => IsComparing && AllPicturesUnavailable && !IsSampleInFlight;

    /// <summary>One more attempt at one cell; the answer lands on the cell it was asked from.</summary>
    [RelayCommand]
    private void AskAgain(CompareCellViewModel? cell)
    {
        // Ignored while another set is in flight, so only one request set runs at a time.
        if (cell is null || IsSampleInFlight || !IsComparing)
            return;

        CompareDetail = null;
        Ask([new CompareSample(cell.PromptIndex, cell.Epoch)]);
    }

    /// <summary>
    /// Frees the GPU by cancelling samples already in use. The workflow answers by ending the samples,
    /// so every pending cell settles to "unavailable".
    /// </summary>
    [RelayCommand]
    private void StopSample()
    {
        // Only raises the event; IsSampleInFlight stays set until the workflow calls EndSamples.
        CompareCancelRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Same worker-safety story whenever compare closes — the next scene must not wait on a
    /// picture nobody is comparing any more.</summary>
    private void CancelSamplesInFlight()
    {
        // Raises the cancel event only when a set is running, so closing an idle compare raises
        // nothing.
        if (IsSampleInFlight)
        {
            CompareCancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Finish compare with the tally's recommended version; <see cref="CloseWith"/> announces it,
    /// noting whether any vote was cast.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CompareCanFinish))]
    private void FinishCompare()
    {
        if (!CompareCanFinish)
        {
            return;
        }

        // The version comes from the tally's recommendation. ownerPicked is true once at least one
        // vote was cast, so finishing with no votes still chooses a version.
        var tally = Tally;
        CloseWith(tally.Recommended, tally.Voted > 0);
    }

    [RelayCommand(CanExecute = nameof(CanShowCell))]
    private void ShowCell(CompareCellViewModel? cell)
    {
        if (!CanShowCell(cell))
        {
            return;
        }

        // CanShowCell has confirmed both the viewer and the cell, so neither is null here.
        _viewer!.Show(cell!.ImagePath, cell.Caption);
    }

    [RelayCommand(CanExecute = nameof(CanShowFirstSceneFullSize))]
    private void ShowFirstSceneFullSize()
    {
        if (CanShowFirstSceneFullSize())
        {
            _viewer!.Show(FirstScenePath, FirstSceneCaption);
        }
    }

    /// <summary>
    /// The file must exist when this is asked; a picture removed after it was shown disables the
    /// command at the next re-signal.
    /// </summary>
    private bool CanShowCell(CompareCellViewModel? cell)
        => _viewer is not null && cell is not null && cell.IsShown && Exists(cell.ImagePath);

    private bool CanShowFirstSceneFullSize()
        => _viewer is not null && FirstSceneFrameShown && Exists(FirstScenePath);

    private static bool Exists(string? path)
        => !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    /// <summary>
    /// Builds the version columns (Most recent, then Earlier when two were kept) and one row per locked
    /// prompt. Rows already holding the locked prompts are kept as they are; new rows get their sides
    /// assigned.
    /// </summary>
    public void PrepareComparisonRows()
    {
        // Without candidates there is nothing to compare; existing columns and rows are left as
        // they were.
        if (Candidates.Count == 0)
        {
            return;
        }

        // The most recent column always comes first and is the one marked recommended; the Earlier
        // column exists only when two checkpoints were kept.
        var columns = new List<CompareEpochColumnViewModel>(Candidates.Count >= 2 ? 2 : 1);
        if (Candidates.Count >= 2)
        {
            columns.Add(new CompareEpochColumnViewModel(
                CompareEpoch.MostRecent,
                Candidates[^1],
                "Most recent saved version",
                isRecommended: true));
            columns.Add(new CompareEpochColumnViewModel(
                CompareEpoch.Earlier,
                Candidates[^2],
                "Earlier saved version",
                isRecommended: false));
        }
        else
        {
            columns.Add(new CompareEpochColumnViewModel(
                CompareEpoch.MostRecent,
                Candidates[0],
                "Most recent saved version",
                isRecommended: true));
        }

        // Columns are replaced only when their count or checkpoint paths change, so repeated calls
        // keep the same instances.
        if (EpochColumns.Count != columns.Count
            || !EpochColumns.Select(c => c.CheckpointPath).SequenceEqual(columns.Select(c => c.CheckpointPath)))
        {
            EpochColumns = columns;
        }

        // Rows whose prompts already match the locked list, in order, are kept with their votes,
        // pictures and sides.
        if (Rows.Count == ComparePrompts.Count
            && Rows.Select(r => r.Prompt).SequenceEqual(ComparePrompts.Locked))
        {
            return;
        }

        var rows = new List<CompareRowViewModel>(ComparePrompts.Count);
        for (var i = 0; i < ComparePrompts.Count; i++)
        {
            rows.Add(new CompareRowViewModel(i, ComparePrompts.Locked[i]));
        }

        // Each cell gets the shared show and ask-again commands and the reduced-motion flag before
        // the rows are published.
        foreach (var cell in rows.SelectMany(r => r.Cells))
        {
            cell.Attach(ShowCellCommand, AskAgainCommand, ReducedMotion);
        }

        foreach (var row in rows)
        {
            row.PropertyChanged += OnRowChanged;
        }

        // Rows is set before AssignSides, so the shuffle walks the new rows.
        Rows = rows;
        AssignSides();
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a vote, a judgeability change or a skip can move the tally, so only these re-raise
        // the wizard state.
        if (e.PropertyName is nameof(CompareRowViewModel.Vote)
            or nameof(CompareRowViewModel.IsJudgeable)
            or nameof(CompareRowViewModel.IsSkipped))
        {
            RaiseWizardState();
        }
    }

    private void AssignSides()
    {
        // One seed is drawn per shuffle, and each row then gets its own coin flip from a generator
        // built on that seed. A fixed constructor seed therefore reproduces the same layout.
        _sideSeed = _sides.Next();
        var sideRandom = new Random(_sideSeed);
        foreach (var row in Rows)
        {
            row.AssignSides(sideRandom.Next(2) == 0);
        }
    }

    /// <summary>Paint one already-named cell when its request finishes later — never re-ask,
    /// re-prompt, or re-vote from here. Rows are prepared first if there are none yet.</summary>
    public void BindMatrixCell(int promptIndex, CompareEpoch epoch, string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        // A picture can arrive before compare was ever opened, so rows are built first when none
        // exist.
        if (Rows.Count == 0)
        {
            PrepareComparisonRows();
        }

        // A prompt index or epoch with no matching cell is ignored. Unlike ShowSample, this does
        // not count toward _samplesShown, which is why Outcome reads the cells when nothing was
        // asked.
        Cell(new CompareSample(promptIndex, epoch))?.Show(imagePath);
        AfterSample();
    }

    /// <summary>
    /// Null when no column holds that epoch, for example Earlier when only one checkpoint was kept.
    /// </summary>
    public string? CheckpointFor(CompareEpoch epoch)
        => EpochColumn(epoch)?.CheckpointPath;

    private CompareEpochColumnViewModel? EpochColumn(CompareEpoch epoch)
        => EpochColumns.FirstOrDefault(c => c.Epoch == epoch);

    /// <summary>
    /// Ask for these samples — each one a prompt against one kept version. The work is delegated
    /// through <see cref="SamplesRequested"/>.
    /// </summary>
    private void Ask(CompareSample[] samples)
    {
        // Cells are queued before the event, and IsSampleInFlight is set before it too, so a
        // handler that answers at once finds the cells waiting and the set marked as running.
        foreach (var sample in samples)
        {
            Cell(sample)?.Queue();
        }

        _samplesAsked += samples.Length;
        IsSampleInFlight = true;
        SamplesRequested?.Invoke(this, new CompareRequestEventArgs(samples));
    }

    /// <summary>
    /// Looks rows up by their own prompt index, not by list position; an unknown index gives null.
    /// </summary>
    private CompareCellViewModel? Cell(CompareSample sample)
        => Rows.FirstOrDefault(r => r.Index == sample.PromptIndex)?.Cell(sample.Epoch);

    /// <summary>
    /// A sample has started for this cell; the sample set counts as in flight.
    /// </summary>
    public void BeginSample(CompareSample sample)
    {
        // Marks the set as running even when no cell matches the sample.
        IsSampleInFlight = true;
        Cell(sample)?.Begin();
    }

    /// <summary>One answer landed for a cell.</summary>
    public void ShowSample(CompareSample sample, string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        Cell(sample)?.Show(imagePath);
        // Counted even when no cell matched, so Outcome follows the workflow's answers rather than
        // the cells.
        _samplesShown += 1;
        AfterSample();
    }

    /// <summary>This time the scene did not come — the cell waits for a retry of its own, and the
    /// cause is kept in <see cref="CompareDetail"/>.</summary>
    public void SampleUnavailable(CompareSample sample, string? detail = null)
    {
        Cell(sample)?.Unavailable();
        // Keeps only the latest cause: a later unavailable sample with no detail clears it to
        // null.
        CompareDetail = Trim(detail);
        AfterSample();
    }

    /// <summary>The sample set finished — either all in, or the attempt ran out of time.</summary>
    public void EndSamples()
    {
        // Abandon is called on every cell, not only on the waiting ones, before the set is marked
        // finished.
        foreach (var cell in Rows.SelectMany(r => r.Cells))
        {
            cell.Abandon();
        }

        IsSampleInFlight = false;
        AfterSample();
    }

    private void AfterSample()
    {
        RaiseWizardState();
    }

    /// <summary>
    /// What happened, for the announcement the panel speaks once <see cref="EndSamples"/> settles the
    /// cells. Derived from the Asked/Shown counters that <see cref="Ask"/> and
    /// <see cref="ShowSample"/> keep; without any asked samples it reads the cells themselves.
    /// </summary>
    public CompareOutcome Outcome =>
        _samplesAsked > 0
            ? (_samplesShown == _samplesAsked
                ? (PrefilledMatrixUnavailableCount() > 0 ? CompareOutcome.SomeUnavailable : CompareOutcome.AllShown)
                : (_samplesShown == 0 ? CompareOutcome.NoneShown : CompareOutcome.SomeUnavailable))
            : (PrefilledMatrixUnavailableCount() == 0
                ? CompareOutcome.AllShown
                : (PrefilledMatrixShownCount() == 0 ? CompareOutcome.NoneShown : CompareOutcome.SomeUnavailable));

    /// <summary>
    /// Used by Outcome. If samples were asked and all landed, an unavailable cell left from before
    /// still gives SomeUnavailable. If samples were asked and none landed, the result is NoneShown.
    /// With nothing asked, Outcome reads these two counts from the cells directly.
    /// </summary>
    private int PrefilledMatrixShownCount() => Rows.SelectMany(r => r.Cells).Count(c => c.IsShown);

    private int PrefilledMatrixUnavailableCount() => Rows.SelectMany(r => r.Cells).Count(c => c.IsUnavailable);

    /// <summary>
    /// Closes compare with a chosen version: samples in flight are cancelled, the first shown picture
    /// of the chosen version takes the frame, the tick returns as it was before compare, and
    /// <see cref="VersionChosen"/> announces the version.
    /// </summary>
    private void CloseWith(CompareEpoch epoch, bool ownerPicked)
    {
        // Cancel is requested before IsSampleInFlight is cleared, because the cancel event is
        // raised only while the flag is set.
        CancelSamplesInFlight();
        IsSampleInFlight = false;
        _compareClosed = true;
        IsComparing = false;
        IsOnTally = false;
        // Falls back to the most recent column when the recommended epoch has no column, and to
        // null when there are no columns at all.
        var chosen = EpochColumn(epoch) ?? EpochColumn(CompareEpoch.MostRecent);
        string? path = null;
        if (chosen is not null)
        {
            // The first row in prompt order with a shown picture for the chosen version supplies
            // the frame; with none, the earlier first scene stays.
            path = Rows
                .Select(r => r.Cell(chosen.Epoch))
                .FirstOrDefault(c => c?.IsShown == true)?.ImagePath;
        }
        if (!string.IsNullOrEmpty(path))
        {
            FirstScenePath = path;
        }
        // Restores the tick held at OpenCompare unless the likeness was retired meanwhile.
        FirstSceneTickLit = _tickWasLitBeforeCompare && !_likenessRetired;
        VersionInUseLine = chosen is null ? null : CompareCopy.ScenesWillUse(chosen.IsRecommended);
        RaiseCompareCommandStates();
        if (chosen is not null)
        {
            // Raised last, after all state has settled, and only when a version was actually
            // found.
            VersionChosen?.Invoke(this, new CompareChoiceEventArgs(chosen.CheckpointPath, chosen.IsRecommended, ownerPicked));
        }
    }

    private void RaiseCompareAvailability()
    {
        // CompareAvailable and its command are always raised together, so the binding and the
        // button agree.
        OnPropertyChanged(nameof(CompareAvailable));
        OpenCompareCommand.NotifyCanExecuteChanged();
    }

    private void RaiseCompareCommandStates()
    {
        OpenCompareCommand.NotifyCanExecuteChanged();
        ShowFirstSceneFullSizeCommand.NotifyCanExecuteChanged();
        RaiseWizardState();
    }

    /// <summary>
    /// The wizard's derived state re-read at one boundary: an answer landed, the samples ran out, or
    /// the screen moved. Everything is recomputed from the cells, so nothing can disagree across its
    /// seams, and every command's availability is re-signalled.
    /// </summary>
    private void RaiseWizardState()
    {
        // Raises every tally and walk property in one pass, then RaiseWalkFooter updates the
        // footer. Last comes each wizard command's availability.
        OnPropertyChanged(nameof(Tally));
        OnPropertyChanged(nameof(TallyLine));
        OnPropertyChanged(nameof(TallyBarsName));
        OnPropertyChanged(nameof(TallyMostRecent));
        OnPropertyChanged(nameof(TallyEarlier));
        OnPropertyChanged(nameof(TallyNeither));
        OnPropertyChanged(nameof(TallyMostRecentPercent));
        OnPropertyChanged(nameof(TallyEarlierPercent));
        OnPropertyChanged(nameof(TallyNeitherPercent));
        OnPropertyChanged(nameof(TallySkippedLine));
        OnPropertyChanged(nameof(RecommendationLine));
        OnPropertyChanged(nameof(PhotographAdviceLine));
        OnPropertyChanged(nameof(ShowsPhotographAdvice));
        OnPropertyChanged(nameof(AllPicturesUnavailable));
        OnPropertyChanged(nameof(NothingToJudge));
        OnPropertyChanged(nameof(ShowsNothingToJudgeLine));
        OnPropertyChanged(nameof(IsPairViewShown));
        OnPropertyChanged(nameof(ShowsPairNavigation));
        OnPropertyChanged(nameof(ShowsPairNext));
        OnPropertyChanged(nameof(PairProgressLine));
        OnPropertyChanged(nameof(CompareCanFinish));
        OnPropertyChanged(nameof(CompareBlockedReason));
        RaiseWalkFooter();
        VoteLeftCommand.NotifyCanExecuteChanged();
        VoteRightCommand.NotifyCanExecuteChanged();
        VoteNeitherCommand.NotifyCanExecuteChanged();
        PreviousPairCommand.NotifyCanExecuteChanged();
        NextPairCommand.NotifyCanExecuteChanged();
        TryAgainCommand.NotifyCanExecuteChanged();
        FinishCompareCommand.NotifyCanExecuteChanged();
        ShowCellCommand.NotifyCanExecuteChanged();
    }
}
