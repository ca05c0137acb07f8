/*
 * Describes one calibration frame as a flat record and turns it into one CSV line for the frame
 * index. The planner builds one row per kept brief, and the report writes CsvHeader once and then
 * each row's ToCsv. The column order of CsvHeader and ToCsv must stay the same, or the file will
 * not read back. Every field is quoted, numbers included, and numbers are written in the invariant
 * culture so the file comes out the same on any machine.
 */
#nullable enable

using System.Globalization;
using System.Text;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// One calibration image, and the one fact that makes it readable against the rest of the corpus.
/// </summary>
/// <param name="Kind">
/// <see cref="BaselineKind"/> for the plain prompts and <see cref="TermKind"/> for those carrying a
/// term. The calibration is a set of comparisons, every term against its own seat's baseline, so a
/// frame is read against the one it was built from.
/// </param>
/// <param name="SittingId">The segment the image rendered into.</param>
/// <param name="Index">The frame's index within its segment.</param>
/// <param name="Seat">
/// Which of the eight seeds drew the frame, so a comparison with the term withheld is the same picture
/// in the same seat. Without this a reading compares across seeds and is reading chance.
/// </param>
/// <param name="Seed">The full seed, so a picture reproduces what queued it.</param>
/// <param name="AxisId">The axis the term comes from, empty for a baseline.</param>
/// <param name="TermId">The term, empty for a baseline.</param>
/// <param name="BaselineSittingId">The segment holding this seat's plain baseline.</param>
/// <param name="BaselineIndex">That baseline's index within its segment.</param>
/// <param name="Prompt">The prompt the frame rendered, so a reading never regenerates one.</param>
public sealed record CraftCalibrationIndexRow(
    string Kind,
    string SittingId,
    int Index,
    int Seat,
    long Seed,
    string AxisId,
    string TermId,
    string BaselineSittingId,
    int BaselineIndex,
    string Prompt)
{
    /// <summary>
    /// The two values Kind takes. The planner passes one of these, and the CSV writes it unchanged.
    /// </summary>
    public const string BaselineKind = "baseline";

    public const string TermKind = "term";

    /// <summary>
    /// Column names in the exact order ToCsv writes its fields, so adding or moving a column means
    /// changing both.
    /// </summary>
    public static string CsvHeader =>
        "kind,sitting,index,seat,seed,axis,term,baselineSitting,baselineIndex,prompt";

    /// <summary>
    /// This row as one physical CSV line, with its free text RFC 4180 quoted. The prompt carries the
    /// corpus's own words, which contain the commas that would split it and the quotes that would
    /// terminate it, so writing these columns bare produces a file whose rows do not line up.
    /// </summary>
    public string ToCsv()
    {
        var line = new StringBuilder();
        // This order is the file's column order. Seed is a long, so it is formatted inline rather
        // than through Number.
        Field(line, Kind);
        Field(line, SittingId);
        Field(line, Number(Index));
        Field(line, Number(Seat));
        Field(line, Seed.ToString(CultureInfo.InvariantCulture));
        Field(line, AxisId);
        Field(line, TermId);
        Field(line, BaselineSittingId);
        Field(line, Number(BaselineIndex));
        Field(line, Prompt);
        return line.ToString();
    }

    /// <summary>
    /// A quoted field, its quotes doubled, and a comma before it only when the line already holds one.
    /// </summary>
    private static void Field(StringBuilder line, string value)
    {
        // Every earlier field leaves at least its two quotes behind, so after the first call the
        // length is never zero, even when that first value was empty.
        if (line.Length > 0)
        {
            line.Append(',');
        }

        // Every field is quoted, not only those holding commas, so the writer has no special case:
        // the value a "b", c is written as "a ""b"", c".
        line.Append('"').Append(value.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
    }

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
