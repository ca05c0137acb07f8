/*
 * Turns resolved briefs into the text of the batch file the generate script reads, one scene per
 * line. Encode depends on ResolvedBrief.Resolve having filled in seed, width and height, and
 * having refused prompts and negatives that would split or hide a line. It throws rather than
 * write a line with a value missing. Compose joins the encoded lines in the order given, so the
 * Nth line of the file is the Nth brief, which is the order pictures are matched back by.
 */
using System.Globalization;
using System.Text;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// Writes one batch line for one scene, and the whole file from a book's briefs.
/// </summary>
/// <remarks>
/// A line is the brief's prompt, then its frame and seed, then the sampler settings,
/// then the negative prompt, each option written with a leading space.
/// </remarks>
public static class SceneBatchLine
{
    /// <summary>
    /// The string the generate script splits a batch line on, with the spaces that make
    /// it an option boundary.
    /// </summary>
    public const string OptionSeparator = " --";

    /// <summary>
    /// Whether <paramref name="value"/> would be read by the script as options.
    /// </summary>
    /// <param name="value">The text to check.</param>
    /// <returns>True if it starts with "--" or carries the option separator inside it.</returns>
    public static bool CarriesOptionSeparator(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Used for the negative, which the line places straight after " --n ".
        return value.StartsWith("--", StringComparison.Ordinal) ||
               value.Contains(OptionSeparator, StringComparison.Ordinal);
    }

    /// <summary>
    /// The line one resolved brief is written as.
    /// </summary>
    /// <param name="brief">A brief after defaults have been filled in - see <see cref="ResolvedBrief"/>.</param>
    /// <param name="settings">The generation settings the book is locked to.</param>
    /// <returns>One line, without a trailing newline.</returns>
    /// <remarks>
    /// Every numeric value is written in the invariant culture regardless of the host's,
    /// so a guidance scale of 4.5 is never written with a comma.
    /// </remarks>
    public static string Encode(SceneBrief brief, RenderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(brief);
        ArgumentNullException.ThrowIfNull(settings);

        // ResolvedBrief always fills these three in; they are nullable only because the
        // request can leave them out and the request record is the type that says so.
        long seed = brief.Seed ?? throw new InvalidOperationException(
            "Brief " + brief.Index + " reached the batch encoder without a seed. Every brief is given one " +
            "during resolution, because the seed names the file and is the second key a saved picture is " +
            "correlated back to its scene by.");

        int width = brief.Width ?? throw new InvalidOperationException(
            "Brief " + brief.Index + " reached the batch encoder without a frame width.");

        int height = brief.Height ?? throw new InvalidOperationException(
            "Brief " + brief.Index + " reached the batch encoder without a frame height.");

        // The prompt is written exactly as given, untrimmed. With a 832 by 1216 frame, seed 42, 28
        // steps and guidance 4.5 the line reads "a sitter --w 832 --h 1216 --d 42 --s 28 --g 4.5".
        string line = brief.Prompt +
                      " --w " + Fmt(width) +
                      " --h " + Fmt(height) +
                      " --d " + Fmt(seed) +
                      " --s " + Fmt(settings.Steps) +
                      " --g " + Fmt(settings.GuidanceScale);

        // A blank negative writes no " --n " at all and skips the guidance check below, so a
        // sitting whose negative cannot act still encodes the briefs that carry none.
        if (string.IsNullOrWhiteSpace(brief.Negative))
        {
            return line;
        }

        // The exception stops the whole batch rather than writing a line whose stated negative
        // would be dropped.
        if (!settings.NegativePromptCanAct)
        {
            throw new InvalidOperationException(
                "Brief " + brief.Index + " carries a negative prompt and this sitting renders at guidance " +
                Fmt(settings.GuidanceScale) + ". The generate script builds a negative embedding only " +
                "above 1, so the value would be thrown away before it reached the sampler and the batch " +
                "file, the plan and the report would all state a suppression that never happened. Raise " +
                "the guidance above 1, or take the negative off.");
        }

        // The negative goes last because the script takes the rest of the line as its value; it is
        // appended untrimmed.
        return line + " --n " + brief.Negative;
    }

    /// <summary>
    /// The whole batch file: one line per resolved brief, in the order they are given,
    /// each ended by a newline - including the last one.
    /// </summary>
    /// <param name="briefs">The resolved briefs, in the same order the plan holds them.</param>
    /// <param name="settings">The generation settings the book is locked to.</param>
    public static string Compose(IReadOnlyList<SceneBrief> briefs, RenderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(briefs);
        ArgumentNullException.ThrowIfNull(settings);

        StringBuilder builder = new();
        foreach (SceneBrief brief in briefs)
        {
            // Uses '\n' rather than Environment.NewLine, so the file is identical on every host.
            // An empty list gives an empty string, and an exception from any Encode call
            // propagates, so no partial text is returned.
            builder.Append(Encode(brief, settings)).Append('\n');
        }

        return builder.ToString();
    }

    private static string Fmt(double value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Fmt(int value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Fmt(long value) => value.ToString(CultureInfo.InvariantCulture);
}
