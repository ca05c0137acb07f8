/*
 * Describes one choice in the photograph filter and decides which tiles it keeps. An option asks
 * exactly one question (a framing, a facing or a failed quality check) or none, in which case it
 * keeps everything. Matches on a tile sends check options through Misses against the tile's
 * evaluation and sends every other option through the framing-and-facing overload. Count is set
 * from outside and only feeds the printed Text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// One answer a filter can make: the framing it keeps, the facing it
/// keeps, or a quality check answered “no”. An option that asks none
/// of these is <see cref="IsEverything"/>, which clears the filter — it
/// always answers yes.
/// </summary>
public sealed partial class NewLikenessFilterOption : ObservableObject
{
    public NewLikenessFilterOption(string label, Framing framing)
    {
        ArgumentException.ThrowIfNullOrEmpty(label);

        Label = label;
        Framing = framing;
    }

    public NewLikenessFilterOption(string label, string facing)
    {
        ArgumentException.ThrowIfNullOrEmpty(label);
        ArgumentException.ThrowIfNullOrEmpty(facing);

        Label = label;
        Facing = facing;
    }

    public NewLikenessFilterOption(string label)
    {
        ArgumentException.ThrowIfNullOrEmpty(label);

        Label = label;
    }

    /// <summary>
    /// The discarded bool only gives this constructor a signature distinct from the public (label,
    /// facing) one, which also takes two strings; ForCheck is the way to reach it.
    /// </summary>
    private NewLikenessFilterOption(string label, string checkKey, bool _)
    {
        ArgumentException.ThrowIfNullOrEmpty(label);
        ArgumentException.ThrowIfNullOrEmpty(checkKey);

        Label = label;
        CheckKey = checkKey;
    }

    /// <summary>
    /// Keeps the photographs whose <c>checkKey</c> criterion came back
    /// written-and-applicable but short of its ideal.
    /// </summary>
    public static NewLikenessFilterOption ForCheck(string label, string checkKey)
    {
        return new NewLikenessFilterOption(label, checkKey, true);
    }

    /// <summary>
    /// Which quality check the option keeps photographs missing the
    /// ideal on, or <see langword="null"/> when it asks no check.
    /// </summary>
    public string? CheckKey { get; }

    /// <summary>
    /// Whether <paramref name="evaluation"/> marks criterion
    /// <paramref name="checkKey"/> as written-and-applicable but short
    /// of its ideal.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="evaluation"/> is <see langword="null"/>.</exception>
    public static bool Misses(ImageEvaluation evaluation, string checkKey)
    {
        ArgumentNullException.ThrowIfNull(evaluation);

        // Only the first criterion whose key matches, compared ordinally, decides the answer. A
        // key the evaluation never lists yields false, so a check that was not evaluated hides the
        // photograph rather than keeping it.
        foreach (Criterion criterion in evaluation.Criteria)
        {
            if (string.Equals(criterion.Key, checkKey, StringComparison.Ordinal))
            {
                // An inapplicable criterion never counts as a miss, even when it falls short of
                // the ideal.
                return criterion.Applicable && !criterion.MeetsIdeal;
            }
        }

        return false;
    }

    /// <summary>The answer's name.</summary>
    public string Label { get; }

    /// <summary>The framing it keeps, or <see langword="null"/> when the framing is not the question.</summary>
    public Framing? Framing { get; }

    /// <summary>The facing it keeps, or <see langword="null"/> when the facing is not the question.</summary>
    public string? Facing { get; }

    /// <summary>
    /// This option keeps every photograph — the filter asks nothing, so
    /// choosing it clears the filter.
    /// </summary>
    public bool IsEverything => Framing == null && Facing == null && CheckKey == null;

    /// <summary>
    /// How many photographs the panes are filed along this question —
    /// what is printed after the answer's name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text))]
    public partial int Count { get; set; }

    /// <summary>
    /// The answer and its tally, in one piece of text: “Right 2”.
    /// </summary>
    public string Text => System.FormattableString.Invariant($"{Label} {Count}");

    /// <summary>Whether the photograph shown in <paramref name="tile"/> belongs in this question.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="tile"/> is <see langword="null"/>.</exception>
    public bool Matches(NewLikenessTileViewModel tile)
    {
        ArgumentNullException.ThrowIfNull(tile);

        if (CheckKey != null)
        {
            // IsMissing is tested first, so a missing tile's evaluation is never read and a
            // missing tile never matches a check option.
            return !tile.IsMissing && Misses(tile.Image.Evaluation, CheckKey);
        }

        return Matches(tile.Framing, tile.Facing);
    }

    /// <summary>
    /// Whether a photograph filed under this framing and facing belongs
    /// in this question. An option with a
    /// <see cref="Framing"/> asks only about where the head sits, an
    /// option with a <see cref="Facing"/> only about where it points,
    /// and an option with neither — <see cref="IsEverything"/> — always
    /// answers yes.
    /// </summary>
    public bool Matches(Framing framing, string? facing)
    {
        // A check option always answers no here, so it never matches by framing or facing. A null
        // Framing or Facing skips that half of the test. For example, an option with Facing
        // "Right" keeps a tile under any framing whose facing is "Right", but not one whose facing
        // is null.
        return CheckKey is null &&
            (Framing is not { } wanted || framing == wanted) &&
            (Facing is not { } turned || string.Equals(facing, turned, StringComparison.Ordinal));
    }
}
