/*
 * Says a duration the way a person would: "about ten minutes", "about an hour", "about 3 hours".
 * Below two minutes, or with no trustworthy figure (null, negative, not a number), there is no
 * wording: a near-zero or unknown estimate is not worth a number, and callers show their own.
 */
using System.Globalization;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>Durations in honest, rounded words.</summary>
public static class HonestDuration
{
    private static readonly string[] Words =
        ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve"];

    /// <summary>The duration of <paramref name="seconds"/> in words; null below two minutes or without a figure.</summary>
    public static string? Describe(double? seconds)
    {
        if (seconds is not { } s || double.IsNaN(s) || double.IsInfinity(s) || s < 120)
        {
            return null;
        }

        double minutes = s / 60d;
        if (minutes < 55)
        {
            // Up to ten minutes to the minute, then to the nearest five.
            int said = minutes < 10 ? (int)Math.Round(minutes) : (int)(Math.Round(minutes / 5d) * 5);
            return $"about {Number(said)} minutes";
        }

        double hours = minutes / 60d;
        if (hours < 1.5)
        {
            return "about an hour";
        }

        if (hours < 36)
        {
            return $"about {Number((int)Math.Round(hours))} hours";
        }

        int days = (int)Math.Round(hours / 24d);
        return days == 1 ? "about a day" : $"about {Number(days)} days";
    }

    private static string Number(int value) =>
        value >= 0 && value < Words.Length ? Words[value] : value.ToString(CultureInfo.InvariantCulture);
}
