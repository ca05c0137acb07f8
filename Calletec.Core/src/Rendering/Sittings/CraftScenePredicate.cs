/*
 * A single test pairs a facet tag with only the fields that facet uses. The four factory methods
 * fill every other field with null or zero, so Facet decides which fields have meaning. Holds
 * switches on Facet and compares the candidate's shape, size, multiplier or first-frame flag with
 * the stored value. EnsureValid checks the stored shape or size against SceneShapes.All or
 * SceneSizes.All, and checks that a band has a positive floor and a ceiling at least as high.
 * ToString gives a short label, for example "lora:outside 0.60..0.90". That label appears in error
 * messages and in each requirement's joined text.
 */
using System.Globalization;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// One single-valued test a scene is put to: which facet it reads and its own reference table.
/// </summary>
/// <remarks>
/// One test against one facet, and the tables are the application's own rather than a restatement of
/// them. <see cref="Shape"/> is compared against <see cref="SceneShapes"/> instead of being a second
/// table of frame sizes.
/// </remarks>
public sealed record CraftScenePredicate
{
    /// <summary>
    /// The constructor is private, so the factories below are the only way to create an instance.
    /// As a result, a field that a facet does not use is always null or 0.
    /// </summary>
    private CraftScenePredicate(CraftSceneFacet facet, SceneShape? shape, SceneSize? size, double low, double high)
    {
        Facet = facet;
        Shape = shape;
        Size = size;
        Low = low;
        High = high;
    }

    /// <summary>The facet this predicate reads.</summary>
    public CraftSceneFacet Facet { get; }

    /// <summary>The frame the scene is rendered in, when <see cref="Facet"/> is <see
    /// cref="CraftSceneFacet.Shape"/>.</summary>
    public SceneShape? Shape { get; }

    /// <summary>The pixel budget the scene is rendered at, when <see cref="Facet"/> is <see
    /// cref="CraftSceneFacet.Size"/>.</summary>
    public SceneSize? Size { get; }

    /// <summary>
    /// The low edge of the band a LoRA is wanted in, when <see cref="Facet"/> is <see
    /// cref="CraftSceneFacet.LoraMultiplier"/>.
    /// </summary>
    public double Low { get; }

    /// <summary>
    /// The high edge of the band a LoRA is wanted in, when <see cref="Facet"/> is <see
    /// cref="CraftSceneFacet.LoraMultiplier"/>.
    /// </summary>
    public double High { get; }

    /// <summary>A shape predicate.</summary>
    public static CraftScenePredicate OfShape(SceneShape shape)
        => new(CraftSceneFacet.Shape, shape, size: null, low: 0, high: 0);

    /// <summary>A size predicate.</summary>
    public static CraftScenePredicate OfSize(SceneSize size)
        => new(CraftSceneFacet.Size, shape: null, size, low: 0, high: 0);

    /// <summary>A band predicate that holds outside "<paramref name="low"/>..<paramref name="high"/>".</summary>
    public static CraftScenePredicate LoraMultiplierOutside(double low, double high)
        => new(CraftSceneFacet.LoraMultiplier, shape: null, size: null, low, high);

    /// <summary>The first frame of the sitting, and nothing after it.</summary>
    public static CraftScenePredicate FirstFrameOfTheSitting()
        => new(CraftSceneFacet.FirstFrame, shape: null, size: null, low: 0, high: 0);

    /// <summary>
    /// Whether the candidate's scene satisfies the test.
    /// </summary>
    /// <remarks>
    /// The band's bounds are compared exactly as authored, with no tolerance. A multiplier equal to a
    /// bound is not outside the band.
    /// </remarks>
    /// <param name="candidate">The candidate whose rendering settings and target are tested.</param>
    /// <returns><see langword="true"/> when the test holds.</returns>
    public bool Holds(CraftCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The default arm handles FirstFrame and any other facet value by reading IsFirstFrame. In
        // the band arm, with Low 0.6 and High 0.9, a multiplier of 0.5 or 0.95 holds, but 0.6 and
        // 0.9 do not. A NaN multiplier fails both comparisons, so it never counts as outside.
        return Facet switch
        {
            CraftSceneFacet.Shape => candidate.Shape == Shape,
            CraftSceneFacet.Size => candidate.Size == Size,
            CraftSceneFacet.LoraMultiplier => candidate.LoraMultiplier < Low || candidate.LoraMultiplier > High,
            _ => candidate.IsFirstFrame,
        };
    }

    /// <inheritdoc/>
    public override string ToString() => Facet switch
    {
        CraftSceneFacet.Shape => $"shape:{Shape?.Name ?? string.Empty}",
        CraftSceneFacet.Size => $"size:{Size?.Name ?? string.Empty}",
        CraftSceneFacet.LoraMultiplier =>
            $"lora:outside {Low.ToString("0.00", CultureInfo.InvariantCulture)}..{High.ToString("0.00", CultureInfo.InvariantCulture)}",
        _ => "frame:first",
    };

    /// <summary>
    /// Refuses a test that names a frame, a size, or a band no caller can have produced.
    /// </summary>
    /// <remarks>
    /// A frame or size must be one of the application's own; a band must run from a positive floor up
    /// to a ceiling no lower than the floor.
    /// </remarks>
    public void EnsureValid()
    {
        // FirstFrame has no case because it stores no value to check, so it always passes.
        switch (Facet)
        {
            case CraftSceneFacet.Shape:
                // The null test comes first, so Contains is never called with null. A shape counts
                // only if SceneShapes.All contains it.
                if (Shape is null || !SceneShapes.All.Contains(Shape))
                {
                    throw new InvalidOperationException(
                        $"The scene predicate \"{this}\" names a frame that is not one of the shapes a " +
                        "scene can be rendered in. Compare against the SceneShapes instance rather than " +
                        "building one, so a hand-typed name cannot resolve to nothing.");
                }

                break;

            case CraftSceneFacet.Size:
                // Sizes follow the same rule as shapes: a null size is refused before the
                // membership test against SceneSizes.All.
                if (Size is null || !SceneSizes.All.Contains(Size))
                {
                    throw new InvalidOperationException(
                        $"The scene predicate \"{this}\" names a pixel budget that is not one of the " +
                        "sizes a scene can be rendered at.");
                }

                break;

            case CraftSceneFacet.LoraMultiplier:
                // The negated form also refuses NaN, because both !(NaN > 0) and !(High >= NaN)
                // are true. For example, a band of 0..1 is refused. A band of 0.8..0.8 is
                // accepted, and it then holds for every multiplier except exactly 0.8.
                if (!(Low > 0) || !(High >= Low))
                {
                    throw new InvalidOperationException(
                        $"The scene predicate \"{this}\" states a band that is not a band. It runs from " +
                        "a positive floor up to a ceiling no lower than the floor.");
                }

                break;
        }
    }
}
