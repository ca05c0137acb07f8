/*
 * Records one recording's sound as a run of numbered wav pieces, one for each Begin and End pair.
 * Finish closes the open piece, joins all pieces in capture order into a single 16-bit PCM wav,
 * and deletes the pieces. If a piece fails to start or finish, the sound is marked broken: no
 * further piece starts, and Finish returns null with the pieces left in place. The static helpers
 * read and write wav headers directly, and delete, sweep or move the files.
 */
using DradeDor.Sections.Library.Voice;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>
/// The sound of one recording, joined in the order it was captured.
/// </summary>
internal sealed class RecordingSound : IDisposable
{
    private readonly IListen _listen;
    private readonly string _folder;
    /// <summary>
    /// Paths of the pieces that began, in order. Their count also numbers the next piece.
    /// </summary>
    private readonly List<string> _stretches = [];

    private ISoundCapture? _capture;
    /// <summary>
    /// Once set, this flag is never cleared for the life of the object.
    /// </summary>
    private bool _broken;

    internal RecordingSound(IListen listen, string folder)
    {
        ArgumentNullException.ThrowIfNull(listen);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        _listen = listen;
        _folder = folder;
    }

    /// <summary>The loudest any of it was.</summary>
    internal double Peak { get; private set; }

    /// <summary>Holds the sound from here until <see cref="End"/>.</summary>
    internal void Begin()
    {
        // A second Begin while a piece is open is ignored, so pieces never overlap.
        if (_broken || _capture is not null)
        {
            return;
        }

        // Naming by count gives sound-0.wav, sound-1.wav and so on, so each piece has a file of
        // its own.
        string path = Path.Combine(_folder, $"sound-{_stretches.Count}.wav");
        try
        {
            Directory.CreateDirectory(_folder);
            _capture = _listen.Start(path);

            // Listed only once it has begun, what never begins has nothing to join.
            _stretches.Add(path);
        }
        catch (Exception ex) when (ex is SoundUnavailableException or IOException or UnauthorizedAccessException)
        {
            // No sound for this recording.
            _broken = true;
        }
    }

    /// <summary>Stops holding the sound.</summary>
    internal void End()
    {
        ISoundCapture? capture = _capture;
        if (capture is null)
        {
            return;
        }

        // The field is cleared before Finish runs, so even a Finish that throws leaves no piece
        // open, and a later Begin can start one.
        _capture = null;
        try
        {
            var taken = capture.Finish();
            if (taken is not null)
            {
                // Peak keeps the highest value across all pieces finished so far.
                Peak = Math.Max(Peak, taken.Peak);
            }
            else
            {
                _broken = true;
            }
        }
        catch (Exception ex) when (ex is SoundUnavailableException or IOException or UnauthorizedAccessException)
        {
            _broken = true;
        }
        finally
        {
            capture.Dispose();
        }
    }

    /// <summary>
    /// Joins what was held into one sound at the given path, and deletes the pieces after
    /// <see cref="Join"/>. Returns the path, or <see langword="null"/> when the sound
    /// broke away, nothing was held, or the join would not take.
    /// </summary>
    internal string? Finish(string output)
    {
        // The open piece must be finished before its file can be read for the join.
        End();

        if (_broken || _stretches.Count == 0)
        {
            return null;
        }

        // When the join fails, the pieces are kept rather than deleted.
        if (Join(_stretches, output) is null)
        {
            return null;
        }

        foreach (string path in _stretches)
        {
            TryDelete(path);
        }

        return output;
    }

    public void Dispose()
    {
        _capture?.Dispose();
        _capture = null;
    }

    /// <summary>
    /// Joins sounds of the same rate and channels into one wav at the given path, in order,
    /// and returns the seconds the join runs to, or <see langword="null"/> when there is
    /// nothing to join or what it joins cannot.
    /// </summary>
    internal static double? Join(IReadOnlyList<string> inputs, string output)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentException.ThrowIfNullOrWhiteSpace(output);

        var pcm = new List<Pcm>(inputs.Count);
        foreach (var input in inputs)
        {
            var read = Pcm.Read(input);
            // Every piece must match the rate and channel count of the first. Any unreadable or
            // mismatched piece ends the join before the output file is created.
            if (read is null || (pcm.Count > 0 && (read.Rate != pcm[0].Rate || read.Channels != pcm[0].Channels)))
            {
                return null;
            }

            pcm.Add(read);
        }

        if (pcm.Count == 0)
        {
            return null;
        }

        long total = pcm.Sum(p => p.DataLength);
        // The RIFF size field is 32 bits and holds 36 plus the data length: 4 bytes for the WAVE
        // tag, 24 for the fmt chunk and 8 for the data chunk header. Anything larger cannot be
        // written.
        if (total > uint.MaxValue - 36)
        {
            return null;
        }

        // A piece shorter than its header says raises EndOfStreamException, which is an
        // IOException, so it lands in the catch. The writer is disposed on leaving this block, so
        // the output is already closed when the catch deletes it.
        try
        {
            int rate = pcm[0].Rate;
            int channels = pcm[0].Channels;

            using var writer = new BinaryWriter(File.Create(output));
            writer.Write("RIFF"u8);
            writer.Write((uint)(36 + total));
            writer.Write("WAVEfmt "u8);
            // This is a 16-byte fmt chunk for PCM format 1 at 16 bits. Byte rate is rate ×
            // channels × 2, and block align is channels × 2.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(rate);
            writer.Write(rate * channels * 2);
            writer.Write((short)(channels * 2));
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write((uint)total);

            foreach (var stretch in pcm)
            {
                using var source = File.OpenRead(stretch.Path);
                source.Position = stretch.DataStart;
                CopyExactly(source, writer.BaseStream, stretch.DataLength);
            }

            // For example, 384000 bytes of 48000 Hz stereo give 384000 / 192000 = 2.0 seconds.
            return (double)total / (rate * channels * 2);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No half-written file left behind.
            TryDelete(output);
            return null;
        }
    }

    private static void CopyExactly(Stream source, Stream target, long count)
    {
        var buffer = new byte[64 * 1024];
        while (count > 0)
        {
            // The source may return fewer bytes than asked for, so the loop runs until count
            // reaches zero. No more than count is ever asked for, so nothing past the data is
            // copied.
            int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
            if (read <= 0)
            {
                throw new EndOfStreamException("The sound ended before its length.");
            }

            target.Write(buffer, 0, read);
            count -= read;
        }
    }

    /// <summary>
    /// Deletes a file, passing over one that cannot be deleted.
    /// </summary>
    internal static void Discard(string path)
        => TryDelete(path);

    /// <summary>Deletes the wav files in the folder older than the time, bar the one kept.</summary>
    internal static void SweepOlderThan(string folder, DateTimeOffset before, string? keep)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        string[] files;
        try
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            files = Directory.GetFiles(folder, "*.wav");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        string? keeping = keep is null ? null : Path.GetFullPath(keep);
        foreach (string file in files)
        {
            // Paths are compared in full form and without regard to case, so a relative or
            // differently cased keep path still protects its file.
            if (keeping is not null && string.Equals(Path.GetFullPath(file), keeping, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                if (File.GetLastWriteTimeUtc(file) < before.UtcDateTime)
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Left for a later sweep.
            }
        }
    }

    internal static string MoveInto(string path, string folder)
    {
        Directory.CreateDirectory(folder);
        var moved = Path.Combine(folder, Path.GetFileName(path));
        // A file of the same name already in the folder is replaced.
        File.Move(path, moved, overwrite: true);
        return moved;
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Left in place.
        }
    }

    private sealed record Pcm(string Path, int Rate, int Channels, long DataStart, long DataLength)
    {
        internal static Pcm? Read(string path)
        {
            try
            {
                using var reader = new BinaryReader(File.OpenRead(path));
                long length = reader.BaseStream.Length;

                // Fewer than 12 bytes cannot hold the RIFF tag, the size field and the WAVE tag.
                if (length < 12 || new string(reader.ReadChars(4)) != "RIFF")
                {
                    return null;
                }

                reader.ReadInt32();
                if (new string(reader.ReadChars(4)) != "WAVE")
                {
                    return null;
                }

                int rate = 0;
                int channels = 0;
                int bits = 0;

                // Chunks are walked one header at a time. The fmt chunk must come before data,
                // since a data chunk found with no rate yet gives null.
                while (reader.BaseStream.Position + 8 <= length)
                {
                    string name = new(reader.ReadChars(4));
                    long size = reader.ReadUInt32();
                    long at = reader.BaseStream.Position;

                    if (name == "fmt " && size >= 16)
                    {
                        short format = reader.ReadInt16();
                        channels = reader.ReadInt16();
                        rate = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt16();
                        bits = reader.ReadInt16();

                        // Only uncompressed 16-bit PCM with at least one channel and a positive
                        // rate is accepted, which is the format Join writes.
                        if (format != 1 || bits != 16 || channels < 1 || rate < 1)
                        {
                            return null;
                        }
                    }
                    else if (name == "data")
                    {
                        if (rate == 0)
                        {
                            return null;
                        }

                        // The length is held to what the file actually contains, then cut to whole
                        // frames. For stereo, frames is 4 bytes, so 1003 available bytes become
                        // 1000.
                        long available = Math.Min(size, length - at);
                        int frames = channels * 2;
                        return new Pcm(path, rate, channels, at, available - available % frames);
                    }

                    // An odd-sized chunk is followed by one pad byte, which the skip includes. A
                    // fmt chunk longer than 16 bytes is also skipped past its extra bytes.
                    reader.BaseStream.Position = at + size + (size & 1);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }

            // A file with no data chunk gives null.
            return null;
        }
    }
}
