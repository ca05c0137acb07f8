/*
 * Holds the regions a rented run may be placed in, or the switch that lifts the filter, and
 * answers whether a given region is acceptable. The constructor normalises every region to trimmed
 * upper case and refuses a closed switch with no region. WithAnywhere and WithRegion build new
 * instances through that constructor, so every instance keeps that rule. DefaultFor chooses the
 * starting value from a country code.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Where a rented run is willing to be placed, one tick box per region plus a switch that ticks them all.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Anywhere"/> is the switch that places the run wherever RunPod has room; otherwise the run
/// is limited to the ticked regions. <see cref="DefaultFor"/> picks Europe for a European country and
/// Anywhere for everything else.
/// </para>
/// <para>
/// A set is never empty when the switch is off: a run in no region is a run that can never be worked,
/// and clearing the last tick is refused.
/// </para>
/// </remarks>
public sealed record RunPlaceChoice
{
    /// <summary>The one region the screen names.</summary>
    public const string EuropeRegion = "EUROPE";

    /// <summary>Anywhere — no region filter at all.</summary>
    public static readonly RunPlaceChoice AnywhereRunPodHasAPlace = new(anywhere: true, []);

    /// <summary>Europe only.</summary>
    public static readonly RunPlaceChoice EuropeOnly = new(anywhere: false, [EuropeRegion]);

    private readonly bool runsAnywhere;
    private readonly IReadOnlyList<string> chosenRegions;

    public RunPlaceChoice(bool anywhere, IEnumerable<string> regions)
    {
        ArgumentNullException.ThrowIfNull(regions);

        // A list rather than a set keeps the order the regions were given in, which Equals and
        // ToString depend on.
        List<string> chosen = [];
        foreach (string? region in regions)
        {
            // Null and blank entries are skipped silently, so a list of only blanks counts as
            // empty and trips the check below.
            if (string.IsNullOrWhiteSpace(region))
            {
                continue;
            }

            // Normalising here lets " europe " and "EUROPE" collapse into one entry.
            string spelt = region.Trim().ToUpperInvariant();
            if (!chosen.Contains(spelt, StringComparer.Ordinal))
            {
                chosen.Add(spelt);
            }
        }

        // With the switch on, an empty list is allowed; AnywhereRunPodHasAPlace is built that way.
        if (!anywhere && chosen.Count == 0)
        {
            throw new ArgumentException(
                "A rented run needs at least one place: tick a region, or anywhere.",
                nameof(regions));
        }

        runsAnywhere = anywhere;
        chosenRegions = chosen;
    }

    /// <summary>Whether the switch is on: the run may be placed without a region filter.</summary>
    public bool Anywhere => runsAnywhere;

    /// <summary>
    /// The ticked regions, trimmed, upper cased and without duplicates.
    /// </summary>
    public IReadOnlyList<string> Regions => chosenRegions;

    /// <summary>
    /// Whether a pod in this region satisfies the choice. Everything does under Anywhere; otherwise the
    /// region must be ticked, and an absent region satisfies nothing.
    /// </summary>
    public bool Allows(string? region) =>
        Anywhere
        || !string.IsNullOrWhiteSpace(region) && Regions.Contains(region.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the given region is ticked, regardless of the switch.
    /// </summary>
    public bool Ticks(string? region) =>
        !string.IsNullOrWhiteSpace(region) && Regions.Contains(region.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The EEA countries, Switzerland and the United Kingdom, as two-letter codes.
    /// </summary>
    public static readonly IReadOnlySet<string> EuropeanCountryCodes = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT",
        "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE", "IS", "LI", "NO",
        "CH", "GB"
    };

    /// <summary>
    /// Whether a two-letter code is European under <see cref="EuropeanCountryCodes"/>.
    /// </summary>
    public static bool IsInEurope(string? twoLetterIsoRegion) =>
        twoLetterIsoRegion is not null && EuropeanCountryCodes.Contains(twoLetterIsoRegion.Trim());

    /// <summary>
    /// Europe when <paramref name="twoLetterIsoRegion"/> is in it, else Anywhere.
    /// </summary>
    public static RunPlaceChoice DefaultFor(string? twoLetterIsoRegion) =>
        IsInEurope(twoLetterIsoRegion) ? EuropeOnly : AnywhereRunPodHasAPlace;

    /// <summary>
    /// Moves the switch. The ticked regions are kept; turning the switch off with no region ticked ticks
    /// <paramref name="fallbackRegion"/> when one is given, and otherwise leaves the choice as it is.
    /// </summary>
    public RunPlaceChoice WithAnywhere(bool anywhere, string? fallbackRegion = null) =>
        anywhere == Anywhere
            ? this
            : anywhere
                ? new RunPlaceChoice(anywhere: true, Regions)
                : Regions.Count > 0
                    ? new RunPlaceChoice(anywhere: false, Regions)
                    : !string.IsNullOrWhiteSpace(fallbackRegion)
                        ? new RunPlaceChoice(anywhere: false, [fallbackRegion])
                        : this;

    /// <summary>
    /// Ticks or clears one region. Clearing the last ticked region while not on Anywhere is refused and
    /// the choice stays as it is: a run with no place could never be worked.
    /// </summary>
    public RunPlaceChoice WithRegion(string region, bool ticked)
    {
        // A blank region is refused outright here, unlike in the constructor, where it is skipped.
        ArgumentException.ThrowIfNullOrWhiteSpace(region);

        string spelt = region.Trim().ToUpperInvariant();
        // Stored regions are already upper case, so an ordinal lookup of the normalised name is
        // enough.
        bool wasTicked = Regions.Contains(spelt, StringComparer.Ordinal);
        if (ticked == wasTicked)
        {
            return this;
        }

        if (ticked)
        {
            // A new region goes to the end, so ticking B and then A gives the order B, A.
            return new RunPlaceChoice(Anywhere, [.. Regions, spelt]);
        }

        // Under Anywhere the last region may be cleared, leaving an empty list with the switch on;
        // with the switch off, the single remaining tick stays.
        return !Anywhere && Regions.Count == 1
            ? this
            : new RunPlaceChoice(Anywhere, Regions.Where(other => !string.Equals(other, spelt, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Order counts: a choice ticking B, A does not equal one ticking A, B, though both allow the
    /// same pods.
    /// </summary>
    public bool Equals(RunPlaceChoice? other) =>
        other is not null
        && Anywhere == other.Anywhere
        && Regions.SequenceEqual(other.Regions, StringComparer.Ordinal);

    /// <summary>
    /// Hashes the same switch and ordered regions that Equals compares, so equal choices hash
    /// alike.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode code = new();
        code.Add(Anywhere);
        foreach (string region in Regions)
        {
            code.Add(region, StringComparer.Ordinal);
        }

        return code.ToHashCode();
    }

    /// <summary>
    /// Prints the ticked regions joined by commas, or "anywhere" when the switch is on, whatever
    /// regions are kept.
    /// </summary>
    public override string ToString() => Anywhere ? "anywhere" : string.Join(", ", Regions);
}
