/*
 * Supplies a fixed list of sentences to read aloud and chooses which one to show next. Reading
 * starts at the middle sentence, and each take moves the choice. A negative result steps forward
 * and a positive one steps back, both stopping at the ends. Zero steps forward and wraps, so with
 * five sentences Next(4, 0) is 0.
 */
namespace DradeDor.Sections.Library.Voice;

/// <summary>The sentences to read aloud when recording a voice.</summary>
public static class VoiceSentences
{
    /// <summary>
    /// First takes Count / 2 of this list, so with these five sentences reading starts at index 2.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        "On a bright morning in early spring, we walked along the river and watched the boats drift slowly past the old stone bridge.",
        "The little café on the corner opens at seven, and by eight every table is taken by people reading, talking and drinking strong coffee.",
        "When the rain finally stopped, the whole street smelled of wet leaves, and the children ran outside to splash in every puddle they could find.",
        "My grandmother kept a garden full of roses and tomatoes, and every summer she gave away more fruit and flowers than she ever kept for herself.",
        "If you follow the narrow path past the lighthouse and over the hill, you reach a quiet beach where the sand is soft and the water is always cold.",
    ];

    /// <summary>The sentence shown first: the middle one.</summary>
    public static int First => All.Count / 2;

    /// <summary>The sentence to show after <paramref name="current"/>, moving by how the last take went.</summary>
    public static int Next(int current, int lastTake) => lastTake switch
    {
        < 0 => Math.Min(All.Count - 1, current + 1),
        > 0 => Math.Max(0, current - 1),
        _ => (current + 1) % All.Count,
    };
}
