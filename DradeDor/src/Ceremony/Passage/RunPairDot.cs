namespace DradeDor.Ceremony.Passage;

/// <summary>One dot of the run's pair progress: whether it is answered and whether it is the current pair.</summary>
public sealed record RunPairDot(bool IsAnswered, bool IsCurrent);
