namespace Calletec.Core.Rendering;

/// <summary>The render-time duplicate-face policy.</summary>
public static class DuplicateFacePolicy
{
    /// <summary>The measured duplicate-face threshold.</summary>
    public const double MeasuredThreshold = 0.3;

    /// <summary>At most two tries: a hit earns one retry.</summary>
    public const int MaxAttempts = 2;

    /// <summary>The notice shown beside a marked image.</summary>
    public const string OwnerNotice =
        "This picture may show the same person twice. Have a look and decide whether to keep it.";

    /// <summary>A hit on the last attempt is marked, on an earlier attempt
    /// retried, any miss proceeds.</summary>
    public static DuplicateFaceAction Decide(bool hit, int attempt) => (hit, attempt) switch
    {
        (false, _) => DuplicateFaceAction.None,
        (true, < MaxAttempts) => DuplicateFaceAction.Retry,
        _ => DuplicateFaceAction.Mark,
    };

    /// <summary>The persisted outcome string. Anything other than a hit or an
    /// allowance is Skipped.</summary>
    public static DuplicateFaceVerdict ParseVerdict(string verdict) => verdict switch
    {
        "hit" => DuplicateFaceVerdict.Hit,
        "allowed" => DuplicateFaceVerdict.Allowed,
        _ => DuplicateFaceVerdict.Skipped,
    };
}
