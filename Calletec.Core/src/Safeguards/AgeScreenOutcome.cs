namespace Calletec.Core.Safeguards;

/// <summary>One reference picture's screening result. Every field is numeric or
/// short text, so the record carries no image content.</summary>
public sealed record AgeScreenOutcome(
    string Path,
    AgeScreenVerdict Verdict,
    AgeScreenReason Reason,
    int FaceCount,
    double? YoungestClearAgeYears,
    string? ContentSha256);
