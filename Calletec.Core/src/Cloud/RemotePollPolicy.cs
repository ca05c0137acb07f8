/*
 * Chooses a polling interval for remote streams by first picking the attended or unattended
 * per-stream interval, then raising it to the spacing that keeps all streams together within the
 * shared sustained rate. RequestsPerSecondAt derives the aggregate rate from that same interval,
 * so the two methods always agree, and neither keeps any state.
 */
using System;
using System.Linq;

namespace Calletec.Core.Cloud;

/// <summary>Whether the owner is currently attending to the stream.</summary>
public enum PollAttention
{
    Unattended,

    Attended,
}

/// <summary>
/// How fast the client may poll a remote stream endpoint, derived from attention, running time
/// and the number of concurrent streams sharing the sustained request budget.
/// </summary>
public static class RemotePollPolicy
{
    /// <summary>Minimum spacing between requests: 2 s.</summary>
    public static TimeSpan MinimumRequestSpacing { get; } = TimeSpan.FromSeconds(2);

    /// <summary>Attended, before <see cref="LongRunningAfter"/>: 2 s cycles.</summary>
    public static TimeSpan AttendedInterval { get; } = TimeSpan.FromSeconds(2);

    /// <summary>Attended, after <see cref="LongRunningAfter"/>: 15 s cycles.</summary>
    public static TimeSpan AttendedLongRunningInterval { get; } = TimeSpan.FromSeconds(15);

    /// <summary>Unattended: 60 s cycles.</summary>
    public static TimeSpan UnattendedInterval { get; } = TimeSpan.FromSeconds(60);

    /// <summary>Running time after which attended polling switches to the long-running interval.</summary>
    public static TimeSpan LongRunningAfter { get; } = TimeSpan.FromMinutes(2);

    /// <summary>Typical number of concurrent streams.</summary>
    public const int TypicalConcurrentStreams = 4;

    /// <summary>Maximum number of concurrent streams.</summary>
    public const int MaxConcurrentStreams = 8;

    /// <summary>
    /// The aggregate request rate, in requests per second, implied by the interval for the given
    /// number of concurrent streams.
    /// </summary>
    public static double RequestsPerSecondAt(PollAttention attention, TimeSpan runningFor, int concurrentStreams)
    {
        // Counts of zero or below count as one stream. Because IntervalFor never returns less than
        // streams / SustainedRequestsPerSecond seconds, the result never exceeds
        // SustainedRequestsPerSecond.
        int streams = Math.Max(1, concurrentStreams);
        return streams / IntervalFor(attention, runningFor, streams).TotalSeconds;
    }

    /// <summary>
    /// The polling interval: the per-stream interval for the attention state and running time,
    /// stretched when needed so that all streams together stay within
    /// <see cref="SustainedRequestsPerSecond"/>.
    /// </summary>
    public static TimeSpan IntervalFor(PollAttention attention, TimeSpan runningFor, int concurrentStreams)
    {
        int streams = Math.Max(1, concurrentStreams);
        // The comparison is strict, so a running time of exactly two minutes already selects the
        // 15 s interval.
        TimeSpan perStream = attention == PollAttention.Attended
            ? (runningFor < LongRunningAfter ? AttendedInterval : AttendedLongRunningInterval)
            : UnattendedInterval;
        // This spacing caps the combined rate: 4 streams give 4 / 0.5 = 8 s, and 8 streams give 16
        // s.
        TimeSpan shared = TimeSpan.FromSeconds(streams / SustainedRequestsPerSecond);
        // The longer interval wins. Attended with 4 streams gives 8 s rather than 2 s, while
        // unattended keeps 60 s even with 8 streams.
        return perStream > shared ? perStream : shared;
    }

    /// <summary>The sustained request rate shared by all streams.</summary>
    public const double SustainedRequestsPerSecond = 0.5;
}
