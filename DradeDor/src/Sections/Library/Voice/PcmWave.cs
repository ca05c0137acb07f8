/*
 * Writes the 44-byte header of a mono, 16-bit PCM WAV file. A recorder writes it once with no
 * frames to hold the place, then again over it with the final frame count.
 */
using System.IO;
using System.Text;

namespace DradeDor.Sections.Library.Voice;

/// <summary>The RIFF/WAVE header of the mono 16-bit takes the recorders write.</summary>
public static class PcmWave
{
    private const short BitsPerSample = 16;
    private const short Channels = 1;

    /// <summary>Writes the header for <paramref name="frames"/> mono frames at
    /// <paramref name="sampleRate"/> Hz, at the writer's position.</summary>
    public static void WriteMonoHeader(BinaryWriter writer, int sampleRate, long frames)
    {
        ArgumentNullException.ThrowIfNull(writer);
        var blockAlign = (short)(Channels * BitsPerSample / 8);
        var dataBytes = (uint)Math.Min(uint.MaxValue - 36, frames * blockAlign);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + dataBytes);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write(Channels);
        writer.Write(sampleRate);
        writer.Write(sampleRate * blockAlign);
        writer.Write(blockAlign);
        writer.Write(BitsPerSample);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataBytes);
    }
}
