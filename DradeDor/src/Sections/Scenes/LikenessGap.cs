/*
 * Why the Scenes screen has no likeness to render with.
 */
namespace DradeDor.Sections.Scenes;

/// <summary>What stands between Scenes and a likeness to render.</summary>
public enum LikenessGap
{
    /// <summary>A trained likeness is chosen.</summary>
    None,
    /// <summary>There is no likeness at all.</summary>
    NoLikeness,
    /// <summary>The followed likeness is training.</summary>
    Training,
    /// <summary>The followed likeness is not trained yet.</summary>
    NotTrained,
    /// <summary>The followed likeness is no longer on this machine.</summary>
    Gone,
}
