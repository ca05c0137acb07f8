/*
 * Lower-case string constants for the component discriminator; comparing against these rather than
 * against literals keeps every reader and writer on one spelling.
 */
namespace Calletec.Infrastructure.Models;

/// <summary>
/// The values a model's "component" discriminator may take, and nothing else.
/// </summary>
public static class ModelComponents
{
    /// <summary>
    /// Comparison is case-sensitive, so "Backend" and "backend" are different components.
    /// </summary>
    public const string Backend = "backend";
    public const string Training = "training";

    /// <summary>Whichever backend's inference the renderer uses — self-hosted today, a provider's own later.</summary>
    public const string Inference = "inference";

    /// <summary>Speaks a lyric — a synthesiser, kept apart so a sung render's licences are shown for what they actually are.</summary>
    public const string Voice = "voice";
}
