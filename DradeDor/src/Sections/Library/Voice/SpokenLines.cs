/*
 * Stores spoken clips in a spoken subfolder of a voice directory, pairing each WAV with a JSON
 * sidecar of the same name that holds its text, UTC time and length. NewPath names a clip, and
 * Keep writes the sidecar for that path. Read rebuilds the list from the WAVs that have sidecars,
 * and Delete removes both files. Throughout, the WAV path is the key that ties a SpokenLine to its
 * sidecar.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace DradeDor.Sections.Library.Voice;

/// <summary>One text kept beside the audio spoken from it.</summary>
public sealed record SpokenLine(string Path, string Text, DateTimeOffset SpokenAtUtc, double Seconds);

/// <summary>A folder of short audio clips, each with its text.</summary>
public static class SpokenLines
{
    public static string Folder(string voiceDirectory) => Path.Combine(voiceDirectory, "spoken");

    /// <summary>A fresh path in the folder, named by the time.</summary>
    public static string NewPath(string voiceDirectory, DateTimeOffset at) =>
        Path.Combine(Folder(voiceDirectory), "line-" + at.UtcDateTime.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture) + ".wav");

    /// <summary>Writes the text beside the audio it was spoken to make.</summary>
    public static void Keep(SpokenLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        using var stream = new MemoryStream();
        // The writer sits in its own block so that it flushes into the stream before the bytes are
        // copied out below.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("text", line.Text);
            writer.WriteString("spokenAtUtc", line.SpokenAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
            // Length is kept to three decimals, so 1.23456 seconds is saved as 1.235.
            writer.WriteNumber("seconds", Math.Round(line.Seconds, 3));
            writer.WriteEndObject();
        }
        File.WriteAllBytes(Path.ChangeExtension(line.Path, ".json"), stream.ToArray());
    }

    /// <summary>Whatever has been kept, newest first.</summary>
    public static IReadOnlyList<SpokenLine> Read(string voiceDirectory)
    {
        var folder = Folder(voiceDirectory);
        var found = new List<SpokenLine>();
        try
        {
            if (!Directory.Exists(folder))
                return found;
            // If the folder can't be listed partway through, the lines gathered so far come back
            // in the order they were found, not newest first.
            foreach (var audio in Directory.EnumerateFiles(folder, "*.wav"))
            {
                var sidecar = Path.ChangeExtension(audio, ".json");
                // A WAV without a sidecar is left out of the list.
                if (!File.Exists(sidecar))
                    continue;
                // A sidecar that is malformed or missing a field skips only its own clip.
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(sidecar));
                    var root = document.RootElement;
                    var at = DateTimeOffset.Parse(root.GetProperty("spokenAtUtc").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                    found.Add(new SpokenLine(audio, root.GetProperty("text").GetString() ?? string.Empty, at, root.GetProperty("seconds").GetDouble()));
                }
                catch (Exception exception) when (exception is JsonException or KeyNotFoundException or FormatException or InvalidOperationException or IOException) { }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return found; }
        var ordered = new List<SpokenLine>();
        ordered.AddRange(found.OrderByDescending(line => line.SpokenAtUtc));
        return ordered;
    }

    public static bool Delete(SpokenLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        try
        {
            // A file that is already missing doesn't stop the call. The audio goes before its
            // sidecar, and any failure reports false.
            File.Delete(line.Path);
            File.Delete(Path.ChangeExtension(line.Path, ".json"));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
}
