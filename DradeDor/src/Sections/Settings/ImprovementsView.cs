namespace DradeDor.Sections.Settings;

/// <summary>Render contract for the Improvements section</summary>
public sealed record ImprovementsView(
    ImprovementsKind Kind,
    double Percent = 0,
    DateTimeOffset? CheckedAt = null,
    long NeededBytes = 0,
    long? FreeBytes = null,
    string? Drive = null,
    ConnectionCost Cost = ConnectionCost.Unknown,
    string? Note = null)
{
    /// <summary>Idle view</summary>
    public static ImprovementsView Off { get; } = new(ImprovementsKind.Off);
}
