/*
 * The horizon stroke across the width: shoulders fading in from the edges to a bright middle, as
 * present and as heavy as HorizonLine says for the frame's dawn.
 */
using SkiaSharp;

namespace DradeDor.Ceremony.Passage.Views;

internal static partial class RunSkyScene
{
    private static void PaintHorizon(SKCanvas canvas, RunSkyFrame frame, float w, float h)
    {
        var (visible, weight) = HorizonLine(frame.Dawn);
        float y = (float)(frame.Horizon * h);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            StrokeWidth = (float)(1.5 * weight),
            Color = SKColors.White.WithAlpha((byte)Math.Round(255 * visible)),
            Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, y),
                new SKPoint(w, y),
                new[] { HorizonShoulder.WithAlpha(0), HorizonShoulder, HorizonMiddle, HorizonShoulder, HorizonShoulder.WithAlpha(0) },
                new[] { 0f, 0.2f, (float)LightAcross, 0.9f, 1f },
                SKShaderTileMode.Clamp),
        };
        canvas.DrawLine(0, y, w, y, paint);
    }
}
