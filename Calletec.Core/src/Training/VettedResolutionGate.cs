/*
 * Compares a requested training resolution with the one the photographs were checked at, builds
 * the refusal sentence when it is higher, and recognizes that sentence later. Recognition parses
 * both numbers out of a message and rebuilds it with RefusalMessage, so only text this class would
 * produce for some pair of resolutions passes.
 */
using System.Globalization;

namespace Calletec.Core.Training;

/// <summary>
/// Keeps training below the resolution the dataset was vetted at.
/// </summary>
/// <remarks>
/// Vetting decides which photographs a LoRA learns from, and a photograph that
/// passed at one resolution may be too small at a higher one.
///
/// Raising above the vetted value is refused, and the refusal offers both ways
/// out: lowering the training resolution or checking the photographs again.
/// Lowering below it is permitted.
/// </remarks>
public static class VettedResolutionGate
{
    // Kept in one place so the refusal's wording and its recognition cannot
    // drift apart.
    private const string RefusalPrefix = "Training was set to ";
    private const string RefusalSuffix = ", then start the run.";
    private const string VettedMarker = " pixels, but the photographs were checked at ";

    /// <summary>
    /// Whether training at <paramref name="requestedResolution"/> keeps the
    /// dataset matched to what was included. Equal is permitted: that is the
    /// very resolution the images were vetted for.
    /// </summary>
    public static bool Permits(int vettedResolution, int requestedResolution)
        => requestedResolution <= vettedResolution;

    /// <summary>
    /// The line shown when <paramref name="requestedResolution"/> is refused.
    /// </summary>
    public static string RefusalMessage(int vettedResolution, int requestedResolution)
    {
        var vetted = vettedResolution.ToString(CultureInfo.InvariantCulture);
        var requested = requestedResolution.ToString(CultureInfo.InvariantCulture);

        // Example: vetted 1024 and requested 1536 give "Training was set to 1536 pixels, but the
        // photographs were checked at 1024, and some may be too small at 1536. Lower the training
        // resolution to 1024, or have them checked again at 1536, then start the run."
        return RefusalPrefix + requested
            + VettedMarker + vetted
            + ", and some may be too small at " + requested + "."
            + " Lower the training resolution to " + vetted
            + ", or have them checked again at " + requested + RefusalSuffix;
    }

    /// <summary>
    /// Recognizes the line this class produced, and no other, so a caller can
    /// reword it for display without catching an unrelated refusal. The check is
    /// exact against a reconstruction of this version's wording.
    /// </summary>
    public static bool IsRefusalMessage(string? message)
    {
        if (message is null
            || !message.StartsWith(RefusalPrefix, StringComparison.Ordinal)
            || !message.EndsWith(RefusalSuffix, StringComparison.Ordinal))
        {
            return false;
        }

        // The requested number must sit right after the prefix and be followed by the marker. The
        // vetted number follows the marker, and the text after it is left to the rebuild.
        if (!TryReadResolution(message, RefusalPrefix.Length, out var requested, out var afterRequested)
            || !message.AsSpan(afterRequested).StartsWith(VettedMarker, StringComparison.Ordinal)
            || !TryReadResolution(message, afterRequested + VettedMarker.Length, out var vetted, out _))
        {
            return false;
        }

        // Exact reconstruction: any drift anywhere between the two numbers or
        // around them fails, including a repeated marker inside the suffix.
        return string.Equals(message, RefusalMessage(vetted, requested), StringComparison.Ordinal);
    }

    private static bool TryReadResolution(string message, int start, out int value, out int end)
    {
        value = 0;
        end = start;

        // Only ASCII digits are read, so the number stops at the first other character.
        // NumberStyles.None rejects signs and spaces, and a digit run too large for an int fails
        // the parse.
        while (end < message.Length && message[end] is >= '0' and <= '9')
            end++;

        // An empty digit run gives false. Leading zeros parse, as in "01536", but the rebuilt
        // message writes "1536", so the exact comparison rejects it.
        return end > start
            && int.TryParse(
                message.AsSpan(start, end - start),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out value);
    }
}
