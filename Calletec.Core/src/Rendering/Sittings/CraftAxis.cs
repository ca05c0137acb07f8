/*
 * Describes one craft axis and checks that its shape holds: a dotted id, a label without padding,
 * a cardinality, and a non-empty list of terms with no repeats. EnsureValid runs the shape check
 * before validating each term on its own. Find looks a term up by id.
 */
using System.Globalization;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// One craft axis: its id, the label a surface shows for it, how many of its terms it may contribute, and its terms in
/// order.
/// </summary>
public sealed record CraftAxis(
    string Id,
    string Name,
    CraftCardinality Cardinality,
    IReadOnlyList<CraftTerm> Terms)
{
    public void EnsureValid()
    {
        EnsureShapeValid();
        foreach (CraftTerm term in Terms)
        {
            term.EnsureValid();
        }
    }

    internal void EnsureShapeValid()
    {
        if (!CraftReference.IsAxisId(Id))
        {
            throw new InvalidOperationException(
                $"The craft axis id \"{Id}\" is not written as a group and a leaf in kebab, separated by a dot, which is what every axis in the specification " +
                "and the research brief is: light.quality, styling.hair, register.intent.");
        }

        // The name must be non-blank and equal to its trimmed form, so " Hair" and "Hair " are
        // both rejected.
        if (string.IsNullOrWhiteSpace(Name) || !string.Equals(Name, Name.Trim(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"The craft axis \"{Id}\" has no usable Name. It is the label a surface puts on the control, so it is written and it is not padded.");
        }

        // Null is checked before Cardinality.EnsureValid is called, so a missing cardinality gives
        // this message instead of a null dereference.
        if (Cardinality is null)
        {
            throw new InvalidOperationException($"The craft axis \"{Id}\" has no cardinality.");
        }

        Cardinality.EnsureValid();

        if (Terms is null || Terms.Count == 0)
        {
            throw new InvalidOperationException(
                $"The craft axis \"{Id}\" has no terms. An axis with nothing to draw is an axis that was started and not finished, and the scheduler would " +
                "silently skip it.");
        }

        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (CraftTerm term in Terms)
        {
            if (term is null)
            {
                throw new InvalidOperationException($"The craft axis \"{Id}\" carries a term that is not there.");
            }

            // HashSet.Add returns false for an id already seen, so the second copy of a term id
            // throws. Because of this, Find's first match is the only match on a validated axis.
            if (!seen.Add(term.Id))
            {
                throw new InvalidOperationException(
                    $"The craft axis \"{Id}\" carries the term \"{term.Id}\" twice. Ids are unique inside an axis, because that is the whole of what makes a " +
                    "reference to one resolve.");
            }
        }

        // For example, a maximum of 4 on an axis with 3 terms throws, while a maximum equal to the
        // term count passes.
        if (Cardinality.Maximum > Terms.Count)
        {
            throw new InvalidOperationException(
                $"The craft axis \"{Id}\" may contribute up to {Cardinality.Maximum.ToString(CultureInfo.InvariantCulture)} terms and only has " +
                $"{Terms.Count.ToString(CultureInfo.InvariantCulture)}. A cap above the count is a cap that does nothing, and it usually means terms were " +
                "dropped rather than that the cap was meant.");
        }
    }

    /// <summary>
    /// First term with this id, or nothing. <paramref name="termId"/> is the term id, ordinal.
    /// </summary>
    public CraftTerm? Find(string termId) =>
        Terms.FirstOrDefault(term => string.Equals(term.Id, termId, StringComparison.Ordinal));
}
