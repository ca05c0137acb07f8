/*
 * Writes a 16 kHz mono file with a zero-frame header, fills two seconds of alternating ±16000
 * samples, then rewrites the header in place with the frame count and reads it back through
 * WavShape.
 */
using DradeDor.Sections.Library.Voice;

namespace DradeDor.Tests.Voice;

public sealed class PcmWaveTests
{
    [Fact]
    public void A_header_rewritten_with_the_frame_count_reads_back_as_the_take_length()
    {
        var path = Path.Combine(Path.GetTempPath(), "pcmwave-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                PcmWave.WriteMonoHeader(writer, 16000, 0);
                for (var i = 0; i < 16000 * 2; i++) writer.Write((short)(i % 2 == 0 ? 16000 : -16000));
                // Rewinding makes the second header overwrite the first instead of being appended,
                // which the length check confirms: 44 header bytes plus 32000 two-byte samples.
                writer.BaseStream.Position = 0;
                PcmWave.WriteMonoHeader(writer, 16000, 16000 * 2);
            }

            var (seconds, bars) = WavShape.Read(path, 4);
            Assert.Equal(2.0, seconds, 3);
            Assert.Equal(4, bars.Count);
            // 16000 is about 0.49 of the 16-bit sample range, and every bar is expected in that
            // band.
            Assert.All(bars, bar => Assert.InRange(bar, 0.48, 0.5));
            Assert.Equal(44 + 16000 * 2 * 2, new FileInfo(path).Length);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
