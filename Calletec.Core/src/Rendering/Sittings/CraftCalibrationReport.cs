/*
 * Renders a planned pass as two texts: a tab-separated summary of totals, seeds, segments and
 * refusals, and the CSV frame index. Both are built with explicit newline characters and
 * invariant-culture formatting, so the output does not vary with the host's line ending or locale.
 * Neither method changes the pass.
 */
#nullable enable

using System.Globalization;
using System.Text;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// The calibration pass written out: a tab-separated table of its seeds, segments and refusals, and
/// the CSV index of every frame it renders.
/// </summary>
public static class CraftCalibrationReport
{
    /// <summary>
    /// The pass's totals, its eight seeds, each segment with its chunk count, and each refusal.
    /// </summary>
    public static string SegmentTable(CraftCalibrationPass pass, int chunkSize)
    {
        ArgumentNullException.ThrowIfNull(pass);
        // Both checks run before any text is built, so a null pass or a chunk size of zero or less
        // throws instead of producing a partial table.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(chunkSize);

        var report = new StringBuilder();
        report.Append("# FR-C7's calibration pass: one subject held, one term varying, over the corpus\n");
        report.Append("# Eight seeds round robin, one plain baseline per seed, several sittings so a\n");
        report.Append("# stall costs one segment rather than the night\n");
        report.Append(string.Create(
            CultureInfo.InvariantCulture,
            $"pass\tprefix={pass.IdPrefix}\tsegments={pass.Segments.Count}\tframes={pass.FrameCount}\tterms={pass.TermFrameCount}\trefused={pass.Refused.Count}\tchunks={pass.ChunkCount(chunkSize)}\tchunkSize={chunkSize}\n"));

        // One line per seat, 0 to 7, giving the seed each seat draws from so a frame can be
        // matched back to it.
        for (var seat = 0; seat < 8; seat++)
        {
            report.Append(string.Create(
                CultureInfo.InvariantCulture,
                $"seed\t{seat}\t{CraftCalibrationSeeds.Eight[seat]}\n"));
        }

        // Segments appear in planning order, baseline first. Each shows its part number, such as
        // 1/2, and its own chunk count.
        foreach (var segment in pass.Segments)
        {
            report.Append(string.Create(
                CultureInfo.InvariantCulture,
                $"segment\t{segment.SittingId}\t{Axis(segment)}\t{segment.Part}/{segment.Parts}\tbriefs={segment.Briefs.Count}\tchunks={segment.ChunkCount(chunkSize)}\n"));
        }

        foreach (var refusal in pass.Refused)
        {
            report.Append(string.Create(
                CultureInfo.InvariantCulture,
                $"refusal\t{refusal.Term}\t{refusal.Kind}\t{refusal.Reason}\n"));
        }

        return report.ToString();
    }

    /// <summary>The pass's index as CSV, header first, one line per frame.</summary>
    public static string Index(CraftCalibrationPass pass)
    {
        ArgumentNullException.ThrowIfNull(pass);

        var csv = new StringBuilder();
        // The header comes first, then the rows in the pass's order, and ToCsv does each row's
        // quoting.
        csv.Append(CraftCalibrationIndexRow.CsvHeader).Append('\n');
        foreach (var row in pass.Index)
        {
            csv.Append(row.ToCsv()).Append('\n');
        }

        return csv.ToString();
    }

    /// <summary>
    /// A baseline segment gets a label here instead of its axis id, which the planner leaves empty.
    /// </summary>
    private static string Axis(CraftCalibrationSegment segment) =>
        segment.IsBaseline ? "(baseline)" : segment.AxisId;
}
