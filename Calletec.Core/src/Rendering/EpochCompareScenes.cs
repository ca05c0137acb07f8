/*
 * Holds ten fixed scene subjects and maps a standard index, 0 to 9, to a scene, a display label
 * and a filename stem through three position-aligned lists. Each index lookup checks bounds
 * against the list it reads, so it throws ArgumentOutOfRangeException outside 0 to 9. Both Compose
 * overloads pass the chosen or given scene, with the trigger and optional descriptor, to
 * RenderPrompt.Compose. The passport scene text matches FirstLightScenes.PortraitScene word for
 * word.
 */
using System.Collections.Generic;

namespace Calletec.Core.Rendering;

/// <summary>
/// The controlled comparison set: the same prompt composition every epoch
/// renders, so the comparison moves only the model. The descriptor is passed
/// separately from the scene.
/// </summary>
public static class EpochCompareScenes
{
    /// <summary>The scene subjects, index-addressable through the standard
    /// index. Centralised so a slug, a label and a scene can never disagree
    /// about which situation an index names.</summary>
    public const string PassportPhoto = "a passport photo, plain grey background, neutral expression, even light";
    /// <summary>
    /// A constant's position in All is its index, and Labels and Slugs are matched to All by
    /// position only, so a new scene must be inserted at the same position in all three lists, or
    /// labels and stems will name a different scene.
    /// </summary>
    public const string BeachApple = "at the beach eating an apple";
    public const string FormalPortrait = "a formal portrait in soft window light, looking at the camera";
    public const string SunlitGardenSmile = "smiling broadly in a sunlit garden";
    public const string DimLibrarySerious = "a serious look in a dim library, side light";
    public const string NavySuitPodium = "wearing a navy suit and tie at a podium";
    public const string ExtremeCloseUpNoon = "extreme close-up, three-quarter view, harsh noon sun";
    public const string RedRaincoatNeon = "wearing a bright red raincoat in heavy rain at night, neon reflections";
    public const string CliffLandscapeFullBody = "full-body standing on a windswept cliff, wide landscape behind";
    public const string CafeTableAlone = "alone at a cafe table with a coffee cup, empty chair opposite";

    /// <summary>The standard index, 0 to 9.</summary>
    public static string Scene(int index)
    {
        // Index -1 fails here, and index 10 fails on the next line, since All holds ten entries.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, All.Count);
        // Compose(index, ...) goes through this method, so the prompt it renders always uses the
        // same scene string this returns.
        return All[index];
    }

    /// <summary>The plain-words name under the render.</summary>
    public static string Label(int index)
    {
        // Bounds come from Labels rather than All, so a Labels list shorter than All would reject
        // indexes that Scene accepts.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Labels.Count);
        return Labels[index];
    }

    /// <summary>The render filename stem: the scene's subject, lowercased and
    /// hyphenated.</summary>
    public static string Slug(int index)
    {
        // For example, Slug(3) returns "sunlit-garden-smile", which matches Label(3), "Sunlit
        // garden smile", and Scene(3), the sunlit garden subject.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Slugs.Count);
        return Slugs[index];
    }

    /// <summary>
    /// Compose the comparison prompt for a standard scene, with an optional
    /// descriptor of the person.
    /// </summary>
    public static string? Compose(int index, string trigger, string? descriptor = null)
        => RenderPrompt.Compose(trigger, descriptor, Scene(index));

    /// <summary>An arbitrary scene, for the re-compare on a newly chosen set.</summary>
    public static string? Compose(string scene, string trigger, string? descriptor = null)
        => RenderPrompt.Compose(trigger, descriptor, scene);

    /// <summary>Display order: the standard index, 0 to 9.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        PassportPhoto, BeachApple, FormalPortrait, SunlitGardenSmile, DimLibrarySerious,
        NavySuitPodium, ExtremeCloseUpNoon, RedRaincoatNeon, CliffLandscapeFullBody, CafeTableAlone,
    ];

    /// <summary>
    /// Plain-words names. Aligned one-to-one with <see cref="All"/>.
    /// </summary>
    public static IReadOnlyList<string> Labels { get; } =
    [
        "Passport photo", "Beach apple", "Formal portrait", "Sunlit garden smile", "Dim library serious",
        "Navy suit podium", "Extreme close-up noon", "Red raincoat neon", "Cliff landscape full body", "Cafe table alone",
    ];

    /// <summary>Filename stems: the scene's own subject, hyphenated and
    /// lowercased. Aligned one-to-one with <see cref="All"/>.</summary>
    public static IReadOnlyList<string> Slugs { get; } =
    [
        "passport-photo", "beach-apple", "formal-portrait", "sunlit-garden-smile", "dim-library-serious",
        "navy-suit-podium", "extreme-close-up-noon", "red-raincoat-neon", "cliff-landscape-full-body", "cafe-table-alone",
    ];
}
