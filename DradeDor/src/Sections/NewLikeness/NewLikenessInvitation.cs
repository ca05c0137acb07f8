/*
 * Builds the invitation page's text: the badge naming the accepted file types and the smallest
 * edge, and the line quoting the readiness targets' total span. Both use invariant formatting, so
 * the numbers print the same under every culture.
 */
namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// The words on the plain page a fresh person opens onto.
/// </summary>
public static class NewLikenessInvitation
{
    /// <summary>
    /// The badge's guidance: which files are accepted and how small a
    /// picture may be.
    /// </summary>
    public static string FormatBadge(int minEdgePx) =>
        System.FormattableString.Invariant($"JPG, PNG or WEBP | Min. {minEdgePx}px");

    /// <summary>The line that tells how many photographs make the strongest likeness.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="targets"/> is <see langword="null"/>.</exception>
    public static string Needs(Calletec.Core.Evaluation.ReadinessTargets targets)
    {
        ArgumentNullException.ThrowIfNull(targets);

        // With TotalMin 20 and TotalMax 40 the sentence reads "20 to 40 photographs make the
        // strongest likeness."
        return System.FormattableString.Invariant(
            $"Drop photographs of one person here. {targets.TotalMin} to {targets.TotalMax} photographs make the strongest likeness.");
    }
}
