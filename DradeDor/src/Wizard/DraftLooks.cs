/*
 * Runs every image's analysis through LookGrouper in one call, so each look is judged against the
 * whole set. The results are then mapped back by path.
 */
using Calletec.Core.Analysis;
using Calletec.Core.Evaluation;

namespace DradeDor.Wizard;

/// <summary>
/// The look each image's caption will carry, worked out from the session's whole set of images.
/// </summary>
internal static class DraftLooks
{
    /// <summary>Keyed on the image's path; a later image with the same path takes its place.</summary>
    internal static Dictionary<string, string> Of(IReadOnlyList<DraftImage> images)
    {
        ArgumentNullException.ThrowIfNull(images);
        List<ImageAnalysis> analyses = [];
        analyses.AddRange(images.Select(static image => image.AnalysisWithSource));
        IReadOnlyList<ImageAnalysis> looked = LookGrouper.Assign(analyses);
        Dictionary<string, string> byPath = new(images.Count, StringComparer.Ordinal);
        // looked is read at the same index as images, so Assign must return one result per input,
        // in input order. Ordinal keys keep paths that differ only in case apart.
        for (int i = 0; i < images.Count; i++) byPath[images[i].Path] = looked[i].Look;
        return byPath;
    }
}
