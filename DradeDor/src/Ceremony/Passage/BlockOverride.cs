namespace DradeDor.Ceremony.Passage;

/// <summary>
/// An actor's acknowledgment of a structural block, with a label and a note.
/// </summary>
public sealed record BlockOverride(string Label, string Note);
