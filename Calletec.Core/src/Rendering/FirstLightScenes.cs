namespace Calletec.Core.Rendering;

/// <summary>
/// The plain-subject prompts first light renders.
/// </summary>
public static class FirstLightScenes
{
    /// <summary>First light's portrait scene.</summary>
    public const string PortraitScene = "a passport photo, plain grey background, neutral expression, even light";

    /// <summary>
    /// The second scene: a different setting, showing the likeness holds beyond
    /// one scene family.
    /// </summary>
    public const string NewSettingScene = "walking outdoors on a city street, late afternoon light";

    /// <summary>First-light scene one: the passport-style portrait.</summary>
    public static string? Portrait(string? trigger, string? descriptor = null)
        => RenderPrompt.Compose(trigger, descriptor, PortraitScene);

    /// <summary>First-light scene two: the new outdoor setting.</summary>
    public static string? NewSetting(string? trigger, string? descriptor = null)
        => RenderPrompt.Compose(trigger, descriptor, NewSettingScene);
}
