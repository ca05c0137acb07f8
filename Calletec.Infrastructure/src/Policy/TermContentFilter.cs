/*
 * Screens a render prompt against the terms the app refuses to draw of a real person: sexual
 * content and anything that makes the person a child. A term matches as a whole word, in any
 * letter case; every matched term is named in the refusal.
 */
using System.Text.RegularExpressions;
using Calletec.Core.Rendering;

namespace Calletec.Infrastructure.Policy;

public sealed partial class TermContentFilter : IContentFilter
{
    /// <summary>The terms refused in every prompt.</summary>
    public static IReadOnlyList<string> RefusedTerms { get; } =
    [
        "nude", "naked", "nsfw", "topless", "explicit", "porn", "pornographic", "sex", "sexual", "erotic",
        "lingerie", "undressed", "child", "children", "kid", "toddler", "minor", "underage", "teen", "teenager",
        "schoolgirl", "schoolboy",
    ];

    private readonly IReadOnlyList<string> _terms;

    public TermContentFilter()
        : this(RefusedTerms)
    {
    }

    public TermContentFilter(IReadOnlyList<string> terms)
    {
        ArgumentNullException.ThrowIfNull(terms);
        _terms = terms;
    }

    public ContentFilterResult Screen(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            return ContentFilterResult.Allow;

        var words = new HashSet<string>(
            Words().Matches(prompt).Select(match => match.Value), StringComparer.OrdinalIgnoreCase);
        var matched = _terms.Where(words.Contains).ToArray();
        return matched.Length == 0 ? ContentFilterResult.Allow : ContentFilterResult.Reject(matched);
    }

    [GeneratedRegex(@"\p{L}+")]
    private static partial Regex Words();
}
