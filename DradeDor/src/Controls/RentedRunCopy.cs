/*
 * Short words about a rented run that several screens share: a card's short name, a waited
 * length in words, and the fact that no card of the asked kind was free.
 */
using System.Globalization;

namespace DradeDor.Controls;

/// <summary>Words about a run on a rented card.</summary>
public static class RentedRunCopy
{
    private static readonly string[] MakerWords = ["NVIDIA ", "GeForce ", "Tesla "];

    /// <summary>
    /// The card's name without its maker's words ("NVIDIA GeForce RTX 4090" reads "RTX 4090"), or
    /// <see langword="null" /> when the id is blank or carries none of them.
    /// </summary>
    public static string? ShortName(string? card)
    {
        if (string.IsNullOrWhiteSpace(card))
            return null;
        var name = card.Trim();
        var shortened = name;
        foreach (var word in MakerWords)
        {
            if (shortened.StartsWith(word, StringComparison.OrdinalIgnoreCase))
                shortened = shortened[word.Length..].TrimStart();
        }
        return shortened.Length == 0 || shortened == name ? null : shortened;
    }

    /// <summary>A length in whole minutes and hours: "1 minute", "40 minutes", "2 hours 5 minutes".</summary>
    public static string Waited(TimeSpan length)
    {
        var minutes = Math.Max(1, (int)Math.Round(length.TotalMinutes, MidpointRounding.AwayFromZero));
        var hours = minutes / 60;
        var rest = minutes % 60;
        if (hours == 0)
            return Count(rest, "minute");
        return rest == 0 ? Count(hours, "hour") : Count(hours, "hour") + " " + Count(rest, "minute");
    }

    /// <summary>
    /// That no card of the ticked kind was free on RunPod, and, when the run waited for one, for
    /// how long.
    /// </summary>
    public static string NoCardFreeFact(string? card, TimeSpan? waited)
    {
        var name = ShortName(card) ?? (string.IsNullOrWhiteSpace(card) ? "card of the kind ticked" : card.Trim());
        return waited is { } length
            ? $"No {name} came free on RunPod in {Waited(length)}."
            : $"No {name} is free on RunPod right now.";
    }

    private static string Count(int n, string unit) =>
        n.ToString(CultureInfo.InvariantCulture) + " " + unit + (n == 1 ? "" : "s");
}
