/*
 * Immutable records that carry what the sorting screens display: cards with a standing, score and
 * reason, shot and facing corrections, framing examples, and the headed lines of the evaluation
 * page. Score and reason arrive as finished strings, so these records only hold them. Cards and
 * lines each turn their enum into one bool per value, so a view can show or style parts by binding
 * to a flag instead of comparing enums.
 */
using System.Collections.Generic;

namespace DradeDor.Controls;

/// <summary>The text of one note, for display.</summary>
public sealed record PhotographNote(string Text);

/// <summary>One trait found in a photograph, for display.</summary>
public sealed record PhotographTrait(string Text);

/// <summary>
/// A correction of a photograph's shot and facing: the values to choose from,
/// and the chosen ones.
/// </summary>
public sealed record PhotographCorrection(
    IReadOnlyList<PhotographTrait> Shots,
    IReadOnlyList<PhotographTrait> Facings,
    PhotographTrait Shot,
    PhotographTrait Facing);

/// <summary>The standing of a photograph in the stockpile.</summary>
public enum PhotographStanding
{
    /// <summary>
    /// Each standing matches one flag on PhotographCard; a new standing would need its own flag
    /// there, or none of a card's flags would be true.
    /// </summary>
    Trains,
    SetAside,
    Refused,
}

/// <summary>A framing example, with its shape and whether it is the one of this photograph.</summary>
public sealed record PhotographFramingExample(
    string Text,
    PhotographFramingShape Shape,
    bool IsThisPhotograph);

/// <summary>
/// One card of the stockpile: its standing, heading, score, reason, what to do next,
/// and, where there is one, the file name of its picture.
/// </summary>
public sealed record PhotographCard(
    PhotographStanding Standing,
    string Heading,
    string Score,
    string Why,
    string Ask,
    string FileName = null)
{
    /// <summary>
    /// The flags are worked out from Standing on every read, so exactly one is true for any defined
    /// standing.
    /// </summary>
    public bool Trains => Standing == PhotographStanding.Trains;
    public bool IsSetAside => Standing == PhotographStanding.SetAside;
    public bool Refused => Standing == PhotographStanding.Refused;
}

/// <summary>How a line of the evaluation page is shown.</summary>
public enum PhotographTone
{
    /// <summary>
    /// Plain is PhotographLine's default tone, so a line built from text alone shows plain.
    /// </summary>
    Plain,
    Advice,
    Quiet,
}

/// <summary>One line of the evaluation page.</summary>
public sealed record PhotographLine(string Text, PhotographTone Tone = PhotographTone.Plain)
{
    /// <summary>
    /// Exactly one flag is true for each defined tone, like the card flags.
    /// </summary>
    public bool IsPlain => Tone == PhotographTone.Plain;
    public bool IsAdvice => Tone == PhotographTone.Advice;
    public bool IsQuiet => Tone == PhotographTone.Quiet;
}

/// <summary>A card of the evaluation page — its heading and the lines under it.</summary>
public sealed record PhotographTipCard(string Heading, IReadOnlyList<PhotographLine> Lines);
