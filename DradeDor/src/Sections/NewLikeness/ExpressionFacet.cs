/*
 * Folds the expression the classifier read into the few values the selection spreads a set over:
 * the usual five, "other" for anything else it named, and null when nothing was read.
 */
namespace DradeDor.Sections.NewLikeness;

/// <summary>The expression facet of a photograph, as the selection compares it.</summary>
internal static class ExpressionFacet
{
    private static readonly string[] Usual = ["neutral", "happy", "surprised", "sad", "angry"];

    /// <summary>One of the usual five, "other", or null for no reading.</summary>
    public static string? Fold(string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
            return null;

        var word = expression.Trim().ToLowerInvariant();
        return Array.IndexOf(Usual, word) >= 0 ? word : "other";
    }
}
