/*
 * Filters failure words and references down to short tokens fit to show a person, and makes new
 * local support references in the shape SafeReference accepts.
 */
using System.Security.Cryptography;

namespace Calletec.Core.Cloud;

/// <summary>Said on a failed start, and nowhere else: never in a job's health, never in a panel that accepted it.</summary>
public static class CalletecCloudStartFailure
{
    public const int MaxLength = 64;

    public static string SafeReason(string? reason) => IsToken(reason) ? reason! : "unknown";

    /// <summary>
    /// Accepts exactly 11 characters: the LK- prefix plus 8 token characters, which may include
    /// lowercase, hyphen or underscore even though NewLocalReference never produces them.
    /// </summary>
    public static string? SafeReference(string? referenceId) =>
        referenceId is { Length: 11 } && referenceId.StartsWith("LK-", StringComparison.Ordinal) &&
        IsToken(referenceId[3..])
            ? referenceId
            : null;

    public static string NewLocalReference()
    {
        const string unambiguousBase32 = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
        // Eight picks from this 31-character alphabet after the three-character prefix give the 11
        // characters SafeReference requires, e.g. LK-7KQ2MXA9.
        return "LK-" + RandomNumberGenerator.GetString(unambiguousBase32, 8);
    }

    public static string ReferenceSentence(string? referenceId) =>
        referenceId is null ? string.Empty : $" Reference: {referenceId}.";

    private static bool IsToken(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > MaxLength)
        {
            return false;
        }

        foreach (char character in value)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_'))
            {
                return false;
            }
        }

        return true;
    }
}
