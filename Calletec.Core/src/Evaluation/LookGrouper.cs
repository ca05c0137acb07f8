/*
 * Gives each analysis a look label by comparing colour lists. Video frames are grouped per source
 * video and walked in time order, with a new scene counted wherever the colours move too far from
 * the previous coloured frame. Photographs are grouped per capture date and matched against each
 * scene's first colours. Photographs from the same date that fall inside the distance threshold of
 * a scene share its number. The result is a copy of the input list, in the same order, with Look
 * filled in.
 */
using Calletec.Core.Analysis;

namespace Calletec.Core.Evaluation;

/// <summary>
/// Decides which scenes belong together by how alike their colours are. Frames of one video are read in order,
/// and a new scene starts where the colours part ways from the last coloured frame. Photographs are read one
/// calendar day at a time, and each joins the first of that day's scenes whose colours it stays close to.
/// </summary>
public static class LookGrouper
{
    /// <summary>
    /// Tags every analysis with its look: "video:{name}#{scene}" for frames taken from a video, and
    /// "day:{yyyy-MM-dd}#{scene}" or "undated#{scene}" for photographs. Undated photographs without colours
    /// are left untagged.
    /// </summary>
    public static IReadOnlyList<ImageAnalysis> Assign(IReadOnlyList<ImageAnalysis> analyses)
    {
        ArgumentNullException.ThrowIfNull(analyses);

        // Indexed like the input so labels can be written back by position; an entry stays null
        // where no label is given.
        var looks = new string[analyses.Count];

        // Grouping indexes rather than analyses keeps each item's original position.
        foreach (var video in Enumerable.Range(0, analyses.Count)
            .Where(i => analyses[i].SourceVideo is not null)
            .GroupBy(i => analyses[i].SourceVideo!, StringComparer.Ordinal))
        {
            var scene = 0;
            // Holds only the most recent coloured frame's colours, so each frame is compared with
            // its coloured predecessor, not with the start of its scene. Colourless frames before
            // the first coloured one land in scene 0.
            IReadOnlyList<double>? leaders = null;
            // Frames without a timestamp sort after timed ones; frame name and then path break
            // ties so the order is repeatable.
            foreach (var i in video
                .OrderBy(i => analyses[i].SourceAtMilliseconds ?? long.MaxValue)
                .ThenBy(i => analyses[i].SourceFrame, FrameNameOrder.Instance)
                .ThenBy(i => analyses[i].Path, StringComparer.Ordinal))
            {
                var colours = analyses[i].LookColours;
                if (colours is not null)
                {
                    // Example: a distance of 0.5 exceeds 0.35 and starts the next scene. A NaN
                    // distance from lists of different lengths compares false, so the scene
                    // continues.
                    if (leaders is not null && Apart(leaders, colours))
                        scene++;
                    leaders = colours;
                }
                looks[i] = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"video:{video.Key}#{scene}");
            }
        }

        foreach (var day in Enumerable.Range(0, analyses.Count).Where(i => analyses[i].SourceVideo is null)
            .GroupBy(i => analyses[i].CapturedAt is { } at ? (DateTime?)at.Date : null))
        {
            var label = day.Key is { } at
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"day:{at:yyyy-MM-dd}")
                : "undated";
            // Keeps the first colours of each scene found so far that day, so a photo is measured
            // against each scene's founding photo.
            var leaders = new List<IReadOnlyList<double>>();
            foreach (var i in day
                .OrderBy(i => analyses[i].CapturedAt ?? DateTime.MinValue)
                .ThenBy(i => analyses[i].Path, StringComparer.Ordinal))
            {
                var colours = analyses[i].LookColours;
                int scene;
                // A dated photo without colours goes to scene 0; an undated one is skipped and
                // keeps a null look.
                if (colours is null) { if (day.Key is null) continue; scene = 0; }
                else
                {
                    // FindIndex returns the earliest close scene, so an earlier scene wins over a
                    // later one.
                    scene = leaders.FindIndex(leader => !Apart(leader, colours));
                    if (scene < 0) { scene = leaders.Count; leaders.Add(colours); }
                }
                looks[i] = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{label}#{scene}");
            }
        }

        // The with expression copies each record with only Look changed.
        return [.. analyses.Select((a, i) => a with { Look = looks[i] })];
    }

    /// <summary>
    /// How far apart two frames' colours are: half the summed absolute difference of their bins. NaN where the
    /// two lists differ in length or are empty.
    /// </summary>
    public static double ColourDistance(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        if (a.Count != b.Count || a.Count == 0) return double.NaN;
        var sum = 0.0;
        for (var i = 0; i < a.Count; i++) sum += Math.Abs(a[i] - b[i]);
        // Example: [0.5, 0.5] against [1, 0] sums to 1.0, giving 0.5. For two lists that each sum
        // to 1, the result lies between 0 and 1.
        return sum / 2.0;
    }

    // Colours further apart than this belong to different scenes.
    private static bool Apart(IReadOnlyList<double> a, IReadOnlyList<double> b) => ColourDistance(a, b) > 0.35;

    /// <summary>
    /// Frame names ordered with their runs of digits compared as the numbers they are: leading zeros are
    /// skipped, a longer run of significant digits sorts after a shorter one, and runs of the same length
    /// compare ordinally. Null names sort last.
    /// </summary>
    private sealed class FrameNameOrder : IComparer<string?>
    {
        public static readonly FrameNameOrder Instance = new();

        public int Compare(string? x, string? y)
        {
            // A null sorts after any string, and two nulls are equal.
            if (x is null || y is null) return x is null ? (y is null ? 0 : 1) : -1;
            var i = 0;
            var j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
                {
                    var a = SkipZeros(x, i);
                    var b = SkipZeros(y, j);
                    var aEnd = DigitsEnd(x, a);
                    var bEnd = DigitsEnd(y, b);
                    // Example: in frame9 against frame10, one significant digit is shorter than
                    // two, so frame9 comes first.
                    if (aEnd - a != bEnd - b) return (aEnd - a).CompareTo(bEnd - b);
                    if (string.CompareOrdinal(x, a, y, b, aEnd - a) is var cmp and not 0) return cmp;
                    i = aEnd;
                    j = bEnd;
                }
                else if (x[i].CompareTo(y[j]) is var c and not 0) return c;
                else { i++; j++; }
            }
            // Where the shorter remainder sorts first and remainders match, the ordinal tie-break
            // still separates names like 007 and 7, which compare equal as numbers.
            return (x.Length - i).CompareTo(y.Length - j) is var lengths and not 0 ? lengths : string.CompareOrdinal(x, y);
        }

        private static int SkipZeros(string s, int at) { while (at < s.Length && s[at] == '0') at++; return at; }
        private static int DigitsEnd(string s, int at) { while (at < s.Length && char.IsAsciiDigit(s[at])) at++; return at; }
    }
}
