/*
 * The prior the name advice rests on: whether the typed trigger is a word the model already knows
 * (a common English word, the gender lemmas among them), and a made-up word to offer instead. The
 * made-up word keeps the typed word's consonants so it still reads as the person's choice.
 */
namespace DradeDor.Sections.NewLikeness;

/// <summary>Whether a trigger word is already known, and a rarer one to use instead.</summary>
internal static class TriggerWordPrior
{
    private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        "he", "him", "his", "she", "her", "hers", "man", "woman", "boy", "girl",
        "person", "people", "men", "women", "child", "baby", "lady", "guy", "king", "queen",
        "mother", "father", "mom", "dad", "sister", "brother", "friend", "wife", "husband", "son", "daughter",
        "face", "photo", "picture", "portrait", "model", "style", "art", "love", "life", "home",
        "dog", "cat", "bird", "horse", "fish", "tree", "flower", "rose", "lily", "river", "sky", "sun", "moon", "star",
        "rain", "snow", "fire", "water", "stone", "rock", "gold", "silver", "red", "blue", "green", "black", "white",
        "summer", "winter", "spring", "autumn", "day", "night", "city", "road", "house", "car", "book",
        "angel", "hope", "joy", "grace", "faith", "honey", "sugar", "candy", "apple", "cherry", "pearl", "ruby",
        "john", "james", "mary", "anna", "emma", "david", "michael", "sarah", "laura", "paul", "peter", "mark",
    };

    /// <summary>Whether the model already knows the word, so a likeness named by it would mix with it.</summary>
    public static bool IsKnown(string? word) =>
        !string.IsNullOrWhiteSpace(word) && Known.Contains(word.Trim());

    /// <summary>A made-up word built from the typed one's consonants, never itself a known word.</summary>
    public static string Rarer(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        var consonants = new string([.. word.Trim().ToLowerInvariant().Where(letter => char.IsAsciiLetter(letter) && !"aeiouy".Contains(letter))]);
        var rarer = (consonants.Length == 0 ? "x" : consonants) + "yx";
        while (rarer.Length < 4)
            rarer += "z";
        return rarer;
    }
}
