namespace Calletec.Core.Rendering;

/// <summary>One image's reference-check result. Every field is numeric or short
/// text, so the record carries no image content.</summary>
public sealed record IdentityScoreOutcome(
    string Image,
    IdentityScoreVerdict Verdict,
    double? Score,
    string? MatchedReference,
    int FaceCount,
    int ReferenceCount,
    int ScoredReferences,
    string? Error);
