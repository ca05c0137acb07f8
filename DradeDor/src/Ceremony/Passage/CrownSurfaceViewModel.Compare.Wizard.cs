/*
 * Derives the walk's footer from the same rows and tally as the compare logic: the row dots,
 * position line, keys row and Keep tip. RaiseWalkFooter runs at the end of every RaiseWizardState.
 * It rebuilds the dots, picks one of the two cached keep tips, and raises notices only for values
 * that actually moved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Onboarding;

namespace DradeDor.Ceremony.Passage;

/// <summary>
/// The walk's framing while it runs: the row dots (judged, current), the position line, the keys
/// row, the back tip, and the Keep button's label and tip.
/// </summary>
public partial class CrownSurfaceViewModel
{
    public SetupTip BackTip { get; } =
        new("Back", ["The pair before, or from your choice back to the last pair."], null);

    /// <summary>“Keep this choice” names the version you will keep — not a generic bottom-bar action.</summary>
    public string KeepLabel => CompareCopy.KeepLabel(Tally);

    public IReadOnlyList<RunPairDot> PairDots => _pairDots;

    /// <summary>
    /// The position hides once compare can finish, so the tally or a nothing-to-judge state shows
    /// no dots.
    /// </summary>
    public bool ShowsPairPosition => IsPairViewShown && !CompareCanFinish && Rows.Count > 0;

    /// <summary>Position of the open pair, counted from one.</summary>
    public string PairPositionLine
        => ShowsPairPosition ? CompareCopy.PairPosition(CurrentPairIndex + 1, Rows.Count) : string.Empty;

    /// <summary>
    /// Keep copy for whichever version the tally recommends: Earlier when it leads, most recent
    /// otherwise.
    /// </summary>
    public SetupTip KeepTip => _keepTip;

    /// <summary>The keys appear while an answer can be given: judging a pair, not looking at the
    /// tally, where there is nothing to press.</summary>
    public bool ShowsKeys => CanVote();

    /// <summary>
    /// Any version other than Earlier is treated as the recommended one in the tip's sentence.
    /// </summary>
    private static SetupTip NewKeepTip(CompareEpoch kept)
        => new(CompareCopy.KeepLabelFor(kept), [CompareCopy.ScenesWillUse(kept != CompareEpoch.Earlier)], null);

    /// <summary>
    /// The walk's whole derived framing re-read from the answers: the row dots, the position line,
    /// the keys row, and the Keep button's label and tip.
    /// </summary>
    private void RaiseWalkFooter()
    {
        var dots = ReadPairDots();
        // The dots list is replaced only when an element differs, so unchanged walks raise no
        // PairDots notice.
        if (!dots.SequenceEqual(_pairDots))
        {
            _pairDots = dots;
            OnPropertyChanged(nameof(PairDots));
        }

        OnPropertyChanged(nameof(ShowsPairPosition));
        OnPropertyChanged(nameof(PairPositionLine));
        OnPropertyChanged(nameof(ShowsKeys));
        // Earlier only when the tally recommends it; in every other case the most recent tip is
        // used.
        var keepTip = Tally.Recommended == CompareEpoch.Earlier ? KeepEarlierTip : KeepMostRecentTip;
        if (keepTip != _keepTip)
        {
            _keepTip = keepTip;
            OnPropertyChanged(nameof(KeepLabel));
            OnPropertyChanged(nameof(KeepTip));
        }
    }

    private List<RunPairDot> ReadPairDots()
    {
        // Empty whenever the position line is hidden.
        if (!ShowsPairPosition)
        {
            return [];
        }

        var dots = new List<RunPairDot>(Rows.Count);
        for (var i = 0; i < Rows.Count; i++)
        {
            // Judged follows the row's vote; Current marks the open pair's zero-based index.
            dots.Add(new RunPairDot(IsAnswered: Rows[i].IsVoted, IsCurrent: i == CurrentPairIndex));
        }

        return dots;
    }
}
