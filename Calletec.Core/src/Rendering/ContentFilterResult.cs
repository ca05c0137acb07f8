/*
 * Builds prompt-screening verdicts: Allow is one shared instance with no terms and no reason,
 * while Reject marks a prompt as refused and names its matched terms.
 */
namespace Calletec.Core.Rendering;

/// <summary>One content-screening verdict for a prompt. Allowed carries no
/// matched terms and no reason; refusal carries both.</summary>
public sealed record ContentFilterResult(
    bool Allowed,
    IReadOnlyList<string> MatchedTerms,
    string? Reason)
{
    /// <summary>The verdict for a prompt that matched nothing.</summary>
    public static ContentFilterResult Allow { get; } = new(true, [], null);

    /// <summary>The verdict for a prompt that matched at least one term.</summary>
    public static ContentFilterResult Reject(IReadOnlyList<string> matchedTerms)
    {
        ArgumentNullException.ThrowIfNull(matchedTerms);
        // Terms "a" and "b" give the reason "prompt contains blocked term(s): a, b", and an empty
        // list still yields a refusal.
        return new(false, matchedTerms, $"prompt contains blocked term(s): {string.Join(", ", matchedTerms)}");
    }
}
