/*
 * Turns one image analysis into crop advice. For builds a portrait window around the face box,
 * sized so the face fills TargetProminence of it. Advise calls For first, so both return null for
 * the same inputs, and adds the face's prominence in the whole image and in the window, plus a
 * check that the face box lies inside it. Nothing is shared between calls; every value derives
 * from the analysis fields.
 */
using Calletec.Core.Analysis;

namespace Calletec.Core.Evaluation;

/// <summary>
/// Computes the crop to advise for an image: a face-centred, portrait-aspect window sized so the
/// face reaches <see cref="TargetProminence"/>, shrunk and shifted as needed to stay inside the
/// image.
/// </summary>
public static class IdealCropCalculator
{
    /// <summary>Face prominence the advised crop aims at.</summary>
    public const double TargetProminence = 0.45;

    /// <summary>Height of the advised crop relative to its width.</summary>
    public const double PortraitRatio = 1.25;

    /// <summary>Fraction of the crop height placed above the face's vertical centre.</summary>
    public const double FaceSeat = 0.42;

    /// <summary>Smallest prominence gain that makes a crop worth advising.</summary>
    public const double MinimumGain = 0.05;

    /// <summary>
    /// The ideal crop rectangle in source pixels, or null where the image carries no face.
    /// </summary>
    /// <remarks>
    /// Where the ideal window does not fit the image it is scaled down to fit, keeping its aspect,
    /// and then shifted to lie inside the image.
    /// </remarks>
    public static CropBox? For(ImageAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        // A zero face count or a non-positive face or image size gives no advice, which also keeps
        // the later divisions by image and crop size away from zero.
        if (analysis.FaceCount <= 0 || analysis.FaceW <= 0 || analysis.FaceH <= 0
            || analysis.Width <= 0 || analysis.Height <= 0) return null;
        // No head box at all, as Analysis reports one: no crop is advised, rather than the origin.
        if (analysis.FaceX == 0 && analysis.FaceY == 0 && analysis.FaceDirection == null) return null;
        // The face's larger dimension, with its height counted in the crop's own aspect.
        double budget = Math.Max(analysis.FaceW, analysis.FaceH / PortraitRatio);
        // For example, a 200x300 face gives a budget of max(200, 240) = 240, so the crop is 240 /
        // 0.45 ≈ 533.3 wide and 666.7 high.
        double cropWidth = budget / TargetProminence;
        double cropHeight = cropWidth * PortraitRatio;
        // Scale down, never up, so the crop fits the image.
        double magnification = Math.Min(1.0, Math.Min(analysis.Width / cropWidth, analysis.Height / cropHeight));
        // In a 400x600 image the scale factors are 0.75 and 0.9, so 0.75 shrinks that crop to
        // 400x500; the Min caps any overshoot so the clamp bounds below stay non-negative.
        cropWidth = Math.Min(cropWidth * magnification, analysis.Width);
        cropHeight = Math.Min(cropHeight * magnification, analysis.Height);
        // Centred horizontally on the face, with the face's centre seated at FaceSeat of the height.
        double centre = analysis.FaceX + analysis.FaceW / 2.0;
        double eyeLine = analysis.FaceY + analysis.FaceH / 2.0;
        double left = centre - cropWidth / 2.0;
        double top = eyeLine - cropHeight * FaceSeat;
        // Math.Clamp throws when its maximum is below its minimum, and the caps above keep Width -
        // cropWidth at zero or more, so a window pushed past an edge slides back inside.
        left = Math.Clamp(left, 0, analysis.Width - cropWidth);
        top = Math.Clamp(top, 0, analysis.Height - cropHeight);
        return new CropBox(left, top, cropWidth, cropHeight);
    }

    /// <summary>
    /// The advice itself, with both prominences already measured: against the photograph as it
    /// is, and against the crop it advises. Null exactly where <see cref="For"/> is.
    /// </summary>
    public static CropAdvice? Advise(ImageAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        if (For(analysis) is not { } frame) return null;
        // Each edge test allows half a pixel of slack, so a window whose edge meets the face box
        // edge still counts as framing it.
        bool framesTheFace =
            frame.X <= analysis.FaceX + 0.5 && frame.Y <= analysis.FaceY + 0.5
            && frame.X + frame.Width + 0.5 >= analysis.FaceX + analysis.FaceW
            && frame.Y + frame.Height + 0.5 >= analysis.FaceY + analysis.FaceH;
        return new CropAdvice(
            frame,
            ProminenceIn(analysis, analysis.Width, analysis.Height),
            ProminenceIn(analysis, frame.Width, frame.Height),
            framesTheFace);
    }

    /// <summary>
    /// Prominence is the larger of the face's width and height shares of the frame, so a 200x300
    /// face in a 400x500 crop scores max(0.5, 0.6) = 0.6.
    /// </summary>
    private static double ProminenceIn(ImageAnalysis analysis, double frameWidth, double frameHeight)
        => frameWidth <= 0 || frameHeight <= 0
            ? 0
            : Math.Max(analysis.FaceW / frameWidth, analysis.FaceH / frameHeight);
}
