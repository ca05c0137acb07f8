/*
 * Walks the plan's heartbeats once, remembering the latest in-order beat, and records an
 * interruption for each gap to the next later beat that reaches the staleness window. Beats at or
 * before that latest one are skipped, so later gaps are measured from the furthest point reached.
 */
using System;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// A stretch in which the console had stopped talking.
/// </summary>
/// <param name="StoppedUtc">
/// The last instant the console was known to speak — the beat before the silence.
/// </param>
/// <param name="ResumedUtc">
/// The beat after it.
/// </param>
public sealed record SittingInterruption(DateTimeOffset StoppedUtc, DateTimeOffset ResumedUtc)
{
    /// <summary>What the stretch cost.</summary>
    public TimeSpan Cost => ResumedUtc - StoppedUtc;
}

/// <summary>
/// Finds the stretches in a <see cref="SittingPlan"/> in which the console was not talking.
/// </summary>
public static class SittingInterruptions
{
    /// <summary>
    /// The interrupted stretches, in the order they happened. Empty when every beat followed the
    /// one before it within <paramref name="staleAfter"/>.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<SittingInterruption> Find(SittingPlan plan, TimeSpan staleAfter)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (staleAfter <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(staleAfter), staleAfter,
                "A staleness window has to be positive, or every beat would follow an interruption.");
        }

        var interruptions = new System.Collections.Generic.List<SittingInterruption>();
        DateTimeOffset? previous = null;

        foreach (var beat in plan.Heartbeats)
        {
            // The first beat has nothing to compare with, so it only sets the baseline; an empty
            // plan yields an empty list.
            if (previous is not DateTimeOffset before)
            {
                previous = beat;
                continue;
            }

            // A beat that does not come after the previous one is ignored.
            if (beat <= before)
            {
                // previous stays unchanged, so with beats 10:00, 10:05, 10:04, 10:20 the next gap
                // runs from 10:05.
                continue;
            }

            // A gap exactly equal to staleAfter counts: with a ten-minute window, 10:05 to 10:15
            // is recorded.
            if (beat - before >= staleAfter)
            {
                interruptions.Add(new SittingInterruption(before, beat));
            }

            previous = beat;
        }

        return interruptions;
    }
}
