/*
 * Reads a WAV header's format and data chunk sizes so a duration can be derived without trusting
 * the job. It walks RIFF chunks in order, keeps the last fmt values seen, and stops at the first
 * data chunk. DurationSeconds is bytes over bytes-per-second: at 44100 Hz, 2 channels and 16 bits,
 * one second is 176400 bytes, so 352800 data bytes give 2.0 seconds.
 */
using System.Buffers.Binary;

namespace Calletec.Infrastructure.Outputs;

/// <summary>
/// What a WAV file's own header records about its audio: the sample rate, the channel count, the
/// bits per sample, and the data chunk's size in bytes.
/// </summary>
/// <remarks>
/// The header is something the platform can read itself, so a job that wrote a file but no
/// duration can still declare one, exactly as the image kinds' size comes from
/// <see cref="System.IO.FileInfo"/> rather than from the tool. Only the fields the produced-
/// output record carries are returned; every other chunk is skipped by the size it declares rather
/// than validated, because the facts wanted here are the format chunk's and the size of what
/// follows it.
/// </remarks>
public sealed record WavFacts(int SampleRate, int Channels, int BitsPerSample, long DataBytes)
{
    /// <summary>The media type every WAV file carries.</summary>
    public const string MimeType = "audio/wav";

    /// <summary>How many seconds the data chunk holds at these facts: the byte count over what one second of this format is.</summary>
    public double DurationSeconds => DataBytes / (double)((long)SampleRate * Channels * (BitsPerSample / 8));

    /// <summary>The file's facts, or <see langword="null"/> when the file is not a WAV file.</summary>
    /// <exception cref="ArgumentException"><paramref name="path"/> is null, empty, or whitespace.</exception>
    public static WavFacts? TryRead(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            using var stream = File.OpenRead(path);
            return TryRead(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable or vanished file is reported the same way as a non-WAV file, so
            // callers test only for null.
            return null;
        }
    }

    /// <summary>
    /// The facts a stream's RIFF/WAVE chunks declare, or <see langword="null"/> when the stream is
    /// not a WAVE file or ends before both chunks are there.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="stream"/> is null.</exception>
    public static WavFacts? TryRead(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        Span<byte> riff = stackalloc byte[12];
        // The RIFF header is 12 bytes: the tag at 0 to 3, the overall size at 4 to 7 (unused
        // here), and WAVE at 8 to 11.
        if (stream.ReadAtLeast(riff, 12, throwOnEndOfStream: false) < 12
            || !riff[..4].SequenceEqual("RIFF"u8)
            || !riff[8..].SequenceEqual("WAVE"u8))
        {
            return null;
        }

        int sampleRate = 0, channels = 0, bits = 0;
        Span<byte> chunkHeader = stackalloc byte[8];
        Span<byte> format = stackalloc byte[16];
        // Each chunk starts with a four-byte tag and a little-endian uint32 size. A header cut
        // short ends the walk.
        while (stream.ReadAtLeast(chunkHeader, 8, throwOnEndOfStream: false) == 8)
        {
            var chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader[4..]);
            if (chunkHeader[..4].SequenceEqual("fmt "u8))
            {
                // The fixed part of a PCM format chunk is 16 bytes, so a smaller declared size
                // means the fields below would not be there.
                if (chunkSize < 16 || stream.ReadAtLeast(format, 16, throwOnEndOfStream: false) < 16)
                {
                    return null;
                }

                var audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(format);
                // 1 is integer PCM and 0xFFFE is the extensible format; both store whole bytes per
                // sample.
                if (audioFormat is not (1 or 0xFFFE))
                {
                    return null; // compressed WAV (ADPCM and the rest) has no byte-per-sample
                }

                // Format chunk layout: format at 0, channels at 2, sample rate at 4, then byte
                // rate and block align, and bits per sample at 14.
                channels = BinaryPrimitives.ReadUInt16LittleEndian(format[2..]);
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(format[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(format[14..]);
                // Skips any extension bytes plus the pad byte that odd-sized chunks carry. For
                // example, a size of 18 skips 2 bytes and a size of 17 skips 1 + 1. This relies on
                // a seekable stream.
                stream.Seek(chunkSize - 16 + (chunkSize & 1), SeekOrigin.Current);
                continue;
            }

            if (chunkHeader[..4].SequenceEqual("data"u8))
            {
                // A data chunk whose declared size runs past the end of the file is clamped to
                // what the file holds: the produced-output record names what is there to play.
                var present = Math.Max(0, stream.Length - stream.Position);
                // If data comes before any fmt chunk, the sample rate is still 0 and the result is
                // null. Clamping example: a declared size of 1000 with 600 bytes left yields 600.
                return sampleRate > 0 && channels > 0 && bits >= 8 && bits % 8 == 0
                    ? new WavFacts(sampleRate, channels, bits, Math.Min(chunkSize, present))
                    : null;
            }

            // Chunks are word-aligned, so an odd size is followed by one pad byte that must be
            // skipped to land on the next header.
            stream.Seek(chunkSize + (chunkSize & 1), SeekOrigin.Current);
        }

        // Reaching the end without a data chunk means no duration can be stated.
        return null;
    }
}
