/*
 * The compare step's words: the labels of prompts and versions, the walk's position lines, the
 * tally's lines and the Keep button's label, built from a tally.
 */
using System.Globalization;
using Calletec.Core.Rendering;

namespace DradeDor.Ceremony.Passage;

public static class CompareCopy
{
    public static string PromptLabel(int promptIndex)
        => promptIndex >= 0 && promptIndex < EpochCompareScenes.Labels.Count
            ? EpochCompareScenes.Label(promptIndex)
            : string.Create(CultureInfo.InvariantCulture, $"Scene {promptIndex + 1}");

    public static string VersionLabel(CompareEpoch epoch)
        => epoch == CompareEpoch.Earlier ? "Earlier saved version" : "Most recent saved version";

    /// <summary>The expression clause the first-scene prompt carries.</summary>
    public static string Clause(CompareExpression expression) => FirstLightExpressions.AsItCame;

    /// <summary>The folder stem of an expression's pictures.</summary>
    public static string Slug(CompareExpression expression) => "as-it-came";

    public static string PairProgress(int position, int count)
        => string.Create(CultureInfo.InvariantCulture, $"Pair {position} of {count}");

    public static string PairPosition(int position, int count) => PairProgress(position, count);

    public static string KeepLabelFor(CompareEpoch epoch)
        => epoch == CompareEpoch.Earlier ? "Keep the earlier version" : "Keep the most recent version";

    public static string KeepLabel(CompareTally tally) => KeepLabelFor(tally.Recommended);

    public static string ScenesWillUse(bool mostRecent)
        => mostRecent
            ? "Scenes will use the most recent saved version."
            : "Scenes will use the earlier saved version.";

    public static string TallyLine(CompareTally tally)
        => string.Create(CultureInfo.InvariantCulture,
            $"Most recent {tally.MostRecent}, earlier {tally.Earlier}, neither {tally.Neither}.");

    public static string TallyBarsName(CompareTally tally)
        => "Your choices: " + TallyLine(tally);

    public static string SkippedLine(CompareTally tally)
        => tally.Skipped == 0
            ? string.Empty
            : string.Create(CultureInfo.InvariantCulture,
                $"{tally.Skipped} {(tally.Skipped == 1 ? "pair" : "pairs")} could not be shown and {(tally.Skipped == 1 ? "was" : "were")} skipped.");

    public static string RecommendationLine(CompareTally tally)
        => tally.Voted == 0
            ? "With no choice made, the most recent version is kept."
            : tally.Recommended == CompareEpoch.Earlier
                ? "You preferred the earlier version."
                : "You preferred the most recent version.";

    /// <summary>Advice when neither version won the owner over; null otherwise.</summary>
    public static string? PhotographAdviceLine(CompareTally tally)
        => tally.Voted > 0 && tally.Neither * 2 > tally.Voted
            ? "Neither version looked right most of the time. More varied photographs may help the next training."
            : null;

    public static string ChoosingBlocked(int judged, int total)
        => string.Create(CultureInfo.InvariantCulture, $"{judged} of {total} pairs judged. Judge each pair to choose.");
}
