/*
 * The words and number a scene card shows for its identity score: the number only for a scored
 * frame with a finite score, the words for every verdict.
 */
using System.Globalization;
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes;

/// <summary>How a card reads out its identity score.</summary>
public static class IdentityScoreReadout
{
    /// <summary>What the identity figure is, for the help text beside it.</summary>
    public const string Advice = "How closely the face in this picture matches the likeness's photographs, from 0 to 1. It is a guide, not a verdict.";

    /// <summary>Whether a figure can be shown.</summary>
    public static bool IsShown(IdentityScoreVerdict? verdict, double? score) =>
        verdict == IdentityScoreVerdict.Scored && score is double value && double.IsFinite(value);

    /// <summary>The shown number, or empty.</summary>
    public static string Figure(IdentityScoreVerdict? verdict, double? score) =>
        IsShown(verdict, score) ? score!.Value.ToString("0.00", CultureInfo.CurrentCulture) : string.Empty;

    /// <summary>The words about the readout.</summary>
    public static string Phrase(IdentityScoreVerdict? verdict, double? score) => verdict switch
    {
        IdentityScoreVerdict.Scored when IsShown(verdict, score) => "Likeness match",
        IdentityScoreVerdict.NoFace => "No face found",
        IdentityScoreVerdict.Unavailable => "Not scored",
        _ => string.Empty,
    };
}
