/*
 * The two kinds of copy a finished scene can be exported as.
 */
namespace DradeDor.Sections.Scenes;

/// <summary>How an exported copy is written.</summary>
public enum SceneExportFormat
{
    /// <summary>A plain PNG copy of the picture.</summary>
    Png,
    /// <summary>A PNG with the figure cut out onto a transparent background.</summary>
    TransparentPng,
}
