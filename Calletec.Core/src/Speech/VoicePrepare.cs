/*
 * Turns a request to cut reference clips from one recording into indented JSON, and reads such
 * JSON back into the same records. ToJson writes the version, the recording, the language and one
 * object per clip, and Parse expects exactly those properties, so the two must change together.
 * Parse refuses another version, a missing property or an empty clip list, always with a
 * FormatException.
 */
using System.Text;
using System.Text.Json;

namespace Calletec.Core.Speech;

/// <summary>
/// One part to carve out for preparation - where it sits in the recording, and what the recording says
/// there.
/// </summary>
public sealed record VoicePrepareClip(double Start, double End, string Transcript);

/// <summary>
/// Everything needed to carve a source recording up into one reference clip per chosen part.
/// </summary>
public sealed record VoicePrepareRequest(string Recording, string? Language, IReadOnlyList<VoicePrepareClip> Clips)
{
    /// <summary>The schema version written to and expected of parts.json.</summary>
    public const int Version = 1;

    /// <summary>The request as indented JSON.</summary>
    public string ToJson()
    {
        using var stream = new MemoryStream();
        // The writer is disposed before the stream is copied out, which flushes anything it still
        // holds in its buffer; copying the stream inside this block could yield truncated JSON.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", Version);
            writer.WriteString("recording", Recording);

            // Language is written as an explicit null rather than left out, because Parse reads
            // the property unconditionally and would reject a document without it.
            if (Language is null)
            {
                writer.WriteNull("language");
            }
            else
            {
                writer.WriteString("language", Language);
            }

            writer.WriteStartArray("clips");
            foreach (var clip in Clips)
            {
                writer.WriteStartObject();
                // Times are rounded to three decimal places, so 12.34567 is written as 12.346, and
                // a parsed request can differ from the one written by up to half a millisecond.
                writer.WriteNumber("start", Math.Round(clip.Start, 3));
                writer.WriteNumber("end", Math.Round(clip.End, 3));
                writer.WriteString("transcript", clip.Transcript);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reads a parts.json back - the inverse of <see cref="ToJson"/>.
    /// </summary>
    /// <exception cref="FormatException">Thrown when the document is not a readable parts.json.</exception>
    public static VoicePrepareRequest Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            var version = root.GetProperty("version").GetInt32();
            if (version != Version)
            {
                throw new FormatException("The parts file is of another version.");
            }

            var clips = new List<VoicePrepareClip>();
            foreach (var clip in root.GetProperty("clips").EnumerateArray())
            {
                clips.Add(new VoicePrepareClip(
                    Start: clip.GetProperty("start").GetDouble(),
                    End: clip.GetProperty("end").GetDouble(),
                    Transcript: clip.GetProperty("transcript").GetString() ?? string.Empty));
            }
            // A document with an empty clips array is refused, so a parsed request always holds at
            // least one clip.
            if (clips.Count == 0)
            {
                throw new FormatException("The parts file names no part.");
            }

            var language = root.GetProperty("language");
            return new VoicePrepareRequest(
                Recording: root.GetProperty("recording").GetString() ?? string.Empty,
                Language: language.ValueKind == JsonValueKind.String ? language.GetString() : null,
                Clips: clips);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new FormatException($"The parts file could not be read: {e.Message}", e);
        }
    }
}
