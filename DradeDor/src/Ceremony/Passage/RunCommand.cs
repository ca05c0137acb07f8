/*
 * Describes one run-titlebar button as an immutable record whose glyph is derived from its Kind
 * through a single switch, so a RunCommandKind without a glyph decision throws when its glyph is
 * read. SpokenHelp joins the tip's lines and quiet line into one hover string, skipping empty
 * parts. SameSet compares two command lists field by field so the header can skip republishing a
 * rebuilt list that matches the current one.
 */
using System.Windows.Input;
using DradeDor.Onboarding;

namespace DradeDor.Ceremony.Passage;

/// <summary>
/// One command on the run titlebar (capped by the
/// host, one authored order, a single <see cref="IsPrimary"/>): label, glyph
/// key, primary flag, and the tip shown on hover.
/// </summary>
/// <param name="Kind">Which button it is; <see cref="Glyph"/> reads from this.</param>
/// <param name="Label">How the owner reads the button.</param>
/// <param name="Command">What the press does.</param>
/// <param name="IsPrimary">The accent button of the set.</param>
/// <param name="Tip">Tip body when hovering the button.</param>
public sealed record RunCommand(
    RunCommandKind Kind,
    string Label,
    ICommand Command,
    bool IsPrimary,
    SetupTip? Tip)
{
    /// <summary>A quieter command — listed after the others among the next steps.</summary>
    public bool IsQuiet { get; init; }

    /// <summary>
    /// Which glyph the renderer draws. <see cref="RunCommandGlyph.None"/> is
    /// a deliberate, named absence (the word must stand alone — never a null
    /// icon); an explicit <see cref="ArgumentOutOfRangeException"/> guards
    /// every <see cref="RunCommandKind"/> no glyph decision names.
    /// </summary>
    public RunCommandGlyph Glyph => GlyphFor(Kind);

    /// <summary>
    /// The pure twin of <see cref="Glyph"/>, so the routing can be read
    /// without constructing a <see cref="RunCommand"/>.
    /// </summary>
    public static RunCommandGlyph GlyphFor(RunCommandKind kind) => kind switch
    {
        RunCommandKind.Pause => RunCommandGlyph.Pause,
        RunCommandKind.Stop => RunCommandGlyph.Stop,
        RunCommandKind.Resume => RunCommandGlyph.Resume,
        RunCommandKind.TrainAgain => RunCommandGlyph.None,
        RunCommandKind.StoppedRepair => RunCommandGlyph.None,
        RunCommandKind.Continue => RunCommandGlyph.None,
        RunCommandKind.FirstSceneRemedy => RunCommandGlyph.None,
        RunCommandKind.MakeAScene => RunCommandGlyph.None,
        RunCommandKind.ChooseTheVersion => RunCommandGlyph.None,
        _ => throw new ArgumentOutOfRangeException(
            nameof(kind), kind,
            "A run command no glyph decision names."),
    };

    /// <summary>True when the renderer draws the pause glyph.</summary>
    public bool DrawsPause => Glyph == RunCommandGlyph.Pause;

    /// <summary>True when the renderer draws the stop glyph.</summary>
    public bool DrawsStop => Glyph == RunCommandGlyph.Stop;

    /// <summary>True when the renderer draws the resume glyph.</summary>
    public bool DrawsResume => Glyph == RunCommandGlyph.Resume;

    /// <summary>
    /// The spoken text when hovering — the tip's lines and its quiet line;
    /// null without tip.
    /// </summary>
    public string? SpokenHelp => Tip is { Lines: var lines, Quiet: var quiet }
        ? string.Join(" ", lines.Append(quiet).Where(part => !string.IsNullOrEmpty(part)))
        : null;

    /// <summary>
    /// Same buttons in the same order — labels, primary flag, tip copy, and
    /// command bindings — for republish guards in the header.
    /// </summary>
    public static bool SameSet(
        IReadOnlyList<RunCommand> one,
        IReadOnlyList<RunCommand> other)
    {
        // Both lists must be non-null; the header always passes its current list, which starts as
        // an empty array.
        ArgumentNullException.ThrowIfNull(one);
        ArgumentNullException.ThrowIfNull(other);
        // Lists of different length can never be the same set, so the per-item walk is skipped.
        if (one.Count != other.Count)
            return false;
        // Order matters: the same buttons in another order count as a different set.
        for (var index = 0; index < one.Count; index++)
        {
            var left = one[index];
            var right = other[index];
            // Commands are compared by reference, so a rebuilt button bound to the same command
            // object matches while one bound to a new command does not; tips are compared by
            // heading, line sequence and quiet line, and a missing tip equals one with no heading,
            // no lines and no quiet line.
            if (!string.Equals(left.Label, right.Label, StringComparison.Ordinal)
                || left.IsPrimary != right.IsPrimary
                || left.IsQuiet != right.IsQuiet
                || left.Kind != right.Kind
                || !ReferenceEquals(left.Command, right.Command)
                || !Equals(left.Tip?.Heading, right.Tip?.Heading)
                || !(left.Tip?.Lines ?? []).SequenceEqual(right.Tip?.Lines ?? [])
                || !string.Equals(left.Tip?.Quiet, right.Tip?.Quiet, StringComparison.Ordinal))
                return false;
        }

        // Reached only when every position matched, including when both lists are empty.
        return true;
    }
}
