/*
 * Rendering vocabulary: actions and verdicts for duplicate faces, a filter that screens a prompt,
 * an asynchronous classifier for the image at a path, and identity score verdicts.
 */
namespace Calletec.Core.Rendering;

public enum DuplicateFaceAction
{
    None,
    Retry,
    Mark,
}

public enum DuplicateFaceVerdict
{
    Skipped,
    Allowed,
    Hit,
}

public interface IContentFilter
{
    ContentFilterResult Screen(string prompt);
}

public interface IOutputNsfwClassifier
{
    Task<NsfwClassification> ClassifyAsync(string imagePath, CancellationToken cancellationToken = default);
}

public enum IdentityScoreVerdict
{
    Unavailable,
    NoFace,
    Scored,
}
