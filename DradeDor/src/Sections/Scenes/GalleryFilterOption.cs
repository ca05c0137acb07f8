/*
 * One choice of the gallery's "show" list: every finished scene, or one likeness's.
 */
namespace DradeDor.Sections.Scenes;

/// <summary>A choice of which finished scenes the gallery shows.</summary>
public sealed record GalleryFilterOption(string? LikenessName)
{
    /// <summary>Every finished scene.</summary>
    public static GalleryFilterOption All { get; } = new((string?)null);

    /// <summary>The scenes of the likeness shown under this name.</summary>
    public static GalleryFilterOption ForLikeness(string name) => new(name);

    /// <summary>Whether this choice shows everything.</summary>
    public bool IsAll => LikenessName is null;

    /// <summary>What the list shows for this choice.</summary>
    public string Label => LikenessName ?? "All likenesses";

    public override string ToString() => Label;
}
