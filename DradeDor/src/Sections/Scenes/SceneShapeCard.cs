/*
 * Wraps one aspect-shape option as a bindable picker row, deriving a glyph size, a trained badge,
 * advice text and a spoken name from it. Everything except IsSelected is fixed at construction or
 * computed from the option. The generated IsSelected property also raises a change for SpokenName,
 * so screen readers hear the chosen state. Nothing here clears other cards, so keeping a single
 * selected card is up to whoever sets IsSelected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes;

/// <summary>One picker row, an aspect shape, carrying its own selection state
/// so the picker's pill can bind its visual state directly: <see cref="IsSelected"/>
/// true for exactly one card at a time, <see cref="IsTrained"/> true for the
/// shape the likeness was trained at.</summary>
public sealed partial class SceneShapeCard : ObservableObject
{
    /// <summary>Everyone's shared glyph box: every shape's glyph keeps its
    /// true relative shape with its longer edge at this size.</summary>
    internal const double GlyphBox = 40.0;

    internal SceneShapeCard(SceneShapeOption option)
    {
        Option = option;
        // The larger ratio component becomes GlyphBox and the other side scales in proportion. A 3
        // by 2 shape gives 40 by about 26.7, and a square gives 40 by 40.
        double longRatioEdge = Math.Max(option.Shape.RatioWidth, option.Shape.RatioHeight);
        GlyphWidth = GlyphBox * option.Shape.RatioWidth / longRatioEdge;
        GlyphHeight = GlyphBox * option.Shape.RatioHeight / longRatioEdge;
    }

    public SceneShapeOption Option { get; }

    /// <summary>
    /// These pass straight through to the option, so the row shows the option's own name and ratio
    /// label.
    /// </summary>
    public string Name => Option.Name;
    public string RatioLabel => Option.RatioLabel;

    /// <summary>The frame-shape glyph's own rendered size: the shape's true
    /// aspect at <see cref="GlyphBox"/> on its longer edge, set here at
    /// construction.</summary>
    public double GlyphWidth { get; }
    public double GlyphHeight { get; }

    /// <summary>Whether this card's shape is the one the trained likeness was minted at
    /// (<see cref="SceneShapes.Default"/>): drives the badge on the row,
    /// and the advice when that badge shows.</summary>
    public bool IsTrained => Option.Shape == SceneShapes.Default;

    /// <summary>The advisory copy shown with the trained badge; <c>null</c> (and so
    /// removed from the layout) on every card that is not the trained shape.</summary>
    public string? TrainedAdvice => IsTrained
        ? "Your likeness was trained on square photographs. Square holds closest to what it learned, and the wider shapes ask more of it."
        : null;

    /// <summary>Everything a card's screen-reader name and tooltip need to say, in one string:
    /// this shape's own AccessibleName plus trained/selected state, never the visual badge
    /// alone.</summary>
    public string SpokenName => $"{Option.AccessibleName}{(IsTrained ? ", trained" : string.Empty)}{(IsSelected ? ", chosen" : string.Empty)}";

    /// <summary>Whether this is the card the panel is currently offering (exactly one true at a
    /// time).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SpokenName))]
    private bool _isSelected;
}
