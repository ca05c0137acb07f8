/*
 * Turns the drop in remaining install bytes since a start point into a seconds-left figure, and
 * gives no answer until both a minimum time and a minimum byte count have passed.
 */
namespace DradeDor.Onboarding;

/// <summary>
/// An honest remaining-time reading for the install's byte count: how many
/// seconds the bytes already on disk say are left, given how long the run has
/// been yielding finished bytes. A small seam beneath the display, not a
/// second model of the process.
/// </summary>
internal static class InstallTimeLeft
{
    /// <summary>
    /// Seconds of finished bytes before a seconds-remaining read means anything.
    /// Before it, dividing fourteen kilobytes by a fraction of a second reads
    /// "two or three hours" on a run that finishes in twenty minutes.
    /// </summary>
    internal const double WarmupSeconds = 3.0;
    /// <summary>
    /// Bytes that must also be finished. Both thresholds must be met, so a fast burst under three
    /// seconds gives null, and so does a trickle that runs longer.
    /// </summary>
    internal const long WarmupBytes = 1_000_000;

    /// <summary>
    /// The seconds the remaining bytes will take at the throughput measured
    /// since <paramref name="started"/>, or <see langword="null"/> when that
    /// rate has not held yet (warm-up, not started) or nothing is left.
    /// Never a fabricated estimate.
    /// </summary>
    internal static double? FromWindow(
        DateTimeOffset started, long remainingThen, DateTimeOffset now, long remainingNow)
    {
        if (remainingNow <= 0)
        {
            // Nothing left: no estimate. Checked before the warm-up read.
            return null;
        }
        var elapsedSeconds = (now - started).TotalSeconds;
        var done = remainingThen - remainingNow;
        if (elapsedSeconds < WarmupSeconds || done < WarmupBytes)
        {
            return null;
        }
        // For example, after 10 s with remaining down from 50,000,000 to 30,000,000 the rate is
        // 2,000,000 bytes per second, so 15 s are left; a remaining count that grew makes done
        // negative and fails the warm-up check.
        var bytesPerSecond = done / elapsedSeconds;
        return bytesPerSecond > 0 ? remainingNow / bytesPerSecond : null;
    }
}
