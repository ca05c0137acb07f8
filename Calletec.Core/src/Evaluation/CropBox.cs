namespace Calletec.Core.Evaluation;

/// <summary>
/// An axis-aligned rectangle of source pixels, in image coordinates.
/// </summary>
public readonly record struct CropBox(double X, double Y, double Width, double Height);
