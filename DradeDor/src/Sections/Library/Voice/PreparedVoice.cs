/*
 * Loads the summary of a prepared voice from the voice.json file in its directory, or returns null
 * when that file is absent, unreadable or not shaped as expected. Clip names are cut down to bare
 * file names and joined to that directory. Clip durations are summed into one total, and the first
 * clip serves as the reference.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace DradeDor.Sections.Library.Voice;

public sealed record PreparedVoice(DateTimeOffset PreparedAtUtc, IReadOnlyList<string> Clips, double Seconds, bool FromRecording)
{
    /// <summary>
    /// Null when the saved details listed no clip with a usable file name.
    /// </summary>
    public string? Reference => Clips.Count > 0 ? Clips[0] : null;

    public static PreparedVoice? Read(string voiceDirectory)
    {
        var path = Path.Combine(voiceDirectory, "voice.json");
        try
        {
            if (!File.Exists(path))
                return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // Falls back to the file's last write time when the stamp is missing or doesn't parse;
            // a stamp without an offset is read as UTC.
            var time = root.TryGetProperty("preparedAtUtc", out var timeElement)
                && DateTimeOffset.TryParse(timeElement.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed
                : File.GetLastWriteTimeUtc(path);
            var clips = new List<string>();
            double seconds = 0;
            var recording = false;
            if (root.TryGetProperty("clips", out var array) && array.ValueKind == JsonValueKind.Array)
                foreach (var clip in array.EnumerateArray())
                {
                    // Path.GetFileName below strips any folders from the saved name, so every clip
                    // resolves inside voiceDirectory.
                    if (clip.TryGetProperty("file", out var file))
                    {
                        var name = file.GetString();
                        if (!string.IsNullOrEmpty(name))
                            clips.Add(Path.Combine(voiceDirectory, Path.GetFileName(name)));
                    }
                    if (clip.TryGetProperty("durationSeconds", out var length) && length.TryGetDouble(out var value))
                        seconds += value;
                    // Once any clip's source contains '@', the flag stays set for the rest of the
                    // loop.
                    recording |= clip.TryGetProperty("source", out var source) && source.GetString()?.Contains('@', StringComparison.Ordinal) == true;
                }
            // More than one clip also counts as coming from a recording.
            return new PreparedVoice(time, clips, seconds, recording || clips.Count > 1);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return null; }
    }
}
