namespace Calletec.Core.Rendering;

/// <summary>
/// The expression set compares influence at constant expression within a model
/// and across them. The scene is the plain grey passport-style portrait, and
/// the expression is its only free term.
/// </summary>
public static class FirstLightExpressions
{
    /// <summary>
    /// The unqualified leg: names no expression, so it renders the plain
    /// portrait scene.
    /// </summary>
    public const string AsItCame = "";

    /// <summary>The smiling expression.</summary>
    public const string Smile = "smiling";

    /// <summary>The serious expression.</summary>
    public const string Serious = "a serious expression";

    /// <summary>
    /// The expression scene: the portrait scene with the supplied expression
    /// appended.
    /// </summary>
    public static string? Portrait(string? trigger, string? descriptor, string? expression)
        => RenderPrompt.Compose(trigger, descriptor, Scene(expression));

    /// <summary>The composed scene without the identity clauses, so the page can
    /// name the rendered scene rather than recompose it. The plain portrait
    /// scene for the unqualified leg.</summary>
    public static string Scene(string? expression)
        => string.IsNullOrWhiteSpace(expression)
            ? FirstLightScenes.PortraitScene
            : FirstLightScenes.PortraitScene + ", " + expression.Trim();
}
