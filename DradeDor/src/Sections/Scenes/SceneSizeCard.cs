/*
 * Presents one frame size as a selectable card. It pairs a SceneSizeOption with the pixel figure
 * that SceneFrame.Resolve gives for that size in a shape, and from these it builds the cost line,
 * the advice and the screen-reader name. The card does not watch the chosen shape itself, so
 * FollowShape must be called whenever the shape changes. Only the pixel figure and IsSelected
 * raise change notifications, and each change also re-announces SpokenName.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes;

/// <summary>One selectable size card in the create-scene settings.</summary>
/// <remarks>
/// Shows the size's name, its pixel figure for the current shape and whether
/// it is the size the model was trained at.
/// </remarks>
public sealed partial class SceneSizeCard : ObservableObject
{
    /// <summary>The pixel figure for the size in its shape.</summary>
    /// <remarks>Kept in step with the chosen shape by <see cref="FollowShape"/>.</remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpokenName))]
    private string _pixelLabel;

    /// <summary>What the trained card reads as its cost line.</summary>
    /// <remarks>Names the size instead of saying how long a render takes.</remarks>
    public const string TrainedSizeLine = "the size it was trained at";

    /// <summary>True on the card the settings currently offer.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpokenName))]
    private bool _isSelected;

    /// <param name="option">The size this card offers, with its cost.</param>
    /// <param name="shape">The shape the card's pixel figure is worked out for.</param>
    internal SceneSizeCard(SceneSizeOption option, SceneShapeOption shape)
    {
        Option = option;
        // Writes the backing field rather than PixelLabel, so no change notification fires while
        // the card is being built. Later changes go through the property in FollowShape.
        _pixelLabel = SceneFrame.Resolve(shape.Shape, option.Size).PixelLabel;
    }

    /// <summary>The size this card offers.</summary>
    public SceneSizeOption Option { get; }

    /// <summary>The size's own name.</summary>
    public string Name => Option.Name;

    /// <summary>True on the card for the size the trained model was trained at.</summary>
    public bool IsTrained => Option.Size == SceneSizes.Default;

    /// <summary>The advice line shown on the trained card only, null on every other card.</summary>
    public string? TrainedAdvice => IsTrained ? "The size your likeness was trained at." : null;

    /// <summary>The cost line the card reads under its name.</summary>
    public string CostText => IsTrained ? TrainedSizeLine : Option.CostText;

    /// <summary>The size's name, its pixel size, whether it is trained and whether it is chosen, the accessible name for the card's button.</summary>
    public string SpokenName
    {
        // Each optional part is added only when its flag is true. A trained card that is not
        // chosen reads "Name, label, trained", and an untrained chosen card reads "Name, label,
        // chosen".
        get => $"{Name}, {PixelLabel}{(IsTrained ? ", trained" : string.Empty)}{(IsSelected ? ", chosen" : string.Empty)}";
    }

    /// <param name="shape">The shape whose pixel figure this card now shows.</param>
    internal void FollowShape(SceneShapeOption shape) =>
        PixelLabel = SceneFrame.Resolve(shape.Shape, Option.Size).PixelLabel;
}
