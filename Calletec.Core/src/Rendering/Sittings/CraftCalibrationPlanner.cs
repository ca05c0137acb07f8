/*
 * Builds the calibration pass from a vocabulary. It first makes one baseline segment of eight
 * term-free frames, then for each axis takes the terms that have a clause and splits them into
 * segments of at most 64. Each term frame is turned into a scene clause and a prompt and goes
 * through the content screen. A term with no clause, or with a screened prompt, becomes a refusal
 * instead. A frame's seed comes from its index within its segment, and each kept frame gets one
 * index row that names the baseline segment.
 */
#nullable enable

using System.Globalization;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// The planner of the calibration pass: eight seeds, one plain baseline per seed, and every term
/// in the vocabulary that composes a clause, each of them composed through the path the seed engine
/// composes a real sitting's frame -- same clause, same prompt, same screen. Trigger, descriptor and
/// LoRA multiplier are the caller's, so a frame renders the way a real frame does.
/// </summary>
/// <remarks>
/// Every term frame takes the seed of its seat, so a difference between it and that seat's plain
/// baseline is the term's.
/// </remarks>
/// <seealso cref="CraftCalibrationIndexRow"/>
public static class CraftCalibrationPlanner
{
    /// <summary>
    /// How many briefs one segment renders at most, so a stall costs one segment rather than the
    /// whole pass.
    /// </summary>
    public const int MaxSegmentBriefs = 64;

    /// <summary>
    /// The id the baseline segment takes beyond the pass's prefix.
    /// </summary>
    public const string BaselineSuffix = "baseline";

    /// <summary>
    /// The frame every calibration image takes.
    /// </summary>
    public static SceneShape Shape => SceneShapes.Square;

    /// <summary>The size every calibration image takes.</summary>
    public static SceneSize Size => SceneSizes.Default;

    /// <summary>
    /// Plans the whole pass: one segment of eight baselines, then per axis as many segments of at most
    /// <see cref="MaxSegmentBriefs"/> briefs as its terms need.
    /// </summary>
    public static CraftCalibrationPass Plan(
        string idPrefix,
        CraftVocabulary vocabulary,
        IContentFilter filter,
        string trigger,
        string descriptor,
        double loraMultiplier)
    {
        // The vocabulary, the filter and a non-blank trigger are required, while descriptor goes
        // on to the prompt unchecked.
        ArgumentNullException.ThrowIfNull(vocabulary);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentException.ThrowIfNullOrWhiteSpace(trigger);

        // The prefix is checked before anything is composed, so a bad prefix fails with no partial
        // plan.
        if (!CraftReference.IsKebabId(idPrefix))
        {
            throw new ArgumentException(
                $"The calibration id prefix \"{idPrefix}\" is not a kebab id, and every segment id is built from it and used as a directory name.",
                nameof(idPrefix));
        }

        // Built once with no owner boundaries and reused for every term's screen call.
        var lists = CraftExclusionScreen.For(CraftOwnerBoundaries.None, vocabulary);
        // Every term row names this id as its baseline, so it is fixed before any term segment is
        // planned.
        var baselineId = idPrefix + "-" + BaselineSuffix;
        var segments = new List<CraftCalibrationSegment>();
        var refused = new List<CraftCalibrationRefusal>();
        var index = new List<CraftCalibrationIndexRow>();

        var baseline = Baseline(baselineId, vocabulary, trigger, descriptor, loraMultiplier);
        segments.Add(baseline);
        // Baseline rows go into the index first, one per brief and with no term. The CSV therefore
        // opens with the frames the term rows refer back to.
        for (var seat = 0; seat < baseline.Briefs.Count; seat++)
        {
            index.Add(Row(baselineId, baseline.Briefs[seat], baselineId, CraftCalibrationIndexRow.BaselineKind, null));
        }

        foreach (var axis in vocabulary.Axes)
        {
            // Collects only the axis's terms that have a clause. Slicing happens afterwards, so
            // terms refused here do not count toward segment sizes.
            var references = new List<CraftReference>();
            foreach (var term in axis.Terms)
            {
                var reference = new CraftReference(axis.Id, term.Id);
                // A blank clause would leave the prompt equal to the baseline's, so the term is
                // refused here and never screened.
                if (string.IsNullOrWhiteSpace(term.Clause))
                {
                    refused.Add(new CraftCalibrationRefusal(
                        reference,
                        CraftCalibrationRefusalKind.NoClause,
                        "The term composes no clause, so its brief would be the plain baseline written a second time and the frame would say nothing about the term."));
                    continue;
                }

                references.Add(reference);
            }

            foreach (var (part, parts, slice) in Slice(references))
            {
                // An axis split in two has parts of 2, so its ids end in -1 and -2, while a single
                // part gets no suffix.
                var sittingId = SegmentId(idPrefix, axis.Id, part, parts);
                var briefs = new List<CraftComposedBrief>(slice.Count);
                foreach (var reference in slice)
                {
                    // The index is the number of briefs kept so far, not the term's position in
                    // the slice. If the second term is screened, the third takes index 1 and with
                    // it seat 1's seed, so the kept frames stay numbered without gaps.
                    var briefIndex = briefs.Count;
                    var scheduled = Drawn(briefIndex, new[] { reference }, loraMultiplier);
                    var clause = CraftSceneClause.Compose(scheduled, vocabulary);
                    var prompt = RenderPrompt.Compose(trigger, descriptor, clause);
                    var screened = CraftPromptWriter.Screen(
                        briefIndex,
                        0,
                        scheduled,
                        clause,
                        prompt,
                        filter,
                        lists);
                    // A non-null result is a refusal with its reason, so the term is recorded and
                    // dropped, leaving its index free for the next term.
                    if (screened is not null)
                    {
                        refused.Add(new CraftCalibrationRefusal(
                            reference,
                            CraftCalibrationRefusalKind.Screened,
                            screened.Reason));
                        continue;
                    }

                    briefs.Add(new CraftComposedBrief(
                        briefIndex,
                        clause,
                        prompt,
                        scheduled.Seed,
                        1,
                        scheduled));
                }

                // If every term of a slice is screened, no segment is added, so a split axis can
                // show 1/3 and 3/3 with no 2/3.
                if (briefs.Count == 0)
                {
                    continue;
                }

                segments.Add(new CraftCalibrationSegment(sittingId, axis.Id, part, parts, briefs));
                foreach (var brief in briefs)
                {
                    index.Add(Row(
                        sittingId,
                        brief,
                        baselineId,
                        CraftCalibrationIndexRow.TermKind,
                        brief.Drawn.Terms[0]));
                }
            }
        }

        return new CraftCalibrationPass(idPrefix, segments, refused, index);
    }

    /// <summary>
    /// A segment's own id under the pass's prefix. A dotted id (<c>S.focal-crop</c>) becomes a
    /// kebab id, because an id is a directory name and <c>
    /// craft-calibration-S.focal-crop</c> would look like a file.
    /// </summary>
    public static string SegmentId(string idPrefix, string axisId, int part, int parts)
    {
        ArgumentNullException.ThrowIfNull(idPrefix);
        ArgumentNullException.ThrowIfNull(axisId);

        // Dots become dashes so the id stays a plain directory name. Prefix craft-calibration,
        // axis S.focal-crop and part 1 of 2 give craft-calibration-S-focal-crop-1.
        var id = $"{idPrefix}-{axisId.Replace('.', '-')}";
        return parts > 1 ? $"{id}-{part.ToString(CultureInfo.InvariantCulture)}" : id;
    }

    /// <summary>
    /// The eight plain prompts the round robin is measured from, in seed order.
    /// </summary>
    private static CraftCalibrationSegment Baseline(
        string sittingId,
        CraftVocabulary vocabulary,
        string trigger,
        string descriptor,
        double loraMultiplier)
    {
        var briefs = new List<CraftComposedBrief>(8);
        // Eight frames with indexes 0 to 7, each with an empty term list, so each seed has a
        // prompt with no term clause to compare against.
        for (var index = 0; index < 8; index++)
        {
            var scheduled = Drawn(index, [], loraMultiplier);
            var clause = CraftSceneClause.Compose(scheduled, vocabulary);
            var prompt = RenderPrompt.Compose(trigger, descriptor, clause);
            briefs.Add(new CraftComposedBrief(index, clause, prompt, scheduled.Seed, 1, scheduled));
        }

        // An empty axis id and part 1 of 1 mark the single baseline segment.
        return new CraftCalibrationSegment(sittingId, string.Empty, 1, 1, briefs);
    }

    /// <summary>
    /// One calibration frame as the seed engine would draw it: the same constructor the engine's
    /// own briefs pass through, so the trailing optionals can never silently disagree with a real
    /// brief.
    /// </summary>
    private static CraftScheduledBrief Drawn(
        int index,
        IReadOnlyList<CraftReference> terms,
        double loraMultiplier) =>
        new(
            index,
            terms,
            Shape,
            Size,
            loraMultiplier,
            CraftCalibrationSeeds.For(index),
            1,
            CraftCompatibilityAssessment.Free);

    /// <summary>
    /// The axis's references, split into near-equal groups of at most
    /// <see cref="MaxSegmentBriefs"/>, so no segment is a runt and none is over the cap:
    /// 65 references give segments of 33 and 32, not one of 64 and one of 1.
    /// </summary>
    private static List<(int Part, int Parts, List<CraftReference> Slice)> Slice(List<CraftReference> references)
    {
        var slices = new List<(int, int, List<CraftReference>)>();
        // An axis with no terms left yields no slices and so adds no segment. It also keeps the
        // division below from dividing by zero.
        if (references.Count == 0)
        {
            return slices;
        }

        // Ceiling division gives the fewest parts that keep each one at 64 or under, and the
        // remainder then adds one to each of the first parts. For 129 references this gives 3
        // parts of size 43 with remainder 0, so 43, 43 and 43.
        var parts = (references.Count + MaxSegmentBriefs - 1) / MaxSegmentBriefs;
        var size = references.Count / parts;
        var remainder = references.Count % parts;

        var start = 0;
        for (var part = 0; part < parts; part++)
        {
            var length = size + (part < remainder ? 1 : 0);
            slices.Add((part + 1, parts, references.GetRange(start, length)));
            start += length;
        }

        return slices;
    }

    /// <summary>
    /// The image's comparison with its seed written down, so one calibration prompt can be re-run
    /// from the archive alone.
    /// </summary>
    private static CraftCalibrationIndexRow Row(
        string sittingId,
        CraftComposedBrief brief,
        string baselineId,
        string kind,
        CraftReference? term)
    {
        // The seat is computed from the brief's index in the same way for baseline and term rows.
        var seat = CraftCalibrationSeeds.SeatOf(brief.Index);
        // The seat is also used as the baseline index, which matches the baseline segment, whose
        // brief indexes run 0 to 7. A null term leaves the axis and term columns empty.
        return new CraftCalibrationIndexRow(
            kind,
            sittingId,
            brief.Index,
            seat,
            brief.Seed,
            term?.AxisId ?? string.Empty,
            term?.TermId ?? string.Empty,
            baselineId,
            seat,
            brief.Prompt);
    }
}
