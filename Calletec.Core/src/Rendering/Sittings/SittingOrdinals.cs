/*
 * Formats a whole number as an English ordinal for fault messages.
 */
using System.Globalization;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// Small presentation helpers shared by the sitting's fault wording.
/// </summary>
/// <remarks>
/// <see cref="Suffixed"/> is what <c>ResolvedBrief</c> uses to turn a scene's position
/// into "the Nth scene", so that number reads as an ordinal rather than a bare count.
/// </remarks>
internal static class SittingOrdinals
{
    public static string Suffixed(int value)
    {
        // The 11 to 13 test comes first, so 11, 12 and 113 take "th", while 21, 102 and 3 give
        // "21st", "102nd" and "3rd"; 0 gives "0th".
        string suffix = ((value % 100) is >= 11 and <= 13) ? "th" : (value % 10) switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th",
        };

        return string.Create(CultureInfo.InvariantCulture, $"{value}{suffix}");
    }
}
