/*
 * Walks a WAV file's RIFF chunks to find its format and sample data, then turns the data size into
 * a length in seconds and, for 16-bit audio, into a row of peak levels. Seconds asks for no bars,
 * so it returns as soon as the data chunk's length is known, without reading any samples. A file
 * that isn't RIFF/WAVE, lacks a data chunk or fails to read yields zero seconds and no bars.
 */
using System.Buffers.Binary;
using System.IO;

namespace DradeDor.Sections.Library.Voice;

/// <summary>Reads a WAV's length and amplitude without playing it, for showing its shape and how long it runs.</summary>
public static class WavShape
{
    /// <summary>The clip's length in seconds; zero if the file isn't a readable WAV.</summary>
    public static double Seconds(string path) => Read(path, 0).Seconds;

    /// <summary>The clip's length and <paramref name="bars"/> amplitudes from 0 to 1; empty when unreadable.</summary>
    public static (double Seconds, IReadOnlyList<double> Bars) Read(string path, int bars)
    {
        try
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            if (new string(reader.ReadChars(4)) != "RIFF")
                return (0, Array.Empty<double>());
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE")
                return (0, Array.Empty<double>());
            var channels = 1;
            var rate = 0;
            var bits = 16;
            // Each chunk starts with a four-character type and a 32-bit size; the loop stops when
            // fewer than 8 bytes remain for such a header.
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                var type = new string(reader.ReadChars(4));
                var size = reader.ReadInt32();
                if (type == "fmt ")
                {
                    reader.ReadInt16();
                    channels = Math.Max(1, (int)reader.ReadInt16());
                    rate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt16();
                    bits = reader.ReadInt16();
                    // Skips whatever follows the first 16 bytes of the format chunk.
                    reader.BaseStream.Seek(size - 16, SeekOrigin.Current);
                    continue;
                }
                if (type == "data")
                {
                    var alignment = channels * Math.Max(1, bits / 8);
                    // Samples here are frames across all channels, capped at the bytes actually
                    // present: 88200 bytes of mono 16-bit audio at 44100 Hz give 44100 frames and
                    // 1 second.
                    var samples = Math.Min(size, reader.BaseStream.Length - reader.BaseStream.Position) / alignment;
                    var seconds = rate > 0 ? (double)samples / rate : 0;
                    if (bars <= 0 || samples == 0 || bits != 16)
                        return (seconds, Array.Empty<double>());
                    var peaks = new double[bars];
                    // With 1000 frames and 64 bars, perBar is 15, and the clamp below puts frames
                    // 945 to 999 all in the last bar.
                    var perBar = Math.Max(1L, samples / bars);
                    var buffer = new byte[alignment * 4096];
                    long done = 0;
                    while (done < samples)
                    {
                        var want = (int)Math.Min(buffer.Length / alignment, samples - done) * alignment;
                        var got = reader.BaseStream.ReadAtLeast(buffer.AsSpan(0, want), want, false) / alignment;
                        if (got == 0)
                            break;
                        for (var i = 0; i < got; i++)
                        {
                            // Only the first two bytes of each frame are read, so the peaks follow
                            // the first channel.
                            var value = Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(i * alignment, 2)));
                            var bar = (int)Math.Min(bars - 1, (done + i) / perBar);
                            peaks[bar] = Math.Max(peaks[bar], value / 32767.0);
                        }
                        done += got;
                    }
                    return (seconds, peaks);
                }
                // Other chunks are skipped, plus one pad byte when the size is odd.
                reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ArgumentException)
        {
            return (0, Array.Empty<double>());
        }
        return (0, Array.Empty<double>());
    }
}
