/*
 * Says how long something will take in the rounded words a person would use ("about ten
 * minutes", "about two hours"), and says nothing where no honest figure can be given: no
 * estimate, a negative or non-finite one, or one under two minutes.
 */
using System.Globalization;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>Durations in rounded words.</summary>
public static class HonestDuration
{
    private static readonly string[] Words =
        ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten"];

    /// <summary>The words for <paramref name="seconds"/>, or null when no honest figure can be said.</summary>
    public static string? Describe(double? seconds)
    {
        if (seconds is not { } value || !double.IsFinite(value) || value < 120)
        {
            return null;
        }

        var minutes = value / 60.0;
        if (minutes < 55)
        {
            // Under ten minutes by the minute, then by five minutes.
            var rounded = minutes < 10 ? (int)Math.Round(minutes) : (int)Math.Round(minutes / 5.0) * 5;
            return $"about {Say(rounded)} minutes";
        }

        var hours = Math.Round(minutes / 60.0 * 2, MidpointRounding.AwayFromZero) / 2;
        if (hours <= 1)
        {
            return "about an hour";
        }
        return hours % 1 == 0
            ? $"about {Say((int)hours)} hours"
            : $"about {hours.ToString("0.#", CultureInfo.InvariantCulture)} hours";
    }

    private static string Say(int count) =>
        count >= 0 && count < Words.Length ? Words[count] : count.ToString(CultureInfo.InvariantCulture);
}
