/*
 * Wraps one frame shape for the settings page with its name, its ratio text, a spoken name and the
 * size of a small glyph drawn in the shape's proportions. All builds one option per shape in
 * SceneShapes.All, and Default is then taken from that list. This works because static
 * initializers run in textual order. If the default shape is not in the list, First throws and the
 * type cannot initialize.
 */
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes;

/// <summary>One selectable frame shape on the settings page, its name and its glyph size.</summary>
public sealed class SceneShapeOption
{
    /// <summary>The length the longer edge of every glyph is drawn to, in device-independent pixels.</summary>
    private const double GlyphExtent = 30;

    /// <summary>Builds the option that presents one shape.</summary>
    /// <param name="shape">The shape this option offers, with its ratio.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="shape"/> is null.</exception>
    public SceneShapeOption(SceneShape shape)
    {
        // The null check must come first, because EnsureValid is called on the shape itself.
        ArgumentNullException.ThrowIfNull(shape);
        shape.EnsureValid();

        Shape = shape;

        // The longer side is drawn at GlyphExtent, the shorter in proportion.
        var extent = Math.Max(shape.RatioWidth, shape.RatioHeight);
        // GlyphExtent is a double and the multiplication happens before the division, so the ratio
        // is never truncated. A 16:9 shape gets 30 by 30·9/16 = 16.875, a 2:3 shape gets 20 by 30,
        // and a square gets 30 by 30.
        GlyphWidth = GlyphExtent * shape.RatioWidth / extent;
        GlyphHeight = GlyphExtent * shape.RatioHeight / extent;
    }

    /// <summary>The shape this option offers.</summary>
    public SceneShape Shape { get; }

    /// <summary>The shape's own name.</summary>
    public string Name => Shape.Name;

    /// <summary>The shape's ratio as text.</summary>
    public string RatioLabel => Shape.RatioLabel;

    /// <summary>The spoken name for the shape, its name and its ratio together.</summary>
    public string AccessibleName => $"{Name}, {RatioLabel}";

    /// <summary>The width the shape's glyph is drawn at, in device-independent pixels.</summary>
    public double GlyphWidth { get; }

    /// <summary>The height the shape's glyph is drawn at, in device-independent pixels.</summary>
    public double GlyphHeight { get; }

    /// <summary>Every selectable shape, one per registered <see cref="SceneShape"/>.</summary>
    public static IReadOnlyList<SceneShapeOption> All { get; } = new List<SceneShapeOption>(
        SceneShapes.All.Select(static shape => new SceneShapeOption(shape)));

    /// <summary>The default option, the one for <c>SceneShapes.Default</c>.</summary>
    public static SceneShapeOption Default { get; } =
        All.First(option => option.Shape == SceneShapes.Default);
}
