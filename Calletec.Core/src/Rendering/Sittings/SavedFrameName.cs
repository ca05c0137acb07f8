/*
 * Reads a saved picture's path back into the seed it was named after. StemOf strips the folder and
 * the extension, and SeedOf parses the digits after the last underscore of that stem. SeedOf
 * returns null rather than throwing when the name does not end in a plain number.
 */
using System.Globalization;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// Recovers which scene a saved picture was made for from what the generate script wrote into its name.
/// </summary>
public static class SavedFrameName
{
    /// <summary>
    /// The name the generator saved a picture under, with the folder it was written into and
    /// the extension removed.
    /// </summary>
    /// <param name="path">A path to a saved picture, relative or absolute, on either separator.</param>
    /// <returns>The final path segment with the extension removed.</returns>
    /// <remarks>
    /// Only the final dot counts as the extension, so a value that deliberately contains one
    /// is not cut at the first occurrence of it. The directory is cut first, against both
    /// separators.
    /// </remarks>
    public static string StemOf(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Cuts at whichever separator comes last, so "out/run\portrait_42.png" gives
        // "portrait_42.png".
        int separator = path.LastIndexOfAny(['/', '\\']);
        string name = separator < 0 ? path : path[(separator + 1)..];

        int dot = name.LastIndexOf('.');
        // Requiring dot > 0 keeps a name whose only dot is its first character whole, so ".png"
        // stays ".png" instead of becoming empty.
        return dot > 0 ? name[..dot] : name;
    }

    /// <summary>
    /// The seed the generator named a picture after, if the name ends in one.
    /// </summary>
    /// <param name="path">A path to a saved picture, relative or absolute, on either separator.</param>
    /// <returns>
    /// The digits after the last underscore as a number, or null when the name has no
    /// underscore, nothing after it, or something after it that <c>long.TryParse</c>
    /// cannot read as a plain number.
    /// </returns>
    public static long? SeedOf(string path)
    {
        string stem = StemOf(path);
        int underscore = stem.LastIndexOf('_');
        if (underscore < 0 || underscore == stem.Length - 1)
        {
            return null;
        }

        // NumberStyles.None admits digits only, so "_-5", "_+5", "_ 5" and a value past
        // long.MaxValue all give null; "a_b_7" gives 7 because only the last underscore counts.
        return long.TryParse(stem[(underscore + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out long seed)
            ? seed
            : null;
    }
}
