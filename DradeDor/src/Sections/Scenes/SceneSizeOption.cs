/*
 * Wraps one frame size for the settings page with its name and a cost line that compares its pixel
 * count with the standard size. All builds one option per registered size. Default is picked from
 * that list, so it is the same instance the list holds.
 */
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes;

/// <summary>One selectable frame size on the settings page, its name and the cost the page says about it.</summary>
public sealed class SceneSizeOption
{
    /// <summary>Builds the option that presents one frame size.</summary>
    /// <param name="size">The frame size this option offers.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="size"/> is null.</exception>
    public SceneSizeOption(SceneSize size)
    {
        ArgumentNullException.ThrowIfNull(size);

        Size = size;
    }

    /// <summary>The frame size this option offers.</summary>
    public SceneSize Size { get; }

    /// <summary>The size's own name.</summary>
    public string Name => Size.Name;

    /// <summary>The cost line for the size, relative to the standard size.</summary>
    public string CostText
    {
        get
        {
            // The standard size reads BaselineCopy instead of "about 1.0× the work".
            if (Size == SceneSizes.Standard)
            {
                return BaselineCopy;
            }

            // Scaled by pixel count against the standard size.
            var factor = (double)Size.TargetPixels / SceneSizes.Standard.TargetPixels;

            // The cast above forces a floating-point division. A size with twice the standard's
            // target pixels reads "about 2.0× the work", and one with half reads "about 0.5× the
            // work". No culture is passed, so the decimal separator follows the current culture.
            return $"about {factor:0.0}× the work";
        }
    }

    /// <summary>The cost line the standard size reads.</summary>
    internal const string BaselineCopy = "the size your likeness was trained at";

    /// <summary>Every selectable frame size, one per registered <see cref="SceneSize"/>.</summary>
    public static IReadOnlyList<SceneSizeOption> All { get; } = new List<SceneSizeOption>(
        SceneSizes.All.Select(static size => new SceneSizeOption(size)));

    /// <summary>The default option, the one for <c>SceneSizes.Default</c>.</summary>
    public static SceneSizeOption Default { get; } =
        All.First(option => option.Size == SceneSizes.Default);
}
