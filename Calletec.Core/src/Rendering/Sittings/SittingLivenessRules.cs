/*
 * Classifies a sitting plan by walking its briefs to tally recorded outcomes, then taking the
 * strongest proof of life: heartbeat, else newest completion, else header creation. Once stop and
 * finish are ruled out, silence since that proof, measured against the staleness window, separates
 * in-progress from interrupted.
 */
using System;
using System.Collections.Generic;

namespace Calletec.Core.Rendering.Sittings;

public static class SittingLivenessRules
{
    public const int StaleAfterMissedBeats = 10;

    public static TimeSpan HeartbeatInterval { get; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// With a 30-second interval, ten missed beats give a default window of 300 seconds.
    /// </summary>
    public static TimeSpan StaleAfter { get; } = HeartbeatInterval * StaleAfterMissedBeats;

    public static SittingLiveness Assess(SittingPlan plan, DateTimeOffset nowUtc, TimeSpan staleAfter, DateTimeOffset? machineStartedUtc = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (staleAfter < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(staleAfter), staleAfter, "A staleness window cannot be negative: every plan would read as interrupted, including the one being rendered right now.");
        }

        // One slot per outcome state, indexed by the state's integer value.
        int[] counts = new int[Enum.GetValues<SceneOutcomeState>().Length];
        int resolved = 0;
        DateTimeOffset? newest = null;
        foreach (SceneBrief brief in plan.Briefs)
        {
            // Only outcomes keyed by a brief's Index are counted, so outcomes for other indexes
            // are ignored.
            if (plan.Outcomes.TryGetValue(brief.Index, out SceneOutcome? outcome))
            {
                resolved++;
                counts[(int)outcome.State]++;
                // An outcome with no completion time still counts as resolved but cannot be the
                // newest proof.
                if (outcome.CompletedUtc is DateTimeOffset completedUtc && (newest is null || completedUtc > newest.Value))
                {
                    newest = completedUtc;
                }
            }
        }

        IReadOnlyList<SceneBrief> remaining = plan.Remaining;
        int firstRemainingOrdinal = OrdinalOfFirstRemaining(plan.Briefs, remaining);
        DateTimeOffset? lastAliveUtc;
        SittingLivenessEvidence evidence;
        if (plan.LastHeartbeatUtc is DateTimeOffset heartbeatUtc)
        {
            lastAliveUtc = heartbeatUtc;
            evidence = SittingLivenessEvidence.Heartbeat;
        }
        else if (newest is not null)
        {
            lastAliveUtc = newest;
            evidence = SittingLivenessEvidence.NewestOutcome;
        }
        else if (plan.Header?.CreatedUtc is DateTimeOffset createdUtc)
        {
            lastAliveUtc = createdUtc;
            evidence = SittingLivenessEvidence.HeaderCreated;
        }
        else
        {
            lastAliveUtc = null;
            evidence = SittingLivenessEvidence.NoEvidence;
        }

        // Clamped so a proof timestamp ahead of nowUtc reads as zero silence. Silence is null when
        // there is no evidence.
        TimeSpan? silence = lastAliveUtc is DateTimeOffset aliveUtc ? Max(nowUtc - aliveUtc, TimeSpan.Zero) : null;
        // Proof dated before machineStartedUtc marks the plan interrupted whatever the silence. An
        // omitted start time leaves this false.
        bool beforeMyPower = lastAliveUtc is DateTimeOffset lastAlive && machineStartedUtc is DateTimeOffset startedUtc && lastAlive < startedUtc;
        SittingLivenessState state;
        // A stop reason wins even when no scenes remain.
        if (plan.StopReason is not null)
        {
            state = SittingLivenessState.Stopped;
        }
        else if (plan.Briefs.Count == 0 || remaining.Count == 0)
        {
            state = SittingLivenessState.Finished;
        }
        else if (!beforeMyPower && silence is TimeSpan silent && silent < staleAfter)
        {
            state = SittingLivenessState.InProgress;
        }
        else
        {
            state = SittingLivenessState.Interrupted;
        }

        return new SittingLiveness(state, evidence, lastAliveUtc, silence, plan.StopReason, plan.Briefs.Count, resolved, remaining.Count, counts[(int)SceneOutcomeState.Made], counts[(int)SceneOutcomeState.Withheld], counts[(int)SceneOutcomeState.Failed], counts[(int)SceneOutcomeState.Cancelled], counts[(int)SceneOutcomeState.NotReached], firstRemainingOrdinal, plan.UnreadableLines);
    }

    /// <summary>
    /// Returns the 1-based position in briefs of the first remaining brief, matched by Index.
    /// Returns 0 when nothing remains or no brief matches.
    /// </summary>
    private static int OrdinalOfFirstRemaining(IReadOnlyList<SceneBrief> briefs, IReadOnlyList<SceneBrief> remaining)
    {
        if (remaining.Count == 0)
        {
            return 0;
        }

        int firstRemainingIndex = remaining[0].Index;
        for (int ordinalIndex = 0; ordinalIndex < briefs.Count; ordinalIndex++)
        {
            if (briefs[ordinalIndex].Index == firstRemainingIndex)
            {
                return ordinalIndex + 1;
            }
        }

        return 0;
    }

    private static TimeSpan Max(TimeSpan left, TimeSpan right)
        => left > right ? left : right;
}
