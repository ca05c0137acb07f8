namespace DradeDor.Sections.Settings;

/// <summary>What the storage part of Settings shows: the data root, what the app keeps there, and the room left on its drive.</summary>
public sealed record StorageSummary(string Root, long? TotalApp, long? Free);
