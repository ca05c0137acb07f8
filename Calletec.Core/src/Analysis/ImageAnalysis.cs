/*
 * One photograph's measured facts, as the analysis script writes them: size, format, sharpness,
 * the faces found and where, the look colours and, for a frame taken from a video, where it came
 * from. Only Path must be supplied; LookGrouper fills Look through `with`.
 */
namespace Calletec.Core.Analysis;

/// <summary>One face box, in pixels of the analysed image.</summary>
public sealed record FaceRegion
{
    public int X { get; init; }

    public int Y { get; init; }

    public int W { get; init; }

    public int H { get; init; }

    public FaceRegion()
    {
    }

    public FaceRegion(int x, int y, int w, int h)
    {
        X = x;
        Y = y;
        W = w;
        H = h;
    }
}

/// <summary>The analysis of one photograph.</summary>
public sealed record ImageAnalysis
{
    public required string Path { get; init; }

    public string? ThumbPath { get; init; }

    public bool Ok { get; init; }

    public string? Error { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public double Megapixels { get; init; }

    public int ShortSide { get; init; }

    public double Aspect { get; init; }

    public string? Format { get; init; }

    public bool ExifRotated { get; init; }

    public double Sharpness { get; init; }

    public string? SharpnessScope { get; init; }

    public int FaceCount { get; init; }

    public bool FaceDetectFailed { get; init; }

    public int FaceW { get; init; }

    public int FaceH { get; init; }

    public int FaceX { get; init; }

    public int FaceY { get; init; }

    public IReadOnlyList<FaceRegion>? Faces { get; init; }

    public string? FaceDirection { get; init; }

    public string? Expression { get; init; }

    public double FaceProminence { get; init; }

    public double SecondFaceShare { get; init; }

    public bool? HasTextOverlay { get; init; }

    public string? Phash { get; init; }

    public double MeanLuminance { get; init; }

    public DateTime? CapturedAt { get; init; }

    public IReadOnlyList<double>? ColourCast { get; init; }

    public IReadOnlyList<double>? LookColours { get; init; }

    /// <summary>The video this frame was taken from; left out of the JSON for a still.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceVideo { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? SourceAtMilliseconds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceFrame { get; init; }

    /// <summary>The look group LookGrouper put this photograph in.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Look { get; init; }

    public double? FaceQuality { get; init; }
}
