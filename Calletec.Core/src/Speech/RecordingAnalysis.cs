/*
 * Reads a cached analysis of one recording from JSON into a record of its words, speakers and
 * parts, keeping a part only if it checks out against the words. Parse reads the words first, then
 * the range of part lengths, and only then the parts. That order matters because IsWhole tests
 * each part against both the word list and that range. WithinRange adds a small rounding allowance
 * to that length test, and Invariant formats a number as text with at most three decimals, so
 * 12.34567 becomes "12.346".
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Calletec.Core.Speech;

/// <summary>
/// One analysed recording - transcribed, split into its words and speakers, and divided into parts to
/// synthesise from - as kept in the cache, parts.json.
/// </summary>
public sealed record RecordingAnalysis(
    string Recording,
    string? Language,
    double DurationSeconds,
    string Transcriber,
    IReadOnlyList<RecordingSpeaker> Speakers,
    IReadOnlyList<RecordingWord> Words,
    IReadOnlyList<RecordingPart> Parts,
    double ReferenceMinSeconds,
    double ReferenceMaxSeconds)
{
    /// <summary>The schema version written to and expected of parts.json.</summary>
    public const int Version = 1;

    /// <summary>The longest recording analysed whole, in seconds - thirty minutes.</summary>
    public const double MaxRecordingSeconds = 1800;

    /// <summary>
    /// How far a part's length may lie outside the range it was cut to, because its endpoints are
    /// rounded to three decimal places before they are saved.
    /// </summary>
    private const double RoundingSeconds = 0.0005;

    /// <summary>
    /// Reads a parts.json.
    /// </summary>
    /// <remarks>
    /// Keeps only the parts <see cref="IsWhole"/> accepts.
    /// </remarks>
    /// <exception cref="FormatException">Thrown when the document is not a readable parts.json.</exception>
    public static RecordingAnalysis Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            var version = root.GetProperty("version").GetInt32();
            // The FormatException thrown for a wrong version does not match the catch filter
            // below, so it reaches the caller with its own message.
            if (version != Version)
            {
                throw new FormatException("parts.json is of another version.");
            }

            var words = new List<RecordingWord>();
            // A word whose speaker is missing or null gets the speaker "other", so only a part
            // whose speaker is also "other" can cover it.
            foreach (var word in root.GetProperty("words").EnumerateArray())
            {
                words.Add(new RecordingWord(
                    word.GetProperty("text").GetString() ?? string.Empty,
                    word.GetProperty("start").GetDouble(),
                    word.GetProperty("end").GetDouble(),
                    word.TryGetProperty("speaker", out var speaker)
                        ? speaker.GetString() ?? "other"
                        : "other"));
            }

            var speakers = new List<RecordingSpeaker>();
            foreach (var speaker in root.GetProperty("speakers").EnumerateArray())
            {
                speakers.Add(new RecordingSpeaker(
                    speaker.GetProperty("id").GetString() ?? string.Empty,
                    speaker.GetProperty("seconds").GetDouble(),
                    speaker.GetProperty("words").GetInt32()));
            }

            var shortest = root.GetProperty("referenceMinSeconds").GetDouble();
            var longest = root.GetProperty("referenceMaxSeconds").GetDouble();
            // The negated test also rejects NaN, which fails every comparison. A range of 9 to 14
            // passes, and so does 9 to 9, while 0 to 14 or 14 to 9 is refused.
            if (!(shortest > 0) || shortest > longest)
            {
                throw new FormatException("parts.json names no usable range of part lengths.");
            }

            // If every part is dropped, the analysis still loads with an empty part list rather
            // than failing.
            var parts = new List<RecordingPart>();
            foreach (var part in root.GetProperty("parts").EnumerateArray())
            {
                var candidate = new RecordingPart(
                    part.GetProperty("speaker").GetString() ?? string.Empty,
                    part.GetProperty("firstWord").GetInt32(),
                    part.GetProperty("lastWord").GetInt32(),
                    part.GetProperty("start").GetDouble(),
                    part.GetProperty("end").GetDouble());

                // A part is accepted only when it is a whole clause of its speaker, within the
                // range the reference was cut to; one that is not is dropped here.
                if (IsWhole(candidate, words, shortest, longest))
                {
                    parts.Add(candidate);
                }
            }

            // A language that is missing, null or not a string becomes null, and a missing
            // transcriber becomes an empty string; every other property is required and throws
            // when absent.
            return new RecordingAnalysis(
                root.GetProperty("recording").GetString() ?? string.Empty,
                root.TryGetProperty("language", out var language) && language.ValueKind == JsonValueKind.String
                    ? language.GetString()
                    : null,
                root.GetProperty("durationSeconds").GetDouble(),
                root.TryGetProperty("transcriber", out var transcriber)
                    ? transcriber.GetString() ?? string.Empty
                    : string.Empty,
                speakers,
                words,
                parts,
                shortest,
                longest);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A missing property raises KeyNotFoundException and a value of the wrong JSON kind
            // raises InvalidOperationException; all of these are rewrapped so callers need only
            // catch FormatException.
            throw new FormatException($"parts.json could not be read: {e.Message}", e);
        }
    }

    /// <summary>Whether one part is a whole clause, within this recording's range.</summary>
    public bool IsWhole(RecordingPart part)
        => IsWhole(part, Words, ReferenceMinSeconds, ReferenceMaxSeconds);

    /// <summary>
    /// Whether a length lies within a range of part lengths, allowing for the rounding the parts are
    /// written with.
    /// </summary>
    internal static bool WithinRange(double seconds, double shortest, double longest)
        => seconds >= shortest - RoundingSeconds && seconds <= longest + RoundingSeconds;

    /// <summary>Whether one part is a whole clause of its speaker, within a range of lengths.</summary>
    private static bool IsWhole(
        RecordingPart part,
        IReadOnlyList<RecordingWord> words,
        double shortest,
        double longest)
    {
        ArgumentNullException.ThrowIfNull(part);
        ArgumentNullException.ThrowIfNull(words);
        // The index checks come first, so the loop and the lookups below never read outside the
        // word list.
        if (part.FirstWord < 0 || part.LastWord >= words.Count || part.FirstWord > part.LastWord)
        {
            return false;
        }

        for (var i = part.FirstWord; i <= part.LastWord; i++)
        {
            // Speakers are compared ordinally, so case matters: a part of "A" over words of "a" is
            // rejected.
            if (!string.Equals(words[i].Speaker, part.Speaker, StringComparison.Ordinal))
            {
                return false;
            }
        }

        var seconds = part.End - part.Start;
        // A part may reach past its words, but it must cover the start of its first word and the
        // end of its last. With a range of 9 to 14, a part of 8.9996 seconds passes because it is
        // at least 8.9995, while one of 8.999 seconds is rejected.
        return part.Start <= words[part.FirstWord].Start
            && part.End >= words[part.LastWord].End
            && WithinRange(seconds, shortest, longest);
    }

    /// <summary>
    /// A number in the invariant culture, with at most three decimal places.
    /// </summary>
    internal static string Invariant(double value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);
}
