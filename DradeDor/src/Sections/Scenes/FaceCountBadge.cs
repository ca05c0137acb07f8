/*
 * The badge a scene card wears when the face check found no face, or more than one: the card's
 * own words for it and the advice behind it. A frame with one face, or one never checked, wears
 * none.
 */
using System.Globalization;

namespace DradeDor.Sections.Scenes;

/// <summary>The face-count badge of a scene card.</summary>
public static class FaceCountBadge
{
    /// <summary>Whether the badge shows: the count is known and is not one.</summary>
    public static bool IsShown(int? faceCount) => faceCount is { } count && count != 1;

    /// <summary>The badge's words.</summary>
    public static string Text(int? faceCount) => faceCount switch
    {
        0 => "No face",
        { } count when count > 1 => string.Create(CultureInfo.CurrentCulture, $"{count} faces"),
        _ => string.Empty,
    };

    /// <summary>What the badge means, for its tooltip and automation name.</summary>
    public static string Advice(int? faceCount) => faceCount switch
    {
        0 => "Calletec found no face in this picture.",
        { } count when count > 1 => "Calletec found more than one face in this picture. It may show the same person twice.",
        _ => string.Empty,
    };
}
