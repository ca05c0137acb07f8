/*
 * Draws sittings from a schedule, renders each into a prompt, screens it and redraws on refusal
 * until a prompt passes, the attempts run out or the schedule stops. Next drives one sitting: it
 * asks CraftScheduler for a draw, composes the scene clause and full prompt, runs Refuse, and
 * hands back the advanced state with any refusals. Compose calls Next in a loop, feeding each
 * returned state into the next call, and gathers briefs, refusals, the count of dropped sittings
 * and the stop reason. Callers of Next must pass back the state it returns, or the same draws
 * repeat.
 */
using System.Globalization;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// Turns drawn sittings into the wording a job is submitted with, and into the reason a stop came.
/// </summary>
/// <remarks>
/// <para>
/// When the filters refuse a candidate, the next draw is tried for the same sitting and the
/// refusal along the way is kept. Prompts are never edited: a candidate that keeps refusing
/// exhausts into an unsubmittable sitting, so a composed brief is always the wording that was
/// screened rather than a patched copy of it.
/// </para>
/// <para>
/// A refusal is reported against the planned sitting. A sitting that produces no brief hands its
/// index on to the next drawn sitting.
/// </para>
/// <para>
/// The first draw for a sitting takes the plain seed from <see cref="SceneSeeds.Derive"/>; each
/// redraw takes its seed from <see cref="SceneSeeds.DeriveAttempt"/> with its attempt number.
/// </para>
/// </remarks>
public static class CraftPromptWriter
{
    /// <summary>
    /// The redraw cap: the number of draws tried for one sitting before it is given up. Without a
    /// bound a vocabulary that always drew a screened question would never end the batch.
    /// </summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// Writes the next drawn sitting at <paramref name="schedule"/>'s seed position.
    /// </summary>
    /// <param name="schedule">The requested schedule, the same one the caller uses to build its plan.</param>
    /// <param name="state">
    /// The state carried between calls; the caller keeps <see cref="CraftCompositionStep.State"/>
    /// and feeds it back in.
    /// </param>
    /// <param name="planIndex">
    /// The index the schedule would give this draw were nothing dropped while producing it;
    /// redraws derive from it and it is the index refusals are reported against.
    /// </param>
    /// <param name="filter">The same boundary the generation job passes through.</param>
    /// <param name="screen">Built once from the owner-set vocabulary; see <see cref="CraftExclusionScreen"/>.</param>
    /// <param name="trigger">The LoRA trigger word; see <see cref="RenderPrompt"/>.</param>
    /// <param name="descriptor">Wording that applies to the whole sitting; see <see cref="CraftSceneClause.Compose"/>.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="planIndex"/> is negative.</exception>
    public static CraftCompositionStep Next(
        CraftSchedule schedule,
        CraftScheduleState state,
        int planIndex,
        IContentFilter filter,
        CraftExclusionScreen screen,
        string trigger,
        string? descriptor = null)
    {
        // All guards run before any draw, so a bad argument throws without consuming scheduler
        // state.
        ArgumentNullException.ThrowIfNull(schedule);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentException.ThrowIfNullOrWhiteSpace(trigger);
        ArgumentOutOfRangeException.ThrowIfNegative(planIndex);

        // The vocabulary is read once and used to turn every draw in this call into a scene
        // clause.
        var vocabulary = schedule.Relation.Vocabulary;
        var refusals = new List<CraftPromptRefusal>();
        var cursor = state;
        // Each pass takes a fresh draw from the scheduler, so a redraw is a different brief and
        // not the refused one reworded.
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            var step = CraftScheduler.Next(schedule, cursor);
            if (step.Brief is null)
            {
                // The scheduler gave no brief, so the cursor is returned unchanged together with
                // its stop reason. Refusals gathered on earlier attempts in this call are still
                // reported alongside that stop.
                return new CraftCompositionStep(null, cursor, refusals, step.Stop);
            }

            // The cursor advances before screening, so a refused draw is spent and the next
            // attempt draws past it.
            cursor = step.State;
            var scene = CraftSceneClause.Compose(step.Brief, vocabulary);
            var prompt = RenderPrompt.Compose(trigger, descriptor, scene);
            // Every attempt reports against the same planIndex, so all refusals for one sitting
            // share one index and differ only by attempt.
            var refusal = Refuse(planIndex, attempt, step.Brief, scene, prompt, filter, screen);
            if (refusal is null)
            {
                // The seed depends only on the sitting id, plan index and attempt. A prompt that
                // passes on attempt 0 at index 4 takes Derive(id, 4); one passing on attempt 2
                // takes DeriveAttempt(id, 4, 2). The brief records attempt + 1 draws used, 3 in
                // that case.
                var seed = attempt == 0
                    ? SceneSeeds.Derive(schedule.SittingId, planIndex)
                    : SceneSeeds.DeriveAttempt(schedule.SittingId, planIndex, attempt);
                return new CraftCompositionStep(
                    new CraftComposedBrief(planIndex, scene, prompt, seed, attempt + 1, step.Brief),
                    cursor,
                    refusals,
                    null);
            }

            refusals.Add(refusal);
        }

        // All MaxAttempts draws were refused. Both the brief and the stop are null, which is how
        // Compose tells a dropped sitting from a stop.
        return new CraftCompositionStep(null, cursor, refusals, null);
    }

    /// <summary>
    /// Writes the next drawn sitting and screens it against the owner-set boundaries.
    /// </summary>
    /// <remarks>
    /// This overload builds a fresh <see cref="CraftExclusionScreen"/> on every call; a loop
    /// composing many sittings should build one screen and use the overload that takes it.
    /// </remarks>
    /// <param name="schedule">The requested schedule, the same one the caller uses to build its plan.</param>
    /// <param name="state">The state carried between calls.</param>
    /// <param name="planIndex">The index the schedule would give this draw with nothing dropped.</param>
    /// <param name="filter">The boundary the generation job passes through.</param>
    /// <param name="boundaries">The owner's settled boundaries.</param>
    /// <param name="trigger">The LoRA trigger word; see <see cref="RenderPrompt"/>.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="planIndex"/> is negative.</exception>
    public static CraftCompositionStep Next(
        CraftSchedule schedule,
        CraftScheduleState state,
        int planIndex,
        IContentFilter filter,
        CraftOwnerBoundaries boundaries,
        string trigger)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        ArgumentNullException.ThrowIfNull(boundaries);

        // The screen is rebuilt on each call, and no descriptor is passed, so prompts composed
        // here carry only the trigger and scene.
        return Next(schedule, state, planIndex, filter, CraftExclusionScreen.For(boundaries, schedule.Relation.Vocabulary), trigger);
    }

    /// <summary>
    /// Writes a whole requested schedule: every sitting the vocabulary yields, in order, and the
    /// reason drawing stopped.
    /// </summary>
    /// <remarks>
    /// A stop reached by drawing out the rest is recorded on the plan whether or not any sitting
    /// was drawn: exhaustion is part of what the vocabulary yields, and an empty schedule is not
    /// the same thing as a schedule whose draws were all refused.
    /// </remarks>
    /// <param name="schedule">The requested schedule and the LoRA it renders through.</param>
    /// <param name="filter">The boundary the generation job passes through.</param>
    /// <param name="screen">The owner's settled boundaries as the checker reads them.</param>
    /// <param name="trigger">The LoRA trigger word; see <see cref="RenderPrompt"/>.</param>
    /// <param name="descriptor">Wording that applies to the whole sitting; see <see cref="CraftSceneClause.Compose"/>.</param>
    public static CraftComposedPlan Compose(
        CraftSchedule schedule,
        IContentFilter filter,
        CraftExclusionScreen screen,
        string trigger,
        string? descriptor = null)
    {
        ArgumentNullException.ThrowIfNull(schedule);

        // The state starts at the schedule's beginning and is replaced by each step's state, so
        // each draw continues where the previous call left off.
        var state = CraftScheduleState.Start(schedule);
        var briefs = new List<CraftComposedBrief>();
        var rewritten = new List<CraftPromptRefusal>();
        var dropped = 0;
        // planIndex advances only when a brief is produced. If sitting 0 passes and the next draw
        // is dropped after three refusals, those refusals are reported at index 1, and the
        // following sitting that passes is also written at index 1.
        var planIndex = 0;
        while (true)
        {
            var step = Next(schedule, state, planIndex, filter, screen, trigger, descriptor);
            state = step.State;
            // Refusals are kept from every step, whether it ended in a brief, a drop or a stop, in
            // the order they were tried.
            foreach (var refusal in step.Rewritten)
            {
                rewritten.Add(refusal);
            }

            if (step.Brief is not null)
            {
                briefs.Add(step.Brief);
                planIndex++;
                continue;
            }

            // A stop ends the plan with whatever briefs were already produced, including none when
            // the first draw already had a stop.
            if (step.Stop is not null)
            {
                return new CraftComposedPlan(briefs, rewritten, dropped, step.Stop);
            }

            // The attempt cap ended on a refusal, so this draw produced no brief: the same
            // slot that would hand its index to the next drawn sitting.
            dropped++;
        }
    }

    /// <summary>
    /// Writes a whole requested schedule, screening against the owner-set boundaries.
    /// </summary>
    public static CraftComposedPlan Compose(
        CraftSchedule schedule,
        IContentFilter filter,
        CraftOwnerBoundaries boundaries,
        string trigger,
        string? descriptor = null)
    {
        // Unlike the other boundaries overload, the descriptor is passed through here.
        ArgumentNullException.ThrowIfNull(schedule);
        ArgumentNullException.ThrowIfNull(boundaries);

        return Compose(schedule, filter, CraftExclusionScreen.For(boundaries, schedule.Relation.Vocabulary), trigger, descriptor);
    }

    /// <summary>
    /// Screens one composed prompt, for a wording that did not come through <see cref="Next"/>.
    /// </summary>
    /// <param name="planIndex">The sitting the reason is reported against.</param>
    /// <param name="attempt">The draw the reason is reported against, counted from zero.</param>
    public static CraftPromptRefusal? Screen(
        int planIndex,
        int attempt,
        CraftScheduledBrief drawn,
        string scene,
        string prompt,
        IContentFilter filter,
        CraftExclusionScreen screen)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentOutOfRangeException.ThrowIfNegative(planIndex);
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);

        // The arguments are checked here because Refuse itself checks nothing; Next validates
        // before it reaches Refuse.
        return Refuse(planIndex, attempt, drawn, scene, prompt, filter, screen);
    }

    private static CraftPromptRefusal? Refuse(
        int planIndex,
        int attempt,
        CraftScheduledBrief drawn,
        string scene,
        string prompt,
        IContentFilter filter,
        CraftExclusionScreen screen)
    {
        // The checks run in a fixed order and the first that fails is the only refusal reported,
        // so a candidate over budget is never sent to the filter.
        var estimated = CraftPromptTokens.Estimate(prompt);
        // The budget is compared against an estimate, not a real token count. Prompts above 507
        // are refused outright, never trimmed.
        if (estimated > 507)
        {
            return new CraftPromptRefusal(
                planIndex,
                attempt,
                CraftPromptRefusalKind.TokenBudget,
                "The composed prompt is estimated at " + estimated.ToString(CultureInfo.InvariantCulture)
                    + " tokens, above the budget of " + 507.ToString(CultureInfo.InvariantCulture)
                    + ". It is refused rather than shortened.",
                [],
                drawn);
        }

        // The whole prompt, trigger and descriptor included, goes to the filter; a missing reason
        // is replaced with a fixed phrase.
        var result = filter.Screen(prompt);
        if (!result.Allowed)
        {
            return new CraftPromptRefusal(
                planIndex,
                attempt,
                CraftPromptRefusalKind.ContentFilter,
                "The content filter refused the composed prompt: " + (result.Reason ?? "no reason was given") + ".",
                result.MatchedTerms,
                drawn);
        }

        // The match is ordinal and needs a leading space, so a prompt that begins with "--" or has
        // "--" inside a word is not caught here.
        if (prompt.Contains(" --", StringComparison.Ordinal))
        {
            return new CraftPromptRefusal(
                planIndex,
                attempt,
                CraftPromptRefusalKind.LineFormat,
                "The composed prompt carries the batch-file option separator, so the render side would read the "
                    + "second half of it as options. It is refused rather than edited.",
                [" --"],
                drawn);
        }

        // Any position of zero or more means a line boundary was found, and that position is
        // quoted in the reason.
        var boundary = PromptLineBoundaries.IndexOfAny(prompt);
        if (boundary >= 0)
        {
            return new CraftPromptRefusal(
                planIndex,
                attempt,
                CraftPromptRefusalKind.LineFormat,
                "The composed prompt carries a line boundary at position " + boundary.ToString(CultureInfo.InvariantCulture)
                    + ", so the batch file would split there and the whole batch would be refused. It is refused rather than edited.",
                [],
                drawn);
        }

        // Only the scene clause is matched against the owner's exclusions; the trigger and
        // descriptor are not screened for them.
        var matches = screen.Matches(scene);
        if (matches.Count > 0)
        {
            return new CraftPromptRefusal(
                planIndex,
                attempt,
                CraftPromptRefusalKind.ExcludedTerm,
                "The composed clause names wording the owner excluded: " + string.Join(", ", matches) + ".",
                matches,
                drawn);
        }

        // A null result means the candidate passed every check and may be submitted as composed.
        return null;
    }
}
