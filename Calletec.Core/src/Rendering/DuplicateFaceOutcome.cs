namespace Calletec.Core.Rendering;

/// <summary>One candidate image's duplicate-face verdict. Every field is numeric
/// or short text, so the record carries no image content.</summary>
public sealed record DuplicateFaceOutcome(
    string Path,
    bool Hit,
    DuplicateFaceVerdict Verdict,
    double? Score,
    double Threshold,
    int FaceCount,
    int Attempt,
    string? Error);
