/*
 * Decides whether an MP4, M4V or MOV file has a sound track by walking its boxes. The path
 * overload filters by extension and opens the file, and the stream overload starts Within at the
 * top level. Within descends only through moov, trak and mdia to each track's hdlr, where
 * IsSoundHandler looks for the soun type. One 16-byte buffer serves every level, and any read,
 * size or structure problem answers false.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// Reads whether a video file carries any sound, from its own structure,
/// without decoding any media.
/// </summary>
/// <remarks>
/// Only ISO base media files, the container an MP4 or a QuickTime video
/// is, are read. A file that is not one, or whose structure is not as
/// this recognises, reads as having no sound.
/// </remarks>
public sealed class VideoSoundTrack : IVideoSound
{
    /// <summary>The one reading of a file this program works with.</summary>
    public static VideoSoundTrack Instance { get; } = new();

    // The extensions of the ISO base media files this reads; a file with
    // any other extension reads as having no sound.
    private static readonly HashSet<string> IsoMedia = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4",
        ".m4v",
        ".mov",
    };

    public bool HasSound(string path)
    {
        // GetExtension includes the dot and the set ignores case, so a name ending in .MOV
        // qualifies.
        if (string.IsNullOrEmpty(path) || !IsoMedia.Contains(Path.GetExtension(path)))
        {
            return false;
        }

        try
        {
            using var stream = File.OpenRead(path);
            return HasSound(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A file that cannot be read is treated as having no sound.
            return false;
        }
    }

    /// <summary>Whether a stream of an ISO base media file carries sound.</summary>
    /// <remarks>
    /// A stream whose structure this does not make sense of reads as one
    /// with no sound.
    /// </remarks>
    internal static bool HasSound(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // The buffer serves every box read, since nothing read later
        // needs the one read earlier.
        var box = new byte[16];
        // The stream must be seekable, since Length and Position are used throughout the walk.
        return Within(stream, 0, stream.Length, depth: 0, box);
    }

    /// <summary>
    /// Whether the boxes from <paramref name="start"/> to
    /// <paramref name="end"/> hold a sound track.
    /// </summary>
    /// <remarks>
    /// Only the containers leading to a track's handler are read into:
    /// the movie box, its tracks, and each track's media. Every other box
    /// is stepped over. A box whose size does not fit ends the search with
    /// no sound found.
    /// </remarks>
    private static bool Within(Stream stream, long start, long end, int depth, byte[] head)
    {
        // A box is its own size in four bytes ahead of its four-byte
        // name, with two sentinels: 1 when the size follows the name in
        // eight bytes, and 0 when the box runs to the end of what holds
        // it.
        long bodyEnd;
        // Fewer than eight bytes left cannot hold a box header, so the walk ends there.
        for (long box = start; box + 8 <= end; box = bodyEnd)
        {
            stream.Position = box;
            if (stream.ReadAtLeast(head.AsSpan(0, 8), 8, throwOnEndOfStream: false) < 8)
            {
                return false;
            }

            // Read unsigned, a 32-bit size always fits in a long.
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            var type = Encoding.ASCII.GetString(head, 4, 4);
            var header = 8;
            if (size == 1)
            {
                if (stream.ReadAtLeast(head.AsSpan(8, 8), 8, throwOnEndOfStream: false) < 8)
                {
                    return false;
                }

                // A 64-bit size above long.MaxValue turns negative in this cast and is then
                // rejected by the size check.
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(head.AsSpan(8, 8));
                header = 16;
            }
            else if (size == 0)
            {
                size = end - box;
            }

            // A box at 90 in a 100-byte range that claims size 20 exceeds the 10 bytes left, so
            // the walk stops with false instead of stepping past the range.
            if (size < header || size > end - box)
            {
                // A size smaller than its own header, or one running past
                // what holds it, is the structure not being as this says.
                return false;
            }

            var bodyStart = box + header;
            bodyEnd = box + size;

            // Each name is entered only at its expected depth, which caps the recursion at four
            // levels; an inner call may overwrite the shared buffer because this level reads
            // nothing from it afterwards.
            var inside = (type, depth) switch
            {
                // The movie within the file, the tracks within it, each
                // track's media, and the handler within the media, which
                // names what the track carries.
                ("moov", 0) => Within(stream, bodyStart, bodyEnd, depth + 1, head),
                ("trak", 1) => Within(stream, bodyStart, bodyEnd, depth + 1, head),
                ("mdia", 2) => Within(stream, bodyStart, bodyEnd, depth + 1, head),
                ("hdlr", 3) => IsSoundHandler(stream, bodyStart, bodyEnd, head),
                _ => false,
            };
            if (inside)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether a handler box names sound as what its track carries.</summary>
    /// <remarks>
    /// A handler box is a version byte, three flag bytes, four reserved
    /// bytes, then the four-byte handler type, which is <c>soun</c> for a
    /// sound track.
    /// </remarks>
    private static bool IsSoundHandler(Stream stream, long body, long end, byte[] head)
    {
        // The handler type sits at bytes 8 to 11 of the body, so a body shorter than 12 bytes has
        // none.
        if (body + 12 > end)
        {
            return false;
        }

        stream.Position = body + 8;
        return stream.ReadAtLeast(head.AsSpan(0, 4), 4, throwOnEndOfStream: false) == 4
            && head[0] == 's' && head[1] == 'o' && head[2] == 'u' && head[3] == 'n';
    }
}
