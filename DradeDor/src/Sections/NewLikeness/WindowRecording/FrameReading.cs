/*
 * Reads captured BGRA frames by cutting them into 8-pixel cells and averaging the brightness of
 * every second pixel in each cell. For movement, many frames of one size are compared, and the
 * cells whose average swings enough are kept. For blackness, the dark cells of one frame are kept.
 * Either way, a flood fill finds the largest group of touching cells, which comes back as a pixel
 * box only when it covers enough of the picture. A chosen box can then be checked for blackness,
 * cut out, shrunk by nearest pixel and encoded as JPEG.
 */
namespace DradeDor.Sections.NewLikeness.WindowRecording;

using DradeDor.Platform;
using DradeDor.Wizard;
using SkiaSharp;

// What is in the screen grabs, read with no platform behind it, so the reading
// is the same thing on every platform and against a picture no platform made.
internal static class FrameReading
{
    // Small enough groups of pixels that the window's edges land on one, large
    // enough that reading them is not most of what recording costs.
    internal const int Cell = 8;

    // How much a group of pixels has to change in brightness, over the whole of
    // what was read, to count as moving.
    internal const int MovesBy = 10;

    // The smallest share of the picture a moving part has to cover to be taken
    // as the video.
    internal const double SmallestVideoShare = 0.02;

    // The brightest a pixel can be and still be black, and the share of lit
    // pixels under which a picture counts as black.
    internal const int BlackUnder = 24;
    internal const double BlackWhenLitUnder = 0.01;

    // The same for a group of pixels, and the smallest share of the picture a
    // black part has to cover.
    internal const int BlackCellUnder = 12;
    internal const double SmallestBlackShare = 0.04;

    // High enough that nobody measures the picture.
    internal const int JpegQuality = 92;

    public static KeptArea? MovingPart(IReadOnlyList<CapturedFrame> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        // Movement needs at least two frames to compare. Every frame must also match the first in
        // size, so that a cell index means the same place in each; otherwise there is no answer.
        if (frames.Count < 2)
        {
            return null;
        }

        var width = frames[0].Width;
        var height = frames[0].Height;
        if (frames.Any(f => f.Width != width || f.Height != height))
        {
            return null;
        }

        // Rounded up so that a partial cell at the right or bottom edge still counts: width 1001
        // gives 126 columns, and the last holds only one column of pixels.
        var cols = (width + Cell - 1) / Cell;
        var rows = (height + Cell - 1) / Cell;

        // Against the darkest and brightest each group of pixels has been
        // across every frame.
        var darkest = new int[cols * rows];
        var brightest = new int[cols * rows];
        // Darkest starts at the largest int so that the first frame's mean always replaces it;
        // brightest can start at zero because means are never negative.
        Array.Fill(darkest, int.MaxValue);
        foreach (var frame in frames)
        {
            var means = CellMeans(frame, cols, rows);
            for (var c = 0; c < means.Length; c++)
            {
                darkest[c] = Math.Min(darkest[c], means[c]);
                brightest[c] = Math.Max(brightest[c], means[c]);
            }
        }

        var moving = new bool[cols * rows];
        for (var c = 0; c < moving.Length; c++)
        {
            // A cell moves when its mean brightness ranged by at least MovesBy across the frames,
            // for example 40 at its darkest and 50 at its brightest.
            moving[c] = (brightest[c] - darkest[c]) >= MovesBy;
        }

        // The share is counted in whole cells of 64 pixels: at 1920 by 1080, 2 percent is 41,472
        // pixels, so the group needs at least 648 cells. The box is turned from cells into pixels,
        // and its right and bottom edges are cut back to the picture because the last cell can be
        // partial.
        return LargestGroup(moving, cols, rows) is var (col, row, right, bottom, count)
               && count * (double)Cell * Cell >= SmallestVideoShare * width * height
            ? new KeptArea(col * Cell, row * Cell,
                Math.Min(width, (right + 1) * Cell) - (col * Cell),
                Math.Min(height, (bottom + 1) * Cell) - (row * Cell))
            : null;
    }

    // The largest part of a picture that is black, or null when no black part
    // is large enough.
    public static KeptArea? BlackPart(CapturedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var cols = (frame.Width + Cell - 1) / Cell;
        var rows = (frame.Height + Cell - 1) / Cell;
        var means = CellMeans(frame, cols, rows);
        var black = new bool[means.Length];
        for (var c = 0; c < black.Length; c++)
        {
            // A cell is black when its average brightness is under BlackCellUnder, a stricter bar
            // than the per-pixel BlackUnder that IsBlack uses.
            black[c] = means[c] < BlackCellUnder;
        }

        // The same conversion as for movement, but the group must reach SmallestBlackShare: at
        // 1920 by 1080 that is 82,944 pixels, or 1,296 cells.
        return LargestGroup(black, cols, rows) is var (col, row, right, bottom, count)
               && count * (double)Cell * Cell >= SmallestBlackShare * frame.Width * frame.Height
            ? new KeptArea(
                col * Cell, row * Cell,
                Math.Min(frame.Width, (right + 1) * Cell) - (col * Cell),
                Math.Min(frame.Height, (bottom + 1) * Cell) - (row * Cell))
            : null;
    }

    // Whether a part of a picture is black: every second pixel each way is
    // read, and the part is black when too few of them are lit.
    public static bool IsBlack(CapturedFrame frame, KeptArea area)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // The part is kept within the picture first.
        var over = area.Within(frame.Width, frame.Height);
        long lit = 0, read = 0;
        var bgra = frame.Bgra;
        for (var y = over.Y; y < over.Bottom; y += 2)
        {
            var row = y * frame.Width * 4;
            for (var x = over.X; x < over.Right; x += 2)
            {
                var i = row + (x * 4);
                read++;
                if (Luma(bgra[i + 2], bgra[i + 1], bgra[i]) >= BlackUnder)
                {
                    lit++;
                }
            }
        }

        // An area with nothing to read counts as black. Example: 1,000 pixels read with 9 lit
        // gives 0.009, which is under 0.01, so the area is black; with 10 lit it is not.
        return read == 0 || ((double)lit / read) < BlackWhenLitUnder;
    }

    // What the part picks out of a picture, as a picture of its own.
    public static CapturedFrame Cut(CapturedFrame frame, KeptArea area)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Unlike IsBlack, this does not clip the area: any part outside the picture, or an empty
        // area, throws.
        if (area.X < 0 || area.Y < 0 || area.Width <= 0 || area.Height <= 0
            || area.Right > frame.Width || area.Bottom > frame.Height)
        {
            throw new ArgumentOutOfRangeException(
                nameof(area), "The area is not inside the picture.");
        }

        var bgra = new byte[area.Width * area.Height * 4];
        var rowBytes = area.Width * 4;
        for (var y = 0; y < area.Height; y++)
        {
            // Rows are copied one at a time because the area's rows are not next to each other in
            // the source. Each starts at ((Y + y) times the frame width plus X) times 4, and the
            // result is packed with no gap between rows.
            Buffer.BlockCopy(
                frame.Bgra, ((area.Y + y) * frame.Width + area.X) * 4,
                bgra, y * rowBytes, rowBytes);
        }

        return new CapturedFrame(area.Width, area.Height, bgra);
    }

    // The picture as a JPEG at the quality asked for.
    public static byte[] Jpeg(CapturedFrame frame, int quality = JpegQuality)
    {
        ArgumentNullException.ThrowIfNull(frame);

        var info = new SKImageInfo(
            frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var bitmap = new SKBitmap();
        // The array is pinned so that the Skia bitmap can read it in place at a fixed address, and
        // the handle is freed only in finally, after encoding. InstallPixels is given Width times
        // 4 row bytes, so Bgra must be packed that tightly.
        var pixels = System.Runtime.InteropServices.GCHandle.Alloc(
            frame.Bgra, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            if (!bitmap.InstallPixels(info, pixels.AddrOfPinnedObject(), info.RowBytes))
            {
                throw new InvalidOperationException("The picture could not be prepared for encoding.");
            }

            using var encoded = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality);
            return encoded.ToArray();
        }
        finally
        {
            pixels.Free();
        }
    }

    // The picture again, no longer on its longer side than asked for, taking
    // the nearest pixel for each.
    public static CapturedFrame Shrink(CapturedFrame frame, int longest)
    {
        ArgumentNullException.ThrowIfNull(frame);

        var biggest = Math.Max(frame.Width, frame.Height);
        // Already small enough: the same frame instance comes back, not a copy.
        if (biggest <= longest)
        {
            return frame;
        }

        // Example: 1920 by 1080 with longest 960 gives factor 0.5 and a 960 by 540 result, where
        // pixel (x, y) takes source pixel (2x, 2y). Max(1, ...) keeps a thin side from rounding to
        // zero, and the Min clamps keep rounding from reading past the last source row or column.
        var factor = (double)longest / biggest;
        var width = Math.Max(1, (int)Math.Round(frame.Width * factor));
        var height = Math.Max(1, (int)Math.Round(frame.Height * factor));
        var bgra = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            var source = Math.Min(frame.Height - 1, (int)(y / factor));
            for (var x = 0; x < width; x++)
            {
                var from = ((source * frame.Width) + Math.Min(frame.Width - 1, (int)(x / factor))) * 4;
                Buffer.BlockCopy(frame.Bgra, from, bgra, ((y * width) + x) * 4, 4);
            }
        }

        return new CapturedFrame(width, height, bgra);
    }

    // A byte here needs to say how bright the screen is, and green is most of
    // that to the eye.
    private static int Luma(byte r, byte g, byte b) => ((r * 77) + (g * 150) + (b * 29)) >> 8;

    private static int[] CellMeans(CapturedFrame frame, int cols, int rows)
    {
        // Every second pixel each way.
        var sums = new long[cols * rows];
        var counts = new int[cols * rows];
        var bgra = frame.Bgra;
        for (var y = 0; y < frame.Height; y += 2)
        {
            // A cell's index is its cell row times cols plus its cell column. With every second
            // pixel sampled, a full 8 by 8 cell gets 16 samples.
            var gc = (y / Cell) * cols;
            var row = y * frame.Width * 4;
            for (var x = 0; x < frame.Width; x += 2)
            {
                var i = row + (x * 4);
                var group = gc + (x / Cell);
                sums[group] += Luma(bgra[i + 2], bgra[i + 1], bgra[i]);
                counts[group]++;
            }
        }

        var means = new int[sums.Length];
        for (var i = 0; i < means.Length; i++)
        {
            // Every cell starts on an even pixel, so each gets at least one sample; the zero check
            // only keeps the division defined.
            means[i] = counts[i] == 0 ? 0 : (int)(sums[i] / counts[i]);
        }

        return means;
    }

    // The biggest group of cells that are on and touch one another, with the
    // box around it and how many cells it holds.
    private static (int Col, int Row, int Right, int Bottom, int Count)? LargestGroup(
        bool[] on, int cols, int rows)
    {
        // Cells are marked seen when pushed, not when popped, so none enters the stack twice, and
        // the explicit stack walks a group without recursion.
        var seen = new bool[on.Length];
        var pending = new Stack<int>();
        (int Col, int Row, int Right, int Bottom, int Count)? best = null;
        for (var start = 0; start < on.Length; start++)
        {
            if (!on[start] || seen[start])
            {
                continue;
            }

            var left = int.MaxValue;
            var top = int.MaxValue;
            var right = -1;
            var bottom = -1;
            var count = 0;
            seen[start] = true;
            pending.Push(start);
            while (pending.Count > 0)
            {
                var c = pending.Pop();
                var col = c % cols;
                var row = c / cols;
                count++;
                left = Math.Min(left, col);
                right = Math.Max(right, col);
                top = Math.Min(top, row);
                bottom = Math.Max(bottom, row);
                // All eight neighbours count, so cells that touch only at a corner join the same
                // group. The centre cell is already seen, so the check below skips it.
                for (var r = row - 1; r <= row + 1; r++)
                {
                    for (var cc = col - 1; cc <= col + 1; cc++)
                    {
                        if (cc < 0 || r < 0 || cc >= cols || r >= rows)
                        {
                            continue;
                        }

                        var ni = (r * cols) + cc;
                        if (on[ni] && !seen[ni])
                        {
                            seen[ni] = true;
                            pending.Push(ni);
                        }
                    }
                }
            }

            // Only a strictly larger group wins, so among equal groups the one reached first in
            // row-major order is kept. When no cell is on, null comes back.
            if (best is null || count > best.Value.Count)
            {
                best = (left, top, right, bottom, count);
            }
        }

        return best;
    }
}
