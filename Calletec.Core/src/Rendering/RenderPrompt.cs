/*
 * Composes a render prompt as "[trigger] [descriptor], [scene]": the likeness's trigger word, the
 * words for the person (the default "person" when none is named) and the scene, when there is
 * one. ScenePrompt.TryExtractScene reads the scene back out of this shape.
 */
namespace Calletec.Core.Rendering;

/// <summary>Builds the prompt a render is drawn from.</summary>
public static class RenderPrompt
{
    /// <summary>The words for the person when nobody names any.</summary>
    public const string DefaultDescriptor = "person";

    /// <summary>"tok person, on a beach" for trigger "tok", no descriptor and scene "on a beach".</summary>
    public static string Compose(string? trigger, string? descriptor = null, string? scene = null)
    {
        var subject = string.IsNullOrWhiteSpace(descriptor) ? DefaultDescriptor : descriptor.Trim();
        var head = string.IsNullOrWhiteSpace(trigger) ? subject : trigger.Trim() + " " + subject;
        return string.IsNullOrWhiteSpace(scene) ? head : head + ", " + scene.Trim();
    }
}

/// <summary>The render memory arithmetic.</summary>
public static class RenderHardwareMath
{
    /// <summary>The least free card memory a render fits in, with the model's blocks offloaded.</summary>
    public const int LeastFittingVramMb = 12 * 1024;

    /// <summary>The least free memory a render fits in without offloading.</summary>
    public const int ComfortableVramMb = 24 * 1024;

    /// <summary>Whether a render fits this much free card memory.</summary>
    public static bool Fit(int freeVramMb) => freeVramMb >= LeastFittingVramMb;
}
