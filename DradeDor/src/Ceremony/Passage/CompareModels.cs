/*
 * The compare step's pieces: the two versions a row sets side by side (MostRecent is the newest
 * kept checkpoint, Earlier the one before), the locked prompts each row renders, a picture cell,
 * a row of two cells with the owner's vote, a version's column, and the tally over the rows.
 * A row is judgeable once both its pictures are shown; a row that cannot be judged and waits for
 * nothing is skipped.
 */
using System.Windows.Input;
using Calletec.Core.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Ceremony.Passage;

/// <summary>Which kept version a compare picture comes from; the value is the column's index.</summary>
public enum CompareEpoch
{
    MostRecent,
    Earlier,
}

/// <summary>The platinum marks the crown stands with.</summary>
[Flags]
public enum CrownPlatinum
{
    None = 0,
    Horizon = 1,
    Engraved = 2,
    FirstScene = 4,
}

/// <summary>The locked prompts of the compare: the standard comparison scenes, by their index.</summary>
public static class ComparePrompts
{
    public static IReadOnlyList<string> Locked => EpochCompareScenes.All;

    public static int Count => Locked.Count;

    public static string At(int index) => EpochCompareScenes.Scene(index);
}

/// <summary>One picture of a compare row: queued, being made, shown or unavailable.</summary>
public sealed partial class CompareCellViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWaiting))]
    private bool _isQueued;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWaiting))]
    private bool _isRendering;

    [ObservableProperty]
    private string? _imagePath;

    [ObservableProperty]
    private bool _isShown;

    [ObservableProperty]
    private bool _isUnavailable;

    public CompareCellViewModel(int promptIndex, CompareEpoch epoch, string caption)
    {
        PromptIndex = promptIndex;
        Epoch = epoch;
        Caption = caption;
    }

    public int PromptIndex { get; }

    public CompareEpoch Epoch { get; }

    public string Caption { get; }

    public bool IsWaiting => IsQueued || IsRendering;

    public ICommand? ShowCommand { get; private set; }

    public ICommand? AskAgainCommand { get; private set; }

    public bool ReducedMotion { get; private set; }

    public void Attach(ICommand show, ICommand askAgain, bool reducedMotion)
    {
        ShowCommand = show;
        AskAgainCommand = askAgain;
        ReducedMotion = reducedMotion;
    }

    public void Queue()
    {
        IsUnavailable = false;
        IsRendering = false;
        IsQueued = !IsShown;
    }

    public void Begin()
    {
        IsQueued = false;
        IsRendering = true;
    }

    public void Show(string imagePath)
    {
        ImagePath = imagePath;
        IsQueued = false;
        IsRendering = false;
        IsUnavailable = false;
        IsShown = true;
    }

    public void Unavailable()
    {
        IsQueued = false;
        IsRendering = false;
        if (!IsShown)
        {
            IsUnavailable = true;
        }
    }

    /// <summary>A picture still waiting when its set ends will not come.</summary>
    public void Abandon()
    {
        if (IsWaiting)
        {
            Unavailable();
        }
    }
}

/// <summary>One locked prompt's pair: a cell per version, shown on a shuffled side, and the vote.</summary>
public sealed partial class CompareRowViewModel : ObservableObject
{
    private readonly CompareCellViewModel _mostRecent;
    private readonly CompareCellViewModel _earlier;
    private bool _mostRecentOnLeft = true;
    private CompareEpoch? _vote;
    private bool _neither;

    public CompareRowViewModel(int index, string prompt)
    {
        Index = index;
        Prompt = prompt;
        _mostRecent = new CompareCellViewModel(index, CompareEpoch.MostRecent, CompareCopy.VersionLabel(CompareEpoch.MostRecent));
        _earlier = new CompareCellViewModel(index, CompareEpoch.Earlier, CompareCopy.VersionLabel(CompareEpoch.Earlier));
        Cells = [_mostRecent, _earlier];
        foreach (var cell in Cells)
        {
            cell.PropertyChanged += OnCellChanged;
        }
    }

    public int Index { get; }

    public string Prompt { get; }

    public string Label => CompareCopy.PromptLabel(Index);

    public IReadOnlyList<CompareCellViewModel> Cells { get; }

    public CompareCellViewModel? Cell(CompareEpoch epoch) => epoch == CompareEpoch.MostRecent ? _mostRecent : _earlier;

    public CompareCellViewModel Left => _mostRecentOnLeft ? _mostRecent : _earlier;

    public CompareCellViewModel Right => _mostRecentOnLeft ? _earlier : _mostRecent;

    /// <summary>The version voted for; null when none was, or when neither was.</summary>
    public CompareEpoch? Vote
    {
        get => _vote;
        private set => SetProperty(ref _vote, value);
    }

    public bool IsNeither
    {
        get => _neither;
        private set => SetProperty(ref _neither, value);
    }

    public bool IsVoted => Vote is not null || IsNeither;

    public bool LeftChosen => Vote is { } vote && vote == Left.Epoch;

    public bool RightChosen => Vote is { } vote && vote == Right.Epoch;

    public bool NeitherChosen => IsNeither;

    public bool IsJudgeable => Cells.All(c => c.IsShown);

    public bool IsWaiting => Cells.Any(c => c.IsWaiting);

    /// <summary>A pair that can no longer be judged: a picture is missing and none is being made.</summary>
    public bool IsSkipped => !IsJudgeable && !IsWaiting;

    public void SetVote(CompareEpoch epoch)
    {
        IsNeither = false;
        Vote = epoch;
        RaiseChoice();
    }

    public void SetNeither()
    {
        Vote = null;
        IsNeither = true;
        RaiseChoice();
    }

    public void ClearVote()
    {
        Vote = null;
        IsNeither = false;
        RaiseChoice();
    }

    public void AssignSides(bool mostRecentOnLeft)
    {
        _mostRecentOnLeft = mostRecentOnLeft;
        OnPropertyChanged(nameof(Left));
        OnPropertyChanged(nameof(Right));
        RaiseChoice();
    }

    private void RaiseChoice()
    {
        OnPropertyChanged(nameof(IsVoted));
        OnPropertyChanged(nameof(LeftChosen));
        OnPropertyChanged(nameof(RightChosen));
        OnPropertyChanged(nameof(NeitherChosen));
    }

    private void OnCellChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsJudgeable));
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(IsSkipped));
    }
}

/// <summary>One kept version in the compare, with the checkpoint it names.</summary>
public sealed class CompareEpochColumnViewModel(CompareEpoch epoch, string checkpointPath, string label, bool isRecommended)
{
    public CompareEpoch Epoch { get; } = epoch;

    public string CheckpointPath { get; } = checkpointPath;

    public string Label { get; } = label;

    public bool IsRecommended { get; } = isRecommended;
}

/// <summary>
/// The votes over the rows. Judged counts the voted rows; Unjudged the rows still open to a vote,
/// with rows whose pictures are still being made counted while a set is in flight; Skipped the
/// rows that can no longer be judged. The earlier version is recommended only when it won more
/// votes than the most recent one.
/// </summary>
public readonly record struct CompareTally(int MostRecent, int Earlier, int Neither, int Unjudged, int Skipped)
{
    public int Voted => MostRecent + Earlier + Neither;

    public int Judged => Voted;

    public CompareEpoch Recommended => Earlier > MostRecent ? CompareEpoch.Earlier : CompareEpoch.MostRecent;

    public static CompareTally Of(IEnumerable<CompareRowViewModel> rows, bool sampleInFlight)
    {
        int mostRecent = 0, earlier = 0, neither = 0, unjudged = 0, skipped = 0;
        foreach (var row in rows)
        {
            if (row.IsNeither)
                neither++;
            else if (row.Vote == CompareEpoch.MostRecent)
                mostRecent++;
            else if (row.Vote == CompareEpoch.Earlier)
                earlier++;
            else if (row.IsJudgeable || (sampleInFlight && row.IsWaiting))
                unjudged++;
            else
                skipped++;
        }
        return new CompareTally(mostRecent, earlier, neither, unjudged, skipped);
    }
}

/// <summary>
/// How the crown's platinum points stack: the horizon gives way to the first scene, so the two
/// never stand together.
/// </summary>
public static class CrownStacking
{
    public static int Count(CrownPlatinum platinum) => System.Numerics.BitOperations.PopCount((uint)platinum);

    public static void Enforce(CrownPlatinum platinum)
        => System.Diagnostics.Debug.Assert(
            !platinum.HasFlag(CrownPlatinum.Horizon) || !platinum.HasFlag(CrownPlatinum.FirstScene),
            "The horizon and the first scene never stand together.");
}
