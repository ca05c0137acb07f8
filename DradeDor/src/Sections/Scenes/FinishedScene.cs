/*
 * One finished scene as the finished-scene store keeps it: the picture's path and what was known
 * when it was made, so the gallery can show it again after a restart.
 */
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes;

/// <summary>A finished scene remembered across restarts.</summary>
public sealed record FinishedScene
{
    public string Path { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
    public bool IsFirstScene { get; init; }
    public string? LikenessDisplay { get; init; }
    public string? Subject { get; init; }
    public string? RunMadeOn { get; init; }
    public string? SceneText { get; init; }
    public string? ShapeName { get; init; }
    public string? SizeName { get; init; }
    public DateTimeOffset? RenderedAt { get; init; }
    public int? FaceCount { get; init; }
    public IdentityScoreVerdict? IdentityVerdict { get; init; }
    public double? IdentityScore { get; init; }
    public string? LikenessId { get; init; }

    /// <summary>The record of a picture on the shelf.</summary>
    public static FinishedScene Of(SceneImage image) => new()
    {
        Path = image.Path,
        Prompt = image.Prompt,
        IsFirstScene = image.IsFirstScene,
        LikenessDisplay = image.LikenessDisplay,
        Subject = image.Subject,
        RunMadeOn = image.RunMadeOn,
        SceneText = image.SceneText,
        ShapeName = image.ShapeName,
        SizeName = image.SizeName,
        RenderedAt = image.RenderedAt,
        FaceCount = image.FaceCount,
        IdentityVerdict = image.IdentityVerdict,
        IdentityScore = image.IdentityScore,
        LikenessId = image.LikenessId,
    };

    /// <summary>The picture for the shelf, with no look applied.</summary>
    public SceneImage ToImage() => new(
        Path, Prompt, IsFirstScene, LikenessDisplay, Subject, RunMadeOn, SceneText, ShapeName, SizeName,
        RenderedAt, FaceCount, Look: null, GradedPath: null, IdentityVerdict, IdentityScore, LikenessId);
}
