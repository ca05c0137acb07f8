/*
 * Presents one scene style as a selectable card. Every line it shows comes from two sources: fixed
 * facts on its SceneAdapterOption (no style, enabled, measured cap) and two settable states,
 * IsShut and an in-a-pass reason. The generated setters for those states announce each derived
 * text that reads them, so bindings to Caption, TipLine, LooksShut and SpokenName refresh when
 * either changes. Caption and TipLine each return the first case that matches, checked in a fixed
 * order.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Sections.Scenes;

/// <summary>One selectable style card in the create-scene settings.</summary>
public sealed partial class SceneStyleCard : ObservableObject
{
    /// <summary>True on the card the settings currently offer.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpokenName))]
    private bool _isSelected;

    /// <summary>True when the style cannot be used on a rented card.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpokenName))]
    [NotifyPropertyChangedFor(nameof(Caption))]
    [NotifyPropertyChangedFor(nameof(LooksShut))]
    private bool _isShut;

    /// <summary>Why <see cref="IsInAPass"/> is true, or null when it is not.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInAPass))]
    [NotifyPropertyChangedFor(nameof(SpokenName))]
    [NotifyPropertyChangedFor(nameof(Caption))]
    [NotifyPropertyChangedFor(nameof(TipLine))]
    [NotifyPropertyChangedFor(nameof(LooksShut))]
    private string? _inAPassReason;

    /// <summary>The caption a card reads while it has an in-a-pass reason.</summary>
    public const string InAPassCaption = "In a pass.";

    /// <summary>The caption the no-style card reads.</summary>
    public const string NoneCaption = "The picture model alone.";

    /// <summary>The caption a style reads while it has not been measured.</summary>
    public const string NotMeasuredCaption = "Not measured yet.";

    /// <summary>The caption a style reads when it cannot be used on a rented card.</summary>
    public const string NotOnRentedCardCaption = "Not on a rented card.";

    /// <param name="option">The style this card offers.</param>
    internal SceneStyleCard(SceneAdapterOption option) => Option = option;

    /// <summary>The style this card offers.</summary>
    public SceneAdapterOption Option { get; }

    /// <summary>The style's own name.</summary>
    public string Name => Option.Name;

    /// <summary>True while an in-a-pass reason is set.</summary>
    public bool IsInAPass => InAPassReason is not null;

    /// <summary>True when the card should read as shut for either reason.</summary>
    public bool LooksShut => IsShut || IsInAPass;

    /// <summary>The short caption read under the style's name.</summary>
    public string Caption
    {
        get
        {
            // The order of these checks decides which state wins. A no-style card never reads as
            // shut or in a pass, and a shut card keeps its rented-card caption even while an
            // in-a-pass reason is set.
            if (Option.IsNone)
            {
                return NoneCaption;
            }

            if (!Option.IsEnabled)
            {
                return NotMeasuredCaption;
            }

            if (IsShut)
            {
                return NotOnRentedCardCaption;
            }

            if (IsInAPass)
            {
                return InAPassCaption;
            }

            // The cap is shown with two decimals in the invariant culture, so 0.8 reads "Up to
            // 0.80." in every locale. SpokenName trims only the trailing period, which gives "Up
            // to 0.80", and it leaves the caption out entirely when this returns empty because no
            // cap is measured.
            return Option.FrontierMax is double frontierMax
                ? string.Create(CultureInfo.InvariantCulture, $"Up to {frontierMax:0.00}.")
                : string.Empty;
        }
    }

    /// <summary>The advice for a style.</summary>
    public string TipLine
    {
        get
        {
            if (Option.IsNone)
            {
                return "The scene is drawn by the picture model alone.";
            }

            // The reason text is returned exactly as set and takes priority over the enabled
            // check. IsShut plays no part in this line, which is why setting IsShut does not
            // announce TipLine.
            if (InAPassReason is { } inAPassReason)
            {
                return inAPassReason;
            }

            return Option.IsEnabled
                ? "A scene style is merged across the whole frame. Secondary figures or backgrounds may carry the style."
                : "Nothing has measured how strong this scene style may be, so it cannot be used yet. Calletec offers a style only up to a strength it has measured.";
        }
    }

    /// <summary>The quiet detail line under a measured cap, empty when there is none.</summary>
    public string TipQuiet
    {
        get
        {
            if (Option.FrontierMax is not double frontierMax)
            {
                return string.Empty;
            }

            // "0.##" drops trailing zeros, so a cap of 0.8 reads "strength 0.8" and a cap of 1
            // reads "strength 1", unlike the fixed two decimals in Caption.
            return string.Create(CultureInfo.InvariantCulture, $"Measured up to strength {frontierMax:0.##}.");
        }
    }

    /// <summary>The card's name, its caption and whether it is chosen, the accessible name for the card's button.</summary>
    public string SpokenName
        => Name + (Caption.Length > 0 ? ", " + Caption.TrimEnd('.') : string.Empty) + (IsSelected ? ", chosen" : string.Empty);
}
