namespace DradeDor.Sections.NewLikeness;

/// <summary>One line of text on a set's card, and whether it is advice.</summary>
public sealed record SetCardLine(string Text, bool IsAdvice);
