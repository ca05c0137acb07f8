/*
 * Screens the words a provider or a fault sent back before a refused screen shows them: text that
 * carries a key, an address with its query, an e-mail address or a path on this computer is not
 * shown at all; what is shown gets a capital and a closing full stop.
 */
using System.Text.RegularExpressions;

namespace DradeDor.Sections.CloudGpu;

/// <summary>What may not be shown of a provider's words, and how shown words are punctuated.</summary>
public static partial class RentedRefusalPrivacy
{
    /// <summary>The first private thing the text carries, or <see langword="null" /> when it carries none.</summary>
    public static string? Finds(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var match = Private().Match(text);
        return match.Success ? match.Value : null;
    }

    /// <summary>The words with a capital first letter and a closing full stop.</summary>
    public static string WithTheProductsPunctuation(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return trimmed;
        trimmed = char.ToUpperInvariant(trimmed[0]) + trimmed[1..];
        return trimmed[^1] is '.' or '!' or '?' ? trimmed : trimmed + ".";
    }

    [GeneratedRegex(@"(rpa_\w+|rps_\w+|[Bb]earer\s+\S+|\b[A-Za-z0-9+/_-]{32,}\b|https?://\S+\?\S+|[\w.+-]+@[\w-]+\.[\w.-]+|[A-Za-z]:\\\S+|(?<!\w)/(home|Users|tmp|var|root)/\S+)")]
    private static partial Regex Private();
}
