/*
 * Turns pictures into Avalonia bitmaps for the window in three ways. A captured BGRA frame is
 * copied row by row into a writeable bitmap. A recorded picture file is decoded at a set width. A
 * square around a face is cut with SkiaSharp. The two file readers turn I/O, access, argument and
 * state failures into null, so a bad file leaves the caller with no picture rather than an
 * exception.
 */
namespace DradeDor.Sections.NewLikeness.WindowRecording;

using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using DradeDor.Platform;
using DradeDor.Wizard;
using SkiaSharp;

// A picture the window shows, made from what the screen gave us, and the
// pictures the recorded video hands back.
internal static class FramePictures
{
    public static Bitmap FromFrame(CapturedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var pixels = new WriteableBitmap(
            new PixelSize(frame.Width, frame.Height),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Opaque);

        using var locked = pixels.Lock();
        // The frame's buffer is read as tightly packed rows of Width times 4 bytes. The locked
        // bitmap may pad its rows, so each row goes to Address plus row times RowBytes rather than
        // being copied in one piece.
        var rowLength = frame.Width * 4;
        for (var row = 0; row < frame.Height; row++)
        {
            System.Runtime.InteropServices.Marshal.Copy(
                frame.Bgra,
                row * rowLength,
                locked.Address + (row * locked.RowBytes),
                rowLength);
        }

        return pixels;
    }

    // The picture a recording wrote down, seen at the width asked for, or null
    // when it cannot be read.
    public static Bitmap? FromFile(string path, int width)
    {
        try
        {
            using var stream = System.IO.File.OpenRead(path);
            return Bitmap.DecodeToWidth(
                stream, width, BitmapInterpolationMode.MediumQuality);
        }
        catch (Exception error) when
            (error is System.IO.IOException or UnauthorizedAccessException
                or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    // The part of a picture around a face, drawn as a square of the side asked
    // for, or null when the picture cannot be read.
    public static Bitmap? Face(string path, FaceBox face, int side)
    {
        try
        {
            using var source = SKBitmap.Decode(path);
            if (source is null)
            {
                return null;
            }

            // A square around the face, a little larger than the face itself,
            // kept inside the picture.
            var around = (int)Math.Round(Math.Max(face.Width, face.Height) * 1.6);
            // Example: a 100 by 80 face gives a 160-pixel square. The clamp keeps the side at
            // least 1 and no larger than the picture's shorter side, so the square always fits.
            around = Math.Clamp(around, 1, Math.Min(source.Width, source.Height));

            // The square is centred on the face, then pushed back inside. A face at X 10 with
            // width 100 centres at 60, so the square would start at -20 and is moved to 0. The
            // upper bound cannot go negative, because the side is already no larger than the
            // picture.
            var cornerX = Math.Clamp(
                face.X + (face.Width / 2) - (around / 2), 0, source.Width - around);
            var cornerY = Math.Clamp(
                face.Y + (face.Height / 2) - (around / 2), 0, source.Height - around);

            using var cut = new SKBitmap(
                new SKImageInfo(side, side, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(cut))
            using (var image = SKImage.FromBitmap(source))
            {
                canvas.DrawImage(
                    image,
                    new SKRect(cornerX, cornerY, cornerX + around, cornerY + around),
                    new SKRect(0, 0, side, side),
                    new SKSamplingOptions(SKFilterMode.Linear),
                    null);
            }

            // The Skia crop is encoded as PNG bytes and read back through Avalonia's Bitmap. This
            // gives the window a bitmap of its own, apart from the Skia objects disposed here.
            using var encoded = cut.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = new System.IO.MemoryStream(encoded.ToArray());
            return new Bitmap(stream);
        }
        catch (Exception error) when
            (error is System.IO.IOException or UnauthorizedAccessException
                or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
