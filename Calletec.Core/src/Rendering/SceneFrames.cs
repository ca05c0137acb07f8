/*
 * The frames a scene can be rendered in: a shape (its ratio), a size (its pixel count, the
 * standard one being the size the likeness was trained at), and the pixel frame the two resolve
 * to, each edge a multiple of 16. SceneLook names the colour grades a finished frame can be given
 * (one per .cube look the grade script carries), beside the ungraded original. RenderCostClass
 * names a size and shape pair whose render times are measured.
 */
namespace Calletec.Core.Rendering;

/// <summary>A frame shape by its ratio.</summary>
public sealed record SceneShape(string Name, int RatioWidth, int RatioHeight)
{
    public string RatioLabel => string.Create(CultureInfo.InvariantCulture, $"{RatioWidth}:{RatioHeight}");

    /// <exception cref="InvalidOperationException">A side of the ratio is not positive or the name is blank.</exception>
    public void EnsureValid()
    {
        if (string.IsNullOrWhiteSpace(Name) || RatioWidth <= 0 || RatioHeight <= 0)
            throw new InvalidOperationException($"The frame shape '{Name}' {RatioWidth}:{RatioHeight} is not a shape.");
    }
}

/// <summary>The frame shapes offered.</summary>
public static class SceneShapes
{
    public static SceneShape Square { get; } = new("Square", 1, 1);

    public static SceneShape Portrait { get; } = new("Portrait", 2, 3);

    public static SceneShape Landscape { get; } = new("Landscape", 3, 2);

    public static SceneShape Tall { get; } = new("Tall", 9, 16);

    public static SceneShape Wide { get; } = new("Wide", 16, 9);

    /// <summary>The shape the likeness was trained in.</summary>
    public static SceneShape Default => Square;

    public static IReadOnlyList<SceneShape> All { get; } = [Square, Portrait, Landscape, Tall, Wide];
}

/// <summary>A frame size by its pixel count.</summary>
public sealed record SceneSize(string Name, int TargetPixels);

/// <summary>The frame sizes offered.</summary>
public static class SceneSizes
{
    public static SceneSize Small { get; } = new("Small", 768 * 768);

    /// <summary>The size the likeness was trained at.</summary>
    public static SceneSize Standard { get; } = new("Standard", 1024 * 1024);

    public static SceneSize Large { get; } = new("Large", 1280 * 1280);

    public static SceneSize Default => Standard;

    public static IReadOnlyList<SceneSize> All { get; } = [Small, Standard, Large];
}

/// <summary>The pixel frame a shape and a size resolve to.</summary>
public sealed record SceneFrame(int Width, int Height)
{
    public string PixelLabel => string.Create(CultureInfo.InvariantCulture, $"{Width} × {Height}");

    /// <summary>The frame of the size's pixel count in the shape's ratio, each edge rounded to a multiple of 16.</summary>
    public static SceneFrame Resolve(SceneShape shape, SceneSize size)
    {
        ArgumentNullException.ThrowIfNull(shape);
        ArgumentNullException.ThrowIfNull(size);
        shape.EnsureValid();
        var width = Math.Sqrt(size.TargetPixels * (double)shape.RatioWidth / shape.RatioHeight);
        var height = size.TargetPixels / width;
        return new SceneFrame(Sixteen(width), Sixteen(height));
    }

    private static int Sixteen(double edge) => Math.Max(16, (int)Math.Round(edge / 16.0) * 16);
}

/// <summary>A colour grade a finished frame can be given.</summary>
public sealed record SceneLook(string Name)
{
    /// <summary>The ungraded original.</summary>
    public static SceneLook None { get; } = new("none");

    /// <summary>The grades the grade script applies (golden.cube, muted.cube, cold.cube).</summary>
    public static IReadOnlyList<SceneLook> Graded { get; } = [new("golden"), new("muted"), new("cold")];

    public bool IsNone => this == None;

    /// <summary>Where the graded copy of a frame lands: beside it, the look's name before the extension.</summary>
    public string GradedPath(string sourcePath)
    {
        ArgumentNullException.ThrowIfNull(sourcePath);
        if (IsNone) return sourcePath;
        var folder = System.IO.Path.GetDirectoryName(sourcePath) ?? string.Empty;
        return System.IO.Path.Combine(folder,
            System.IO.Path.GetFileNameWithoutExtension(sourcePath) + "." + Name + System.IO.Path.GetExtension(sourcePath));
    }
}

/// <summary>A size and shape pair whose render cost is measured, by their names.</summary>
public sealed record RenderCostClass(string Size, string Shape);

/// <summary>Every measured render class: each offered size in each offered shape.</summary>
public static class RenderCostClasses
{
    public static IReadOnlyList<RenderCostClass> All { get; } =
        [.. SceneSizes.All.SelectMany(size => SceneShapes.All.Select(shape => new RenderCostClass(size.Name, shape.Name)))];
}
