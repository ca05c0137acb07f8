/*
 * Builds and parses item ids of the form likenessId.item, and the automation ids derived from
 * them.
 */
namespace DradeDor.Sections.Work;

public static class LikenessGroupIds
{
    public const string ChosenAutomationPrefix = "Tab.chosen.";

    public static string Of(string likenessId, string item) => $"{likenessId}.{item}";

    public static bool TrySplit(string id, out string likenessId, out string item)
    {
        // Splits at the last dot so likeness ids may contain dots: "a.b.voice" gives "a.b" and
        // "voice"; no dot, a leading dot or a trailing dot fails.
        var separator = id.LastIndexOf('.');
        if (separator <= 0 || separator == id.Length - 1)
        {
            likenessId = string.Empty;
            item = string.Empty;
            return false;
        }

        likenessId = id[..separator];
        item = id[(separator + 1)..];
        return true;
    }

    /// <summary>
    /// A chosen group drops its likeness id, giving "Tab.chosen.voice" instead of "Tab.abc.voice".
    /// </summary>
    internal static string AutomationIdOf(bool chosen, string likenessId, string item) =>
        chosen ? ChosenAutomationPrefix + item : "Tab." + Of(likenessId, item);
}
