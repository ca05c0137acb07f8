namespace DradeDor.Sections.Settings;

/// <summary>The newest photo-check record: its reason and when it was taken, when the header says.</summary>
internal sealed record LatestExamine(string Reason, DateTimeOffset? RecordedAt);
