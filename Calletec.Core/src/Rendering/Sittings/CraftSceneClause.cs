/*
 * Turns a scheduled brief into an ordered list of either clauses or negatives, and joins the
 * clauses into scene or prompt text. Clauses and Negatives share one ordering routine and differ
 * only in which member they read from each resolved term. Terms are sorted by their axis's place
 * in CraftClauseOrder, and then by their index in the brief. Every term's axis must have a place
 * in that order, or the call throws. Compose joins the clauses with the separator, and
 * ComposePrompt passes the trigger, the descriptor and that joined text to RenderPrompt.Compose.
 * Negatives are returned as a list only and are never joined here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// Composes the editable sitting brief (scene) part of a prompt from a scheduled brief by walking
/// the ordered body terms and emitting each term's own author-written clause.
/// </summary>
/// <remarks>
/// <para>
/// Composition reads each term's <see cref="CraftTerm.Clause" /> rather than its term id word. A
/// term keeps its id as a stored comparison key, but the clause is the natural-language text the
/// renderer sees.
/// </para>
/// <para>
/// The order is taken from the owning axis's position in the clause order and, within one axis,
/// from the term's position in <see cref="CraftScheduledBrief.Terms" />. Each picked term's clause
/// is resolved through <see cref="CraftVocabulary.Resolve(CraftReference)" />. A term with no
/// clause contributes nothing.
/// </para>
/// </remarks>
public static class CraftSceneClause
{
    /// <summary>
    /// The separator between clauses in the editable sitting brief; the renderer contract owns
    /// the frozen trigger label when prepending it.
    /// </summary>
    public const string Separator = ", ";

    /// <summary>
    /// Collects the clause sequence from the ordered body cells, omitting empty ones.
    /// </summary>
    ///
    /// <param name="brief">The scheduled brief carrying the chosen terms in order.</param>
    ///
    /// <param name="vocabulary">The vocabulary that resolves each term's clause.</param>
    ///
    /// <exception cref="InvalidOperationException">
    /// Raised when a chosen term's owning axis has no composition order, so its clause could never
    /// be emitted and the silent drop is refused instead of shipped.
    /// </exception>
    public static IReadOnlyList<string> Clauses(CraftScheduledBrief brief, CraftVocabulary vocabulary)
    {
        // A static lambda reads the clause member, so this and Negatives run the same ordering
        // logic on different wording.
        return Ordered(brief, vocabulary, static term => term.Clause);
    }

    /// <summary>
    /// Collects the negative sequence from the ordered body cells, omitting empty ones.
    /// </summary>
    ///
    /// <param name="brief">The scheduled brief carrying the chosen terms in order.</param>
    ///
    /// <param name="vocabulary">The vocabulary that resolves each term's negative.</param>
    ///
    /// <exception cref="InvalidOperationException">
    /// Raised when a chosen term's owning axis has no composition order, by the same rule
    /// <see cref="Clauses(CraftScheduledBrief, CraftVocabulary)" /> refuses it.
    /// </exception>
    public static IReadOnlyList<string> Negatives(CraftScheduledBrief brief, CraftVocabulary vocabulary)
    {
        return Ordered(brief, vocabulary, static term => term.Negative);
    }

    /// <summary>
    /// Resolves every chosen term's wording and keeps the non-empty ones in scene order.
    /// </summary>
    ///
    /// <param name="brief">The scheduled brief carrying the chosen terms.</param>
    ///
    /// <param name="vocabulary">The vocabulary that resolves each term.</param>
    ///
    /// <param name="select">The readers' term member that supplies the wording.</param>
    ///
    /// <exception cref="InvalidOperationException">
    /// Raised when a carried term's owning axis has no composition order, which would otherwise
    /// hand back a brief whose composed prompt omits a word silently.
    /// </exception>
    private static IReadOnlyList<string> Ordered(CraftScheduledBrief brief, CraftVocabulary vocabulary, Func<CraftTerm, string> select)
    {
        ArgumentNullException.ThrowIfNull(brief);
        ArgumentNullException.ThrowIfNull(vocabulary);

        // Each entry keeps its position in the brief so terms of one axis stay in brief order.
        var ordered = new List<(int AxisPosition, int Position, string Clause)>(brief.Terms.Count);

        for (var position = 0; position < brief.Terms.Count; position++)
        {
            var reference = brief.Terms[position];
            // A negative position means the axis is not in the clause order. This is checked
            // before the term is resolved, and for every term, so an unordered axis is refused
            // even when its wording would be empty.
            var axisPosition = CraftClauseOrder.PositionOf(reference.AxisId);
            if (axisPosition < 0)
            {
                throw new InvalidOperationException(
                    $"The brief carries \"{reference}\" and the clause order does not name the axis " +
                    $"\"{reference.AxisId}\". An axis the order does not name contributes nothing to " +
                    "any composed prompt, which is a silence rather than a failure, so it is refused here instead.");
            }

            var term = vocabulary.Resolve(reference);
            // The selector decides whether this run collects clauses or negatives. The ordering
            // rules are identical for both.
            var clause = select(term);

            // Wording that is null, empty or only whitespace is dropped, so the joined text never
            // contains an empty gap such as ", , ". Kept entries still store their original brief
            // index.
            if (!string.IsNullOrWhiteSpace(clause))
            {
                ordered.Add((axisPosition, position, clause));
            }
        }

        // List.Sort is not stable, so the brief index acts as the tie-breaker. Because indexes are
        // unique, the result is always deterministic. For example, brief entries X0 (axis order
        // 2), Y1 (order 0) and X2 (order 2) come out as Y1, X0, X2.
        ordered.Sort(static (left, right) => left.AxisPosition != right.AxisPosition
            ? left.AxisPosition.CompareTo(right.AxisPosition)
            : left.Position.CompareTo(right.Position));

        // Only the wording is returned. The sort keys are dropped once the order is fixed.
        return [.. ordered.Select(static entry => entry.Clause)];
    }

    /// <summary>
    /// Composes the scene part of a prompt from a scheduled brief; the renderer contract owns the
    /// frozen trigger label when prepending it.
    /// </summary>
    ///
    /// <param name="brief">The scheduled brief carrying the chosen terms in order.</param>
    ///
    /// <param name="vocabulary">The vocabulary that resolves each term.</param>
    public static string Compose(CraftScheduledBrief brief, CraftVocabulary vocabulary)
    {
        // Clauses are joined with ", ", so ["a", "b"] becomes "a, b". A brief with no non-empty
        // clauses gives an empty string.
        return string.Join(Separator, Clauses(brief, vocabulary));
    }

    /// <summary>
    /// Composes the trigger label followed by the editable sitting brief, through
    /// <see cref="RenderPrompt.Compose" />.
    /// </summary>
    ///
    /// <param name="brief">The scheduled brief carrying the chosen terms in order.</param>
    ///
    /// <param name="vocabulary">The vocabulary that resolves each term.</param>
    ///
    /// <param name="trigger">The applicable frozen trigger label.</param>
    ///
    /// <param name="descriptor">
    /// The descriptor-only text that rides between the trigger label and the clause sequence,
    /// or <see langword="null" /> when none is supplied.
    /// </param>
    public static string ComposePrompt(CraftScheduledBrief brief, CraftVocabulary vocabulary, string trigger, string? descriptor = null)
    {
        // The trigger, the descriptor and the clauses are joined by RenderPrompt.Compose, the
        // same boundary the whole prompt path uses.
        return RenderPrompt.Compose(trigger, descriptor, Compose(brief, vocabulary));
    }
}
