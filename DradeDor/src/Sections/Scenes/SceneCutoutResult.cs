/*
 * What the figure cutout answers for one picture, and what stops it on this machine.
 */
namespace DradeDor.Sections.Scenes;

/// <summary>The cutout of one picture.</summary>
/// <param name="SourcePath">The picture cut out.</param>
/// <param name="CutoutPath">Where the transparent copy is (or was to be) written.</param>
/// <param name="Ok">Whether the copy is on disk.</param>
/// <param name="FigureFound">Whether the script found a figure; <c>null</c> when it never said.</param>
/// <param name="Error">Why it failed, when it did.</param>
public sealed record SceneCutoutResult(string SourcePath, string CutoutPath, bool Ok, bool? FigureFound, string? Error);

/// <summary>What keeps the cutout from running here.</summary>
public enum SceneCutoutGap
{
    /// <summary>Nothing: a cutout can be made.</summary>
    None,
    /// <summary>The runtime or the cutout script is missing.</summary>
    Script,
    /// <summary>The cutout model is not downloaded.</summary>
    Model,
    /// <summary>No cutout is offered on this machine at all.</summary>
    Snug,
}
