/*
 * Writes the caption a training photograph is paired with: the trigger word and the words for the
 * person, then, by style, the framing and the light. The trigger always leads, so the adapter
 * learns the likeness under that word.
 */
namespace Calletec.Core.Captions;

/// <summary>Composes training captions.</summary>
public static class CaptionComposer
{
    /// <summary>Mean luminance (0-255) below which a photograph reads as low light, and above which as bright.</summary>
    public const double DimLuminance = 70, BrightLuminance = 190;

    /// <summary>"tok person, close-up" for a close-up under TriggerPlusFraming.</summary>
    public static string Compose(string? trigger, string? descriptor, Framing framing, double meanLuminance, CaptionStyle style)
    {
        var parts = new List<string>();
        var head = string.Join(' ', new[] { trigger, descriptor }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
        if (head.Length > 0) parts.Add(head);
        if (style is CaptionStyle.TriggerPlusFraming or CaptionStyle.Detailed && FramingText(framing) is { Length: > 0 } shot)
            parts.Add(shot);
        if (style == CaptionStyle.Detailed && LightText(meanLuminance) is { } light)
            parts.Add(light);
        return string.Join(", ", parts);
    }

    /// <summary>The words for a framing; empty for an unknown one.</summary>
    public static string FramingText(Framing framing) => framing switch
    {
        Framing.Closeup => "close-up",
        Framing.Medium => "medium shot",
        Framing.Full => "full-length shot",
        _ => string.Empty,
    };

    private static string? LightText(double meanLuminance)
        => meanLuminance <= 0 ? null
            : meanLuminance < DimLuminance ? "low light"
            : meanLuminance > BrightLuminance ? "bright light" : null;
}
