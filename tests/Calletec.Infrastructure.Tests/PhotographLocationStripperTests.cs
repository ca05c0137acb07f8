/*
 * Checks the JPEG metadata stripper on hand-built bytes. A photograph with a JFIF and an Exif
 * segment is reported as carrying metadata, and after stripping it reads as clean with only the
 * Exif segment gone. A GIF and a truncated JPEG are refused.
 */
using Calletec.Infrastructure.Transport;

namespace Calletec.Infrastructure.Tests;

public sealed class PhotographLocationStripperTests
{
    /// <summary>
    /// Length is big-endian and counts its own two bytes, so a 7-byte payload gets 0x00 0x09.
    /// </summary>
    private static byte[] Segment(byte marker, byte[] payload)
        => [0xFF, marker, (byte)((payload.Length + 2) >> 8), (byte)((payload.Length + 2) & 0xFF), .. payload];

    private static readonly byte[] Scan = [0xFF, 0xDA, 0x00, 0x02, 0x11, 0x22, 0x33, 0xFF, 0xD9];

    [Fact]
    public void A_jpeg_loses_its_exif_and_keeps_its_picture_and_other_segments()
    {
        var jfif = Segment(0xE0, "JFIF\0\u0001\u0001"u8.ToArray());
        var exif = Segment(0xE1, "Exif\0\0GPS 51.5N 0.1W"u8.ToArray());
        byte[] photograph = [0xFF, 0xD8, .. jfif, .. exif, .. Scan];

        Assert.Equal(PhotographMetadataCheck.CarriesMetadata, PhotographLocationStripper.CheckForMetadata(photograph));
        var clean = PhotographLocationStripper.Strip(photograph);

        Assert.Equal(PhotographMetadataCheck.Clean, PhotographLocationStripper.CheckForMetadata(clean));
        // The input with the Exif segment cut out and all other bytes in their original order.
        Assert.Equal([0xFF, 0xD8, .. jfif, .. Scan], clean);
    }

    [Fact]
    public void A_format_it_cannot_read_is_never_clean_and_is_refused()
    {
        byte[] gif = "GIF89a\u0001\0\u0001\0"u8.ToArray();
        // The APP1 length claims 0x4000 bytes but one follows, so the segments cannot be walked.
        byte[] torn = [0xFF, 0xD8, 0xFF, 0xE1, 0x40, 0x00, 0x01];

        Assert.False(PhotographLocationStripper.CleansPhotograph(gif));
        Assert.Equal(PhotographMetadataCheck.CannotBeChecked, PhotographLocationStripper.CheckForMetadata(torn));
        Assert.Throws<PhotographNotStrippableException>(() => PhotographLocationStripper.Strip(gif));
    }
}
