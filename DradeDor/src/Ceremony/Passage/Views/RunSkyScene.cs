/*
 * Paints the ceremony's still night picture onto a Skia canvas, one layer over another: the sea,
 * then the stars and the Milky Way, the moon, the horizon and a grain wash. The sea comes from a
 * runtime shader drawn on a reduced-size surface and reused through a RunSkySeaCache keyed on
 * context, size, dawn, seconds and horizon. When the shader fails to compile or no surface can be
 * made, a fixed gradient with soft ellipses is painted instead. Dawn drives small curve helpers
 * that fade the stars, set the moon and weigh the horizon. Shaders, pictures and noise tiles are
 * built lazily once and shared by every call.
 */
using Avalonia.Platform;
using SkiaSharp;

namespace DradeDor.Ceremony.Passage.Views;

/// <summary>
/// The still picture of the night: a shaded sea under the sky, a horizon
/// drawn across the width, the Milky Way slanting up from it and a moon
/// setting to the west. Dawn is the only thing that changes it: stars fade
/// as the sky lightens and the moon sets.
///
/// The sea is a runtime shader, shaded once at a reduced resolution and
/// kept in a <see cref="RunSkySeaCache"/> until the night it was shaded
/// for changes. Where the shader is missing, a still gradient stands in.
///
/// The Milky Way and the moon are pictures. Everything else here is
/// drawn with strokes and shaders.
/// </summary>
internal static partial class RunSkyScene
{
    /// <summary>
    /// The default fraction of the height the horizon sits at. Kept beside
    /// <see cref="LightAcross"/>: both are where this painter puts things.
    /// </summary>
    public const double Horizon = 0.8;

    /// <summary>The fraction of the width the light on the water is centred at.</summary>
    public const double LightAcross = 0.64;

    /// <summary>How far below the horizon, as a fraction of the height, the still sea's column of light is centred.</summary>
    private const double BandFoot = 0.16;

    /// <summary>The Milky Way's angle, in degrees.</summary>
    private const float BandTilt = -118f;

    /// <summary>
    /// Uniforms: uRes is the surface size in pixels, uT the time in seconds, uDawn the dawn value,
    /// uIn an overall strength, uHy the horizon as a fraction of the height from the top, and uCx
    /// the light's centre as a fraction of the width. Pixel y is flipped so that p.y is the height
    /// above the horizon, and p.x is scaled by the aspect ratio. Above the horizon, sky() adds a
    /// glow and an fbm cloud band near p.y 0.085. Below it, the sky is sampled again at
    /// noise-shifted coordinates, dimmed with depth and given a glitter path. A horizon blend, a
    /// vignette and per-pixel dither finish the pixel.
    /// </summary>
    internal const string SeaSource =
        "uniform float2 uRes; uniform float uT; uniform float uDawn; uniform float uIn; uniform float uHy; uniform float uCx;\n" +
        "float hash(float2 p){p=fract(mod(p,64.)*float2(123.34,456.21));p+=dot(p,p+45.32);return fract(p.x*p.y);}\n" +
        "float noise(float2 p){float2 i=floor(p);float2 f=fract(p);f=f*f*(3.-2.*f);\n" +
        " return mix(mix(hash(i),hash(i+float2(1.,0.)),f.x),mix(hash(i+float2(0.,1.)),hash(i+float2(1.,1.)),f.x),f.y);}\n" +
        "float fbm(float2 p){float a=.5;float s=0.;for(int i=0;i<4;i++){s+=a*noise(p);p=p*2.03+float2(17.1,3.7);a*=.5;}return s;}\n" +
        "float3 sky(float2 p,float d){\n" +
        " float y=max(p.y,0.);\n" +
        " float3 zen=float3(.012,.017,.027);\n" +
        " float3 low=mix(float3(.030,.054,.078),float3(.070,.140,.215),d);\n" +
        " float3 c=mix(low,zen,1.-exp(-y*mix(5.2,2.5,d)));\n" +
        " float sx=mix(.17,1.55,smoothstep(0.,1.,d));\n" +
        " float sy=mix(.030,.085,d);\n" +
        " float g=exp(-(p.x*p.x)/(sx*sx))*exp(-y/sy);\n" +
        " float3 cold=float3(.22,.63,.86);float3 warm=float3(.96,.90,.79);\n" +
        " float3 gc=mix(cold,warm,smoothstep(.34,.92,d));\n" +
        " c+=gc*g*mix(.42,.80,d)*uIn;\n" +
        " c+=mix(float3(.04,.12,.18),float3(.15,.25,.34),smoothstep(.45,1.,d))*exp(-y/.24)*smoothstep(.15,1.,d)*.5;\n" +
        " c+=warm*exp(-(p.x*p.x)/(sx*sx*.5))*exp(-y/.012)*smoothstep(.4,1.,d)*.35*uIn;\n" +
        " return c;}\n" +
        "half4 main(float2 fc){\n" +
        " float2 uv=float2(fc.x/uRes.x,1.-fc.y/uRes.y);\n" +
        " float asp=uRes.x/uRes.y;\n" +
        " float2 p=float2((uv.x-uCx)*asp,uv.y-(1.-uHy));\n" +
        " float d=uDawn;\n" +
        " float3 col=float3(0.);\n" +
        " if(p.y>=0.){\n" +
        "  col=sky(p,d);\n" +
        "  float bq=(p.y-.085)/.075;\n" +
        "  float band=exp(-bq*bq);\n" +
        "  float cl=fbm(float2(p.x*1.25+uT*.006+3.,p.y*8.5-uT*.002));\n" +
        "  float dens=smoothstep(.46,.78,cl)*band*.85;\n" +
        "  float3 under=mix(float3(.10,.30,.42),float3(.62,.57,.50),smoothstep(.34,.92,d))*exp(-abs(p.x)/mix(.35,1.6,d))*mix(.25,.55,d)*uIn;\n" +
        "  col=mix(col,col*.30+under*smoothstep(.2,.0,p.y-.03),dens);\n" +
        " }else{\n" +
        "  float yy=-p.y;\n" +
        "  float z=1./(yy+.018);\n" +
        "  float2 w=float2(p.x*z,z);\n" +
        "  float calm=smoothstep(0.,.07,yy);\n" +
        "  float n1=noise(float2(w.x*1.1,w.y*3.2+mod(uT*.22,64.)));\n" +
        "  float n2=noise(float2(w.x*2.7+9.,w.y*8.5-mod(uT*.31,64.)));\n" +
        "  float n3=noise(float2(w.x*.35-4.,w.y*.9+mod(uT*.07,64.)));\n" +
        "  float sx=(n1-.5)*.34*calm+(n3-.5)*.10;\n" +
        "  float sy=(n2-.5)*1.1*calm;\n" +
        "  float3 r=sky(float2(p.x+sx,yy*(.55+sy)+.002),d);\n" +
        "  float fres=mix(.86,.30,smoothstep(0.,.42,yy));\n" +
        "  col=r*fres+float3(.004,.008,.013);\n" +
        "  float path=exp(-abs(p.x+sx*.6)/(.028+yy*mix(.55,1.5,d)));\n" +
        "  float sp=pow(noise(float2(w.x*7.+mod(uT*.05,64.),w.y*21.-mod(uT*1.05,64.))),5.)*calm;\n" +
        "  float3 gc=mix(float3(.22,.63,.86),float3(.96,.90,.79),smoothstep(.34,.92,d));\n" +
        "  col+=gc*sp*path*mix(1.5,3.4,d)*exp(-yy*2.2)*uIn;\n" +
        "  col*=mix(1.,.72,smoothstep(.0,.5,yy));\n" +
        " }\n" +
        " col=mix(col,sky(float2(p.x,0.),d)*.82,exp(-abs(p.y)/.0035)*.55);\n" +
        " float2 v=uv-.5;col*=1.-dot(v,v)*.55;\n" +
        " col*=smoothstep(0.,1.,uIn*.75+.25);\n" +
        " col+=(hash(fc+fract(uT)*31.)-.5)/160.;\n" +
        " return half4(half3(col),1.);}";

    private static readonly SKColor HorizonShoulder = new(232, 226, 210, 128);
    private static readonly SKColor HorizonMiddle = new(255, 250, 240);

    /// <summary>
    /// Compiled on first use and null if compilation fails. SeaError is set only as a side effect
    /// of this evaluation, so it reads null until Sea.Value (through HasSea or a paint) has been
    /// touched.
    /// </summary>
    private static readonly Lazy<SKRuntimeEffect?> Sea = new(CompileSea);
    /// <summary>
    /// Decoded on first use. The value is null when the asset is missing or cannot be decoded, and
    /// PaintWay then draws the band without its picture.
    /// </summary>
    private static readonly Lazy<SKImage?> Band = new(() => Picture("milky-way-wide.webp"));
    private static readonly Lazy<SKImage?> Moon = new(() => Picture("moon-192.webp"));
    private static readonly Lazy<SKShader?> Grain = new(
        () => NoiseTile(220, 0.9f, 0, new float[] { 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0.55f, 0 }));
    /// <summary>
    /// A second, coarser tile (360 pixels, seed 11) used only as speckle inside the Milky Way band.
    /// </summary>
    private static readonly Lazy<SKShader?> Speckle = new(
        () => NoiseTile(360, 0.8f, 11, new float[] { 0, 0, 0, 0, 0.860f, 0, 0, 0, 0, 0.900f, 0, 0, 0, 0, 1, 0, 0, 0, 11, -7.100f }));

    /// <summary>
    /// The compiler's message if the sea's shader failed to compile; null
    /// when it compiled.
    /// </summary>
    internal static string? SeaError { get; private set; }

    /// <summary>
    /// Whether both pictures, the Milky Way and the moon, loaded.
    /// </summary>
    internal static bool HasPictures => Band.Value is not null && Moon.Value is not null;

    /// <summary>Whether the sea's shader compiled.</summary>
    internal static bool HasSea => Sea.Value is not null;

    /// <summary>
    /// How present the stars still are: whole at night, fading linearly as
    /// dawn rises, gone from <see cref="Horizon"/> on.
    /// </summary>
    public static double StarOpacity(double dawn) =>
        dawn >= Horizon ? 0 : Math.Max(0, 1 - (dawn * 1.25));

    /// <summary>
    /// The moon's position along its set, from 0 to 1: a smoothstep of
    /// dawn that is complete once dawn reaches 0.4.
    /// </summary>
    public static double MoonSet(double dawn)
    {
        // smoothstep(u) = u² (3 − 2u): flat at both ends.
        return Smooth(Math.Min(1, dawn / 0.4));
    }

    /// <summary>
    /// How much of the horizon stroke shows and how heavy it is, eased in
    /// as dawn goes from 0.3 to 0.85.
    /// </summary>
    public static (double Visible, double Weight) HorizonLine(double dawn)
    {
        // The 0.3 to 0.85 span is rescaled to 0..1, clamped, then eased. For example, dawn 0.575
        // gives 0.5, which eases to 0.5, so Visible is 0.55 and Weight is 0.69.
        double m = Smooth(Math.Clamp((dawn - 0.3) / 0.55, 0, 1));
        // Neither value drops to zero: at night the stroke still shows at 0.1 visibility and 0.38
        // weight.
        return (0.1 + (0.9 * m), 0.38 + (0.62 * m));
    }

    /// <summary>The light of star layer <paramref name="layer"/> at <paramref name="seconds"/>:
    /// layers 1 and 2 breathe between 0.58 and 1, any other holds at 1. A floor rather
    /// than zero, because a faint star that vanished for a moment would wink, not
    /// twinkle.</summary>
    public static double Twinkle(int layer, double seconds)
    {
        // The dimmest a twinkling layer gets; the swing is 1 − 0.58 = 0.42.
        const double Floor = 0.58;

        // (period seconds, phase offset) by layer; layer 0 holds steady.
        (double Period, double Offset) period = layer switch
        {
            1 => (7.1, 2.40),
            2 => (3.9, 1.10),
            _ => (0, 0)
        };
        // A zero period marks a steady layer and also keeps the division below from running by
        // zero.
        if (period.Period == 0)
        {
            return 1;
        }

        // The phase counts periods elapsed since the offset. Its integer part picks the direction,
        // and its fraction is the position within the current half-breath.
        double phase = (seconds + period.Offset) / period.Period;
        double cycle = Math.Floor(phase);
        double u = phase - cycle;
        // On odd cycles the fraction runs backward, so u rises and falls, 0→1→0, without jumping.
        // A full breath therefore takes two periods. Example: layer 1 at 0 s gives phase 2.4/7.1 ≈
        // 0.338, Smooth ≈ 0.266, light ≈ 0.888.
        if (((long)cycle & 1) == 1)
        {
            u = 1 - u;
        }
        // u = 0 gives full light 1; u = 1 gives the floor 0.58. The easing makes the turn gentle
        // at both ends.
        return 1 - ((1 - Floor) * Smooth(u));
    }

    /// <summary>
    /// The still picture, into <paramref name="canvas"/>. With <paramref name="gpu"/>
    /// the sea is shaded on a GPU surface; without it on a raster surface, which is
    /// the same picture, slower.
    /// </summary>
    public static void Paint(SKCanvas canvas, RunSkyFrame frame, GRContext? gpu, RunSkySeaCache cache) =>
        Paint(canvas, frame, gpu, info => gpu is null
            ? SKSurface.Create(info)
            : SKSurface.Create(gpu, true, info), cache);

    /// <summary>
    /// The surface factory decides where the sea is shaded. The context only takes part in the
    /// cache key, compared by reference, so an image shaded under one GPU context is never reused
    /// under another or under null.
    /// </summary>
    internal static void Paint(
        SKCanvas canvas, RunSkyFrame frame, object? context, Func<SKImageInfo, SKSurface?> surfaces, RunSkySeaCache cache)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(surfaces);
        ArgumentNullException.ThrowIfNull(cache);

        // Disposes images queued by earlier calls before anything new is made. LetDeferredGo
        // drains the Deferred queue, which by default every cache shares, so this paint also frees
        // images handed on by other caches.
        cache.LetRetiredGo();
        cache.LetDeferredGo();

        float w = (float)frame.Width;
        float h = (float)frame.Height;
        // Below 2 pixels on either side nothing at all is drawn, not even the grain. This matches
        // the sea surface's 2-pixel minimum.
        if (w < 2 || h < 2)
        {
            return;
        }

        // PaintSea returns false only when the shader did not compile or the factory gave no
        // surface. The gradient then takes the sea's place, and everything after is drawn over
        // either one.
        if (!PaintSea(canvas, frame, context, surfaces, cache))
        {
            PaintStill(canvas, w, h, (float)frame.Horizon);
        }
        PaintSky(canvas, frame, w, h);
        PaintMoon(canvas, frame, w, h);
        PaintHorizon(canvas, frame, w, h);

        // The grain is drawn last, at alpha 19 of 255, over every layer.
        using var grain = new SKPaint { Shader = Grain.Value, Color = SKColors.White.WithAlpha(19) };
        canvas.DrawRect(0, 0, w, h, grain);
    }

    private static bool PaintSea(
        SKCanvas canvas, RunSkyFrame frame, object? context, Func<SKImageInfo, SKSurface?> surfaces, RunSkySeaCache cache)
    {
        var effect = Sea.Value;
        if (effect is null)
        {
            return false;
        }

        // The sea is shaded at a reduced size and stretched over the window.
        double scale = Math.Min(1, Math.Max(480, Math.Min(1180, frame.Width * 0.66)) / frame.Width);
        int sw = Math.Max(2, (int)Math.Round(frame.Width * scale));
        int sh = Math.Max(2, (int)Math.Round(frame.Height * scale));
        var dest = SKRect.Create(0, 0, (float)frame.Width, (float)frame.Height);
        // The image is only ever stretched to the same size or larger, so linear filtering without
        // mipmaps suffices.
        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);

        // A hit needs every field equal, including the exact Seconds value, so any change of time
        // shades the sea again.
        var cached = cache.TryGet(context, sw, sh, frame.Dawn, frame.Seconds, frame.Horizon);
        if (cached is not null)
        {
            canvas.DrawImage(cached, dest, sampling, null);
            return true;
        }

        // The surface is disposed when the method returns; the snapshot taken from it stays with
        // the cache.
        using var surface = surfaces(new SKImageInfo(sw, sh, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (surface is null)
        {
            return false;
        }

        var uniforms = new SKRuntimeEffectUniforms(effect);
        uniforms["uRes"] = new float[] { sw, sh };
        // Seconds are wrapped at an hour before the float cast, keeping the time small for float
        // precision.
        uniforms["uT"] = (float)(frame.Seconds % 3600);
        uniforms["uDawn"] = (float)frame.Dawn;
        // Full strength: the shader's glow, glitter and overall dimming all scale by uIn.
        uniforms["uIn"] = 1f;
        uniforms["uHy"] = (float)frame.Horizon;
        uniforms["uCx"] = (float)LightAcross;

        using (var shader = effect.ToShader(uniforms))
        using (var paint = new SKPaint { Shader = shader })
        {
            surface.Canvas.DrawRect(0, 0, sw, sh, paint);
        }

        // From here on the cache owns the image. It is not disposed in this method, whether Keep
        // stores it or retires it.
        var image = surface.Snapshot();
        canvas.DrawImage(image, dest, sampling, null);
        cache.Keep(image, context, sw, sh, frame.Dawn, frame.Seconds, frame.Horizon);
        return true;
    }

    /// <summary>
    /// The gradient stops are fractions of the height. hy and hy + 0.002 make the horizon an almost
    /// hard edge. With the default horizon 0.8 the stops are 0, 0.38, 0.8, 0.802, 0.92, 1.
    /// </summary>
    private static void PaintStill(SKCanvas canvas, float w, float h, float hy)
    {
        using (var paint = new SKPaint())
        {
            paint.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0),
                new SKPoint(0, h),
                new SKColor[] { new(4, 6, 10), new(7, 12, 18), new(13, 24, 33), new(7, 13, 19), new(5, 9, 13), new(3, 5, 7) },
                new[] { 0, 0.38f, hy, hy + 0.002f, Math.Min(1, hy + 0.12f), 1 },
                SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, w, h, paint);
        }

        // Three soft ellipses centred at LightAcross: a broad glow and a tighter, brighter band
        // sitting on the horizon, and a tall faint column BandFoot below it.
        float cx = (float)LightAcross * w;
        Ellipse(canvas, cx, hy * h, 0.62f * w, 0.13f * h, new SKColor(44, 110, 150, 77), 0.72f);
        Ellipse(canvas, cx, hy * h, 0.3f * w, 0.032f * h, new SKColor(150, 214, 245, 140), 0.72f);
        Ellipse(canvas, cx, (hy + (float)BandFoot) * h, 0.09f * w, 0.3f * h, new SKColor(60, 140, 185, 38), 0.7f);
    }

    /// <summary>
    /// The gradient is built on a unit circle and mapped by scale (rx, ry), then translation (x,
    /// y), so it becomes an ellipse. The stop is the fraction of that radius where the colour
    /// reaches transparency. The rectangle only bounds the ellipse.
    /// </summary>
    private static void Ellipse(SKCanvas canvas, float x, float y, float rx, float ry, SKColor colour, float stop)
    {
        using var paint = new SKPaint();
        paint.Shader = SKShader.CreateRadialGradient(
            new SKPoint(0, 0),
            1,
            new[] { colour, colour.WithAlpha(0) },
            new[] { 0, stop },
            SKShaderTileMode.Clamp,
            SKMatrix.CreateScale(rx, ry).PostConcat(SKMatrix.CreateTranslation(x, y)));
        canvas.DrawRect(x - rx, y - ry, rx * 2, ry * 2, paint);
    }

    private static void PaintSky(SKCanvas canvas, RunSkyFrame frame, float w, float h)
    {
        // Example: dawn 0.4 gives 1 − 0.5 = 0.5, and dawn 0.79 gives about 0.01. From 0.8 on, the
        // stars and the Milky Way are skipped entirely.
        double opacity = StarOpacity(frame.Dawn);
        if (opacity <= 0)
        {
            return;
        }

        var sky = RunSkyStars.TheSky;
        using var fade = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(opacity * 255)) };
        // While fading, the Milky Way and the stars go into one layer and are faded together, so
        // overlaps do not show through each other. At full opacity a plain save skips the
        // offscreen layer.
        int saved = opacity < 1 ? canvas.SaveLayer(fade) : canvas.Save();
        PaintWay(canvas, sky, w, h, frame.Horizon);

        // Star X is a percentage of the width. Star Y is a percentage in which 61 lands on the
        // horizon. With horizon 0.8 and height 1000, sy ≈ 13.1, so Y 30 sits at about 393 pixels.
        float sy = (float)(h * frame.Horizon / 0.61 / 100);
        float sx = w / 100f;
        using var glow = new SKPaint { IsAntialias = true };
        using var dot = new SKPaint { IsAntialias = true };
        for (int layer = 0; layer < 3; layer++)
        {
            // The twinkle is computed once per layer. When Twinkles is off, every layer holds at
            // 1.
            double twinkle = frame.Twinkles ? Twinkle(layer, frame.Seconds) : 1;
            foreach (var star in sky.Glows[layer])
            {
                var centre = new SKPoint((float)star.X * sx, (float)star.Y * sy);
                // Each glow needs its own gradient because its centre differs. It is disposed and
                // detached right after the draw so the paint never holds a stale shader.
                glow.Shader = SKShader.CreateRadialGradient(
                    centre,
                    (float)star.Radius,
                    new[] { SKColors.White.WithAlpha(128), SKColors.White.WithAlpha(41), SKColors.White.WithAlpha(0) },
                    new[] { 0, 0.35f, 1 },
                    SKShaderTileMode.Clamp);
                // The paint's alpha scales the gradient's own alphas, so Light times twinkle sets
                // the glow's overall strength.
                glow.Color = SKColors.White.WithAlpha((byte)Math.Round(255 * star.Light * twinkle));
                canvas.DrawCircle(centre, (float)star.Radius, glow);
                glow.Shader.Dispose();
                glow.Shader = null;
            }
            foreach (var star in sky.Layers[layer])
            {
                dot.Color = new SKColor(star.Tint).WithAlpha((byte)Math.Round(255 * star.Light * twinkle));
                canvas.DrawCircle((float)star.X * sx, (float)star.Y * sy, (float)star.Radius, dot);
            }
        }
        // Unwinds to the count before the fade layer, compositing it at the faded opacity.
        canvas.RestoreToCount(saved);
    }

    /// <summary>
    /// Works in nested layers. A clip and a layer cover the sky above the horizon. Inside, a
    /// rotated band layer holds the picture, a masked speckle layer and the band's stars; the band
    /// is then faded along its length. Finally the whole sky part is faded top to bottom.
    /// </summary>
    private static void PaintWay(SKCanvas canvas, RunSkyStars.Sky sky, float w, float h, double horizon)
    {
        // Sizes are percentages: the band is 150% of the longer side long and 46% of the shorter
        // side wide. Its foot sits on the horizon at 80% of the width.
        float foot = (float)(h * horizon);
        float longSide = Math.Max(w, h) / 100f;
        float shortSide = Math.Min(w, h) / 100f;
        float length = 150f * longSide;
        float breadth = 46f * shortSide;
        float anchor = 0.8f * w;

        int outer = canvas.Save();
        // The clip keeps the band out of the sea. The layer after it lets the final vertical mask
        // fade everything drawn inside.
        canvas.ClipRect(SKRect.Create(0, 0, w, foot), SKClipOperation.Intersect, false);
        canvas.SaveLayer();

        int band = canvas.Save();
        // Rotating by −118° points the band's x-axis up and to the left. It is then shifted back
        // 8% of its length and up half its breadth, so its centre line passes through the anchor
        // and starts just below the horizon, where the clip hides it.
        canvas.Translate(anchor, foot);
        canvas.RotateDegrees(BandTilt);
        canvas.Translate(-0.08f * length, 0);
        canvas.Translate(0, -breadth / 2);
        canvas.SaveLayer();

        var picture = Band.Value;
        if (picture is not null)
        {
            canvas.DrawImage(
                picture,
                SKRect.Create(0, 0, 0.44f * length, breadth),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None),
                null);
        }

        // A nested layer so the DstIn mask at 379 affects only the speckle. That mask is clear to
        // 12% of the breadth, full from 40% to 60%, and clear again at 88%, leaving a central
        // stripe.
        canvas.SaveLayer();
        using (var speckle = new SKPaint { Shader = Speckle.Value, Color = SKColors.White.WithAlpha(140) })
        {
            canvas.DrawRect(0, 0, length, breadth, speckle);
        }
        Mask(canvas, new SKPoint(0, 0), new SKPoint(0, breadth),
            new byte[] { 0, 0, 255, 255, 0 }, new[] { 0.12f, 0.12f, 0.4f, 0.6f, 0.88f }, length, breadth);
        // Composites the masked speckle into the band layer.
        canvas.Restore();

        using (var dot = new SKPaint { IsAntialias = true })
        {
            foreach (var star in sky.Way)
            {
                dot.Color = new SKColor(star.Tint).WithAlpha((byte)Math.Round(255 * star.Light));
                // Way stars are placed as percentages of the band's length and breadth, in the
                // rotated frame.
                canvas.DrawCircle((float)star.X * length / 100f, (float)star.Y * breadth / 100f, (float)star.Radius, dot);
            }
        }
        // Fades the band layer along its length: full for the first 22%, gone at 44%, which is
        // where the picture ends.
        Mask(canvas, new SKPoint(0, 0), new SKPoint(length, 0),
            new byte[] { 255, 255, 0 }, new[] { 0f, 0.22f, 0.44f }, length, breadth);
        canvas.Restore();
        // Closes the band layer and undoes the rotation, returning to screen coordinates for the
        // vertical mask.
        canvas.RestoreToCount(band);

        // Over the whole sky part: half alpha at the top, full from 14% to 86% of the height down
        // to the horizon, and gone by 99.5%, so the band dissolves just above the horizon.
        Mask(canvas, new SKPoint(0, 0), new SKPoint(0, foot),
            new byte[] { 128, 255, 255, 0 }, new[] { 0f, 0.14f, 0.86f, 0.995f }, w, foot);
        canvas.Restore();
        canvas.RestoreToCount(outer);
    }

    /// <summary>
    /// DstIn keeps what is already drawn, scaled by the gradient's alpha; the black colour itself
    /// never shows. Only pixels inside the w × h rectangle, in the current coordinates, are masked.
    /// </summary>
    private static void Mask(SKCanvas canvas, SKPoint from, SKPoint to, byte[] alphas, float[] stops, float w, float h)
    {
        using var paint = new SKPaint { BlendMode = SKBlendMode.DstIn };
        paint.Shader = SKShader.CreateLinearGradient(
            from,
            to,
            alphas.Select(alpha => SKColors.Black.WithAlpha(alpha)).ToArray(),
            stops,
            SKShaderTileMode.Clamp);
        canvas.DrawRect(0, 0, w, h, paint);
    }

    private static void PaintMoon(SKCanvas canvas, RunSkyFrame frame, float w, float h)
    {
        // Example: dawn 0.2 → 0.5 of 0.4 → Smooth 0.5. The moon then sits at 0.085 of the width,
        // 0.035 of the height lower than at night, at light 0.45. From dawn 0.4 on, or without the
        // picture, no moon or halos are drawn.
        double set = MoonSet(frame.Dawn);
        if (set >= 1 || Moon.Value is not { } moon)
        {
            return;
        }

        // 8.6% of the shorter side, kept between 56 and 96 pixels.
        float size = Math.Clamp(8.6f * Math.Min(w, h) / 100f, 56f, 96f);
        float radius = size / 2;
        float x = (0.19f * w) - (float)(set * 0.21 * w);
        float y = (float)((frame.Horizon - 0.11 + (set * 0.07)) * h);
        float light = (float)(0.9 * (1 - set));

        // Both halos scale with the moon's light and so fade out as it sets.
        Halo(canvas, x, y, radius + 2, 26, new SKColor(200, 222, 245), 0.22f * light);
        Halo(canvas, x, y, radius + 26, 90, new SKColor(120, 170, 220), 0.12f * light);

        int saved = canvas.Save();
        using var disc = new SKPath();
        disc.AddCircle(x, y, radius, SKPathDirection.Clockwise);
        // An antialiased circular clip crops the square picture to a disc.
        canvas.ClipPath(disc, SKClipOperation.Intersect, true);
        using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255f * light)) };
        canvas.DrawImage(
            moon,
            SKRect.Create(x - radius, y - radius, size, size),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear),
            paint);
        canvas.RestoreToCount(saved);
    }

    /// <summary>
    /// Solid colour up to inner − blur/2, then a fade to clear at inner + blur. Example: inner 50,
    /// blur 26 → outer 76, solid to 37/76 ≈ 0.49. The Max keeps the stop at 0 when blur exceeds
    /// twice inner.
    /// </summary>
    private static void Halo(SKCanvas canvas, float x, float y, float inner, float blur, SKColor colour, float alpha)
    {
        float outer = inner + blur;
        using var paint = new SKPaint { IsAntialias = true };
        var core = colour.WithAlpha((byte)Math.Round(255f * alpha));
        paint.Shader = SKShader.CreateRadialGradient(
            new SKPoint(x, y),
            outer,
            new[] { core, core, colour.WithAlpha(0) },
            new[] { 0, Math.Max(0, (inner - (blur / 2)) / outer), 1 },
            SKShaderTileMode.Clamp);
        canvas.DrawCircle(x, y, outer, paint);
    }

    /// <summary>
    /// Flat at 0 and 1 only for t in 0..1; every caller clamps or divides into that range first.
    /// </summary>
    private static double Smooth(double t) => t * t * (3 - (2 * t));

    private static SKRuntimeEffect? CompileSea()
    {
        var effect = SKRuntimeEffect.CreateShader(SeaSource, out string errors);
        // An empty message counts as success; SeaError keeps a message only when there is one.
        SeaError = string.IsNullOrEmpty(errors) ? null : errors;
        return effect;
    }

    private static SKImage? Picture(string name)
    {
        try
        {
            // Loads from the application's bundled assets. An IOException or
            // InvalidOperationException gives null; other exceptions propagate.
            using var stream = AssetLoader.Open(new Uri("avares://dradedor/Assets/RunSky/" + name));
            using var data = SKData.Create(stream);
            using var encoded = SKImage.FromEncodedData(data);
            // Forces the decoded pixels into a raster image so the stream, data and encoded image
            // can be disposed here.
            return encoded?.ToRasterImage(true);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            return null;
        }
    }

    private static SKShader NoiseTile(int size, float frequency, int seed, float[] matrix)
    {
        using var surface = SKSurface.Create(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var paint = new SKPaint())
        {
            // Passing the tile size as the stitch size makes the noise wrap seamlessly, so the
            // repeat shader shows no seams.
            paint.Shader = SKShader.CreatePerlinNoiseFractalNoise(frequency, frequency, 2, seed, new SKPointI(size, size));
            paint.ColorFilter = SKColorFilter.CreateColorMatrix(matrix);
            surface.Canvas.DrawRect(0, 0, size, size, paint);
        }

        using var image = surface.Snapshot();
        // Turned into a repeating shader so it covers a canvas of any size.
        return image.ToRasterImage(true).ToShader(SKShaderTileMode.Repeat, SKShaderTileMode.Repeat);
    }
}
