/*
 * Holds the planned calibration run as read-only lists: the segments to enqueue, the refused
 * terms, and one index row per frame. The planner builds it through the internal constructor. The
 * counts below are worked out from Segments each time they are read rather than stored, so they
 * always agree with the segments.
 */
#nullable enable

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// The whole set of segments the calibration pass plans, the index that reads its frames, and every
/// term the planner left out -- what it refuses, and says so.
/// </summary>
/// <remarks>
/// Public data the caller enqueues and the report reads, never the planner's working shape, so the
/// seeds and records stay internal.
/// </remarks>
public sealed class CraftCalibrationPass
{
    /// <summary>
    /// Keeps the lists as given, and the planner does not touch them after handing them over.
    /// </summary>
    internal CraftCalibrationPass(
        string idPrefix,
        IReadOnlyList<CraftCalibrationSegment> segments,
        IReadOnlyList<CraftCalibrationRefusal> refused,
        IReadOnlyList<CraftCalibrationIndexRow> index)
    {
        IdPrefix = idPrefix;
        Segments = segments;
        Refused = refused;
        Index = index;
    }

    /// <summary>
    /// What prefixes every segment id, so no two images of the pass collide.
    /// </summary>
    public string IdPrefix { get; }

    public IReadOnlyList<CraftCalibrationSegment> Segments { get; }

    /// <summary>
    /// Every term that could not be rendered and the reason. These add up: every term in the
    /// vocabulary is either in a segment or here, and a term screened or left without a clause is a
    /// word the pass did not say.
    /// </summary>
    public IReadOnlyList<CraftCalibrationRefusal> Refused { get; }

    /// <summary>
    /// Every image the pass renders, each with what it compared.
    /// </summary>
    public IReadOnlyList<CraftCalibrationIndexRow> Index { get; }

    /// <summary>How many images the pass queues: every segment's briefs, baselines included.</summary>
    public int FrameCount
    {
        get
        {
            var frames = 0;
            // Sums briefs across every segment, baseline included. A baseline of 8 with term
            // segments of 33 and 32 gives 73, and TermFrameCount then gives 65.
            foreach (var segment in Segments)
            {
                frames += segment.Briefs.Count;
            }

            return frames;
        }
    }

    /// <summary>
    /// How many of those a reading compares against a baseline: the frame count less the eight
    /// baselines.
    /// </summary>
    public int TermFrameCount => FrameCount - 8;

    /// <summary>
    /// How many queue entries render the pass in batches of <paramref name="chunkSize"/>: every
    /// segment has its own id prefix, so none runs into the next.
    /// </summary>
    public int ChunkCount(int chunkSize)
    {
        var chunks = 0;
        // Each segment is chunked on its own, so a batch never spans two segments. The total is
        // therefore the sum of the segments' counts, not the frame count divided by chunkSize.
        foreach (var segment in Segments)
        {
            chunks += segment.ChunkCount(chunkSize);
        }

        return chunks;
    }
}
