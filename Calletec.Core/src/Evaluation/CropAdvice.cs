namespace Calletec.Core.Evaluation;

/// <summary>
/// An advised crop: the box, the face's prominence in the image as it is and in the crop, and
/// whether the box still frames the whole face.
/// </summary>
public readonly record struct CropAdvice(
    CropBox Box,
    double ProminenceNow,
    double ProminenceAfter,
    bool FramesTheFace)
{
    /// <summary>How much more of the frame the face will occupy after the crop.</summary>
    public double Gain => ProminenceAfter - ProminenceNow;

    /// <summary>A crop that will actually occupy the frame more, not merely drift it.</summary>
    public bool Tightens => FramesTheFace && Gain >= 0.05;
}
