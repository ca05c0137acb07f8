/*
 * A scene requirement is an OR over its predicates. Holds returns true as soon as one alternative
 * holds, and false if none does. EnsureValid checks that at least one alternative exists,
 * validates each alternative, and requires that all of them read the first one's facet. ToString
 * joins the alternatives' labels with " | ".
 */
namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// What a scene step demands of the scene it renders: one question, answered by its alternatives.
/// </summary>
/// <remarks>
/// <see cref="AnyOf"/> is a disjunction: the requirement holds when any one alternative does. All
/// alternatives must read the same facet; a requirement reading two facets is refused by
/// <see cref="EnsureValid"/>.
/// </remarks>
/// <param name="AnyOf">The alternatives this step admits.</param>
public sealed record CraftSceneRequirement(IReadOnlyList<CraftScenePredicate> AnyOf)
{
    /// <summary>
    /// Whether the candidate's scene satisfies any alternative.
    /// </summary>
    /// <param name="candidate">The candidate whose rendering settings and target are tested.</param>
    /// <returns><see langword="true"/> when at least one test holds.</returns>
    public bool Holds(CraftCandidate candidate)
    {
        // Alternatives are tried in list order, and the first match ends the loop. An empty list
        // never enters the loop and returns false.
        foreach (var predicate in AnyOf)
        {
            if (predicate.Holds(candidate))
            {
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc/>
    public override string ToString() => string.Join(" | ", AnyOf);

    /// <summary>
    /// Refuses a requirement no caller can have written: one that admits nothing, or one that reads two
    /// facets under a disjunction.
    /// </summary>
    /// <remarks>
    /// An alternative that is invalid is reported as such rather than counted as one that does not hold.
    /// </remarks>
    public void EnsureValid()
    {
        // This check also ensures that AnyOf[0] below has an element to read.
        if (AnyOf.Count == 0)
        {
            throw new InvalidOperationException(
                "A scene requirement carries no predicate, which is a disjunction nothing can satisfy.");
        }

        // The first predicate sets the reference facet, so it always passes the comparison against
        // itself.
        var facet = AnyOf[0].Facet;
        foreach (var predicate in AnyOf)
        {
            // Each predicate is validated before its facet is compared. So in a list such as a
            // valid shape followed by a band of 0..1, the invalid band is reported rather than the
            // mixed facets.
            predicate.EnsureValid();
            if (predicate.Facet != facet)
            {
                throw new InvalidOperationException(
                    $"The scene requirement \"{this}\" reads both {facet} and {predicate.Facet}. A " +
                    "requirement is one question with alternative answers, and one holding two " +
                    "questions is satisfied whenever either is, which is not what any authored row " +
                    "means.");
            }
        }
    }
}
