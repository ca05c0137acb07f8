/*
 * Names of the places a rented run may go, as the run-place choice and the training copy say them.
 */
using System.Globalization;
using Calletec.Infrastructure.RunPod;

namespace DradeDor.Sections.CloudGpu;

/// <summary>Words for the places a rented run may go.</summary>
public static class RunPlaceChoiceCopy
{
    /// <summary>A region's name for a person: EUROPE reads Europe, NORTH_AMERICA reads North America.</summary>
    public static string RegionName(string region)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(region);
        var words = region.Trim().Replace('_', ' ').Replace('-', ' ').ToLowerInvariant();
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(words);
    }

    /// <summary>Where rented runs go under the choice, in one line.</summary>
    public static string Live(RunPlaceChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        if (choice.Anywhere)
            return "Rented runs go to any place RunPod has a card.";
        var names = choice.Regions.Select(RegionName).ToArray();
        var listing = names.Length == 1 ? names[0] : string.Join(", ", names[..^1]) + " or " + names[^1];
        return $"Rented runs go only to RunPod places in {listing}.";
    }
}
