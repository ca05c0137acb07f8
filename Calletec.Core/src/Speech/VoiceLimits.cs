/*
 * Holds fixed bounds on reference part lengths and text size, and checks that a likeness id uses
 * only a narrow set of ASCII characters.
 */
namespace Calletec.Core.Speech;

/// <summary>
/// The bounds a voice's reference parts, the text it is given and its likeness id are held to.
/// </summary>
public static class VoiceLimits
{
    /// <summary>The shortest part a voice is built from, in seconds.</summary>
    public const double ReferenceMinSeconds = 9;

    /// <summary>The longest part a voice is built from, in seconds.</summary>
    public const double ReferenceMaxSeconds = 14;

    /// <summary>The most characters of text a voice is given to say.</summary>
    public const int MaxTextChars = 2_000;

    /// <summary>The most characters one sentence of that text may be.</summary>
    public const int MaxSentenceChars = 200;

    /// <summary>
    /// Whether a likeness id is safe: at most 128 lower-case ASCII letters, digits, '-', '.' and '_',
    /// beginning and ending with a letter or digit, and holding no "..".
    /// </summary>
    public static bool IsSafeLikenessId(string likenessId)
    {
        // Null and empty ids fail here. Rejecting ".." together with the end checks means a dot
        // can only stand between two other characters, so "a.b" passes while "a..b" and ".ab"
        // fail.
        if (string.IsNullOrEmpty(likenessId)
            || likenessId.Length > 128
            || likenessId.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        // Pinned to ASCII, so letters and digits of other scripts do not pass.
        if (!IsLowerLetterOrDigit(likenessId[0]) || !IsLowerLetterOrDigit(likenessId[^1]))
        {
            return false;
        }

        foreach (var c in likenessId)
        {
            // Every character, the ends included, is tested here. "voice_01.v2" passes, while an
            // upper-case letter, a space or a slash fails.
            if (!IsLowerLetterOrDigit(c) && c is not ('-' or '.' or '_'))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsLowerLetterOrDigit(char c)
        => char.IsAsciiDigit(c) || char.IsAsciiLetterLower(c);
}
