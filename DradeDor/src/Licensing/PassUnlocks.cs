/*
 * Builds the pass dialog's three rows from a standing and an optional licence payload: scene
 * styles, repairs and crops, and every other feature. For builds the offer, with every row unlit,
 * when the standing still waits for a pass or no payload is given; otherwise it tests the
 * payload's capabilities against feature ids and the catalogue. Summarise turns feature ids into
 * each row's subtitle, and the tips list catalogue names, so the catalogue's order decides what is
 * shown. Features leaves out scene styles and the three repairs because they have rows of their
 * own.
 */
using System.Globalization;
using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Features;

namespace DradeDor.Licensing;

/// <summary>
/// The in-app reminder of what each pass opens, spoken in plain words and shown beside
/// the passes themselves: what is on offer to a standing without a pass, or what a
/// held pass's capabilities actually carry.
/// </summary>
public sealed record PassUnlocks(
    bool IsOffer,
    string Heading,
    PassUnlockRow SceneStyles,
    PassUnlockRow Repairs,
    PassUnlockRow More)
{
    /// <summary>
    /// Lays out what the standing reaches. A passport has paid for capabilities; a
    /// standing with no pass behind it has been offered them, and is shown what is on
    /// offer. Which of the two it is comes from <see cref="PassTicketReading.WaitsForAPass"/>.
    /// </summary>
    public static PassUnlocks For(PassStanding standing, LicencePayload? payload)
    {
        // Either test alone makes this the offer, so a standing that waits for a pass shows the
        // offer even when a payload is present; below this point the payload is known to be
        // non-null.
        if (PassTicketReading.WaitsForAPass(standing) || payload is null)
        {
            // Every offer row is unlit, and the third row's tip has no body, only the catalogue
            // names that no other row covers.
            return new PassUnlocks(
                IsOffer: true,
                "A pass unlocks",
                new PassUnlockRow(
                    "Scene styles",
                    "Curated looks for your pictures",
                    Included: false,
                    PassTip.Of("Scene styles", ["A scene style gives a picture of your likeness a curated look."])),
                new PassUnlockRow(
                    "Repairs and crops",
                    "Fixing and cropping your photographs",
                    Included: false,
                    PassTip.Of("Repairs and crops", ["Calletec repairs a photograph and crops a close-up copy of it, on this computer."])),
                new PassUnlockRow(
                    "More features",
                    "Whole sittings, advanced settings and more",
                    Included: false,
                    new PassTip("What a pass can include", [], NotElsewhere(), string.Empty)));
        }

        // Scene styles depend on the single capability id scenes.adapters; without it the row
        // still appears but reads as not included.
        PassUnlockRow sceneStyles = payload.Capabilities.Includes("scenes.adapters")
            ? new PassUnlockRow(
                "Scene styles",
                "Curated looks for your pictures",
                Included: true,
                PassTip.Of("Scene styles", ["A scene style gives a picture of your likeness a curated look."]))
            : new PassUnlockRow(
                "Scene styles",
                "Not with this pass",
                Included: false,
                PassTip.Of("Scene styles", ["This pass does not include it."]));

        // Keeps catalogue order and only the repair ids the capabilities include, so a pass with
        // repair.one alone yields a one-entry array and a lit row.
        FeatureDescriptor[] repairs = FeatureCatalogue.All
            .Where(descriptor => IsARepair(descriptor.Id) && payload.Capabilities.Includes(descriptor.Id))
            .ToArray();

        // An empty array gives the unlit row; otherwise the subtitle comes from Summarise over the
        // ids, and the tip names each included repair.
        PassUnlockRow repairsRow = repairs.Length == 0
            ? new PassUnlockRow(
                "Repairs and crops",
                "Not with this pass",
                Included: false,
                PassTip.Of("Repairs and crops", ["This pass does not include it."]))
            : new PassUnlockRow(
                "Repairs and crops",
                Summarise(repairs.Select(descriptor => descriptor.Id)),
                Included: true,
                new PassTip(
                    "Repairs and crops",
                    ["Calletec repairs a photograph and crops a close-up copy of it, on this computer."],
                    [.. repairs.Select(descriptor => descriptor.Name)],
                    string.Empty));

        return new PassUnlocks(
            IsOffer: false,
            "This pass includes",
            sceneStyles,
            repairsRow,
            Features(payload.Capabilities));
    }

    /// <summary>
    /// Puts plain words on a list of catalogue feature ids: ideas, then ideas and
    /// repairs, then ideas, repairs and crops, and with four or more names the first
    /// three and <c>and more</c> so no heading has to grow with the catalogue.
    /// </summary>
    public static string Summarise(IEnumerable<string> featureIds)
    {
        // A null sequence throws; an empty one, or one whose ids all map to no words, yields the
        // empty string.
        ArgumentNullException.ThrowIfNull(featureIds);

        // The same words are never written twice, and they are spoken in the order given.
        List<string> words = featureIds.Select(PassCopy.FeatureWords).OfType<string>().Distinct(StringComparer.Ordinal).ToList();

        // With the words a, b, c and d, the last case gives a, b, c and more; any count above
        // three drops everything past the third.
        string clause = words.Count switch
        {
            0 => string.Empty,
            1 => words[0],
            2 => words[0] + " and " + words[1],
            3 => words[0] + ", " + words[1] + " and " + words[2],
            _ => words[0] + ", " + words[1] + ", " + words[2] + " and more",
        };

        // Only the first character is upper-cased, by invariant rules, so a, b and c becomes A, b
        // and c; the empty clause is returned unchanged because indexing it would throw.
        return clause.Length == 0
            ? clause
            : char.ToUpper(clause[0], CultureInfo.InvariantCulture) + clause[1..];
    }

    /// <summary>
    /// The row for what the catalogue's other features unlock between them. Everything
    /// means every feature in the catalogue; a passport naming individual features is
    /// answered with those, because a licence may carry any subset.
    /// </summary>
    private static PassUnlockRow Features(LicenceCapabilities capabilities)
    {
        // IsEverything takes precedence over any individual ids, and the tip lists every catalogue
        // name that has no row of its own.
        if (capabilities.IsEverything)
        {
            return new PassUnlockRow(
                "Every feature",
                "Whole sittings, advanced settings and more",
                Included: true,
                new PassTip("This pass includes", ["This pass includes every feature."], NotElsewhere(), string.Empty));
        }

        // Excludes ids that already have rows, so the count below covers only features the first
        // two rows leave out.
        FeatureDescriptor[] otherFeatures = FeatureCatalogue.All
            .Where(descriptor => !HasTile(descriptor.Id) && capabilities.Includes(descriptor.Id))
            .ToArray();

        // When nothing remains, the row is unlit and has an empty subtitle instead of a heading
        // that says zero.
        if (otherFeatures.Length == 0)
        {
            return new PassUnlockRow(
                "No more features",
                string.Empty,
                Included: false,
                PassTip.Of("This pass includes", ["This pass includes no extra features."]));
        }

        // One feature gets its own singular wording; two or more fill PassFormats.SomeFeatures
        // with the count, formatted invariantly.
        string heading = otherFeatures.Length == 1
            ? "1 more feature"
            : string.Format(CultureInfo.InvariantCulture, PassFormats.SomeFeatures, otherFeatures.Length);

        return new PassUnlockRow(
            heading,
            Summarise(otherFeatures.Select(descriptor => descriptor.Id)),
            Included: true,
            new PassTip("This pass includes", [], [.. otherFeatures.Select(descriptor => descriptor.Name)], string.Empty));
    }

    /// <summary>True for a catalogue feature that is one of the three repairs; the row above answers for them.</summary>
    private static bool IsARepair(string featureId) =>
        featureId is "repair.all" or "repair.one" or "crop.closeup";

    /// <summary>Whether the row above answers for a catalogue feature; these are the names it does not repeat.</summary>
    private static bool HasTile(string featureId) => featureId == "scenes.adapters" || IsARepair(featureId);

    /// <summary>The catalogue features the dialog names nowhere else, in its own order.</summary>
    private static string[] NotElsewhere() =>
        FeatureCatalogue.All
            .Where(descriptor => !HasTile(descriptor.Id))
            .Select(descriptor => descriptor.Name)
            .ToArray();
}
