/*
 * Validates one hand-authored register row against a vocabulary, and flattens the row's requires
 * and forbids into lists of references with repeats removed. EnsureValid checks its parts in a
 * fixed order: the id, the rationale, the light sources, every requirement's operands, then every
 * forbid. It throws InvalidOperationException at the first problem. Both operand lists get the
 * register-axis check, but only forbids get the exclusive-pair check. Both expansion methods go
 * through one shared helper. That helper keeps the first time each reference appears and drops
 * later ones that print the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// The authored requires and forbids of one register on <c>register.intent</c>: what has to be
/// true of the sitting before that register is worth drawing, and what has to be false of it
/// once the register's own block is inlined. Fifty-four hand-written rows answer the two
/// questions the relation composer cannot, and they must be allowed to answer them by an
/// enumeration rather than by lint: a register is a pose or a contrast posture, and there is no
/// kind or band in either that names one.
/// </summary>
/// <param name="Requires">
/// What has to be true of the sitting. Each entry is a disjunction (see
/// <see cref="CraftRequirement" />); an empty one is refused, because nothing can satisfy it.
/// </param>
/// <param name="Forbids">
/// What has to be false when the register's block is inlined into the prompt. No operand here
/// names the register axis itself, and a row never forbids both halves of one exclusive axis.
/// </param>
/// <param name="Properties">
/// The properties the relation, the gates and the garment stage read about this register,
/// carried once on its row.
/// </param>
/// <param name="Rationale">
/// One sentence saying <b>why</b> this register makes a convincing portrait. Fifty-four lists of
/// ids answer the writer's question about what is needed; they do not answer an independent read's
/// question about why these fifty-four rather than some other selection, so the reason is carried
/// here. A group operand enters a forbid only as a hole naming its axis (see
/// <see cref="CraftOperand.GroupOn" />), because a tag is the owner's exclusion surface and can
/// reach registers.
/// </param>
public sealed record CraftRegisterRow(
    string RegisterId,
    IReadOnlyList<CraftRequirement> Requires,
    IReadOnlyList<CraftOperand> Forbids,
    CraftRegisterProperties Properties,
    string Rationale)
{
    /// <summary>
    /// Confirms the row is written against real terms and axes rather than against names.
    /// </summary>
    ///
    /// <param name="vocabulary">The vocabulary that says which references are real.</param>
    ///
    /// <exception cref="InvalidOperationException" />
    public void EnsureValid(CraftVocabulary vocabulary)
    {
        // Every operand check below resolves against this vocabulary, so a missing one is rejected
        // before any row content is read.
        ArgumentNullException.ThrowIfNull(vocabulary);

        if (!CraftReference.IsKebabId(RegisterId))
        {
            throw new InvalidOperationException($"The register row id \"{RegisterId}\" is not written in kebab.");
        }

        // A rationale made only of whitespace counts as missing, just like null or empty.
        if (string.IsNullOrWhiteSpace(Rationale))
        {
            throw new InvalidOperationException(
                $"The register row \"{RegisterId}\" has no rationale. One sentence saying what makes the register convincing is the only thing an independent read of fifty-four lists of ids can be held against.");
        }

        // Light sources are checked before any operand, so a bad light-source set fails the row
        // even when every requires and forbid is sound.
        Properties.LightSources.EnsureValid();

        foreach (var requirement in Requires)
        {
            // Without this check, an empty disjunction would pass silently, because the operand
            // loop below would simply not run for it.
            if (requirement.AnyOf.Count == 0)
            {
                throw new InvalidOperationException(
                    $"The register row \"{RegisterId}\" carries an empty requirement, which is a disjunction nothing can satisfy.");
            }

            foreach (var operand in requirement.AnyOf)
            {
                operand.EnsureValid(vocabulary);
                // Requirement operands are kept off the register axis but skip the whole-axis
                // check below, which applies only to forbids.
                EnsureOperandStaysOffTheRegisterAxis(vocabulary, operand);
            }
        }

        foreach (var operand in Forbids)
        {
            operand.EnsureValid(vocabulary);
            EnsureOperandStaysOffTheRegisterAxis(vocabulary, operand);
            // This compares each forbid against the whole Forbids list, so a forbidden pair is
            // caught whichever half is written first.
            EnsureWholeAxisForbidLeavesTheDrawFeasible(vocabulary, operand);
        }
    }

    /// <summary>
    /// Every reference a requirement disjuncts over, flattened to the references the relation
    /// composer and the bundle check read, without repeats.
    /// </summary>
    public IReadOnlyList<CraftReference> ExpandRequires(CraftVocabulary vocabulary)
    {
        // Requirements are flattened together, so the result no longer shows which references were
        // alternatives of the same requirement. For example, [a|b] and [b|c] expand to a, b, c.
        return Expand(vocabulary, Requires.SelectMany(requirement => requirement.AnyOf));
    }

    /// <summary>
    /// Every reference the forbids name, flattened the same way.
    /// </summary>
    public IReadOnlyList<CraftReference> ExpandForbids(CraftVocabulary vocabulary)
    {
        return Expand(vocabulary, Forbids);
    }

    private static List<CraftReference> Expand(CraftVocabulary vocabulary, IEnumerable<CraftOperand> operands)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);

        // References are deduplicated by their string form, compared ordinally. Two references
        // that print the same are treated as one.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var expanded = new List<CraftReference>();

        foreach (var operand in operands)
        {
            foreach (var reference in operand.Expand(vocabulary))
            {
                // The first occurrence wins, so the output order follows the operands and the
                // order of each operand's own expansion.
                if (seen.Add(reference.ToString()))
                {
                    expanded.Add(reference);
                }
            }
        }

        return expanded;
    }

    private void EnsureOperandStaysOffTheRegisterAxis(CraftVocabulary vocabulary, CraftOperand operand)
    {
        if (string.Equals(operand.AxisId, CraftRegisterRows.AxisId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"The register row \"{RegisterId}\" carries the operand \"{operand}\", which names the " +
                $"axis \"{CraftRegisterRows.AxisId}\". That axis is resolved before this row is read, " +
                "so the operand either restates the row or names a register that cannot be drawn beside it.");
        }

        // Operands that are not groups are judged only by their own axis id, checked above. A
        // group's tag is expanded below because a tag can reach terms on other axes.
        if (operand.Kind is not CraftOperandKind.Group)
        {
            return;
        }

        foreach (var reference in operand.Expand(vocabulary))
        {
            // The first expanded reference that lands on register.intent fails the whole row, even
            // if every other reference the tag reaches is on a different axis.
            if (string.Equals(reference.AxisId, CraftRegisterRows.AxisId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"The register row \"{RegisterId}\" carries the operand \"{operand}\", whose tag " +
                    $"reaches \"{reference}\". A tag spans axes because it is the owner's exclusion " +
                    "surface, and reaching a register is right there and wrong here. Write it as " +
                    $"CraftOperand.GroupOn(axis, \"{operand.GroupTagId}\") naming the axis the cell was about, " +
                    "which keeps the class and drops the register.");
            }
        }
    }

    /// <summary>
    /// A whole-axis forbid removes that whole axis from the register's draw. A row that forbade
    /// both halves of one exclusive pair would forbid every branch the draw could take, so such
    /// a row is refused.
    /// </summary>
    private void EnsureWholeAxisForbidLeavesTheDrawFeasible(CraftVocabulary vocabulary, CraftOperand operand)
    {
        if (operand.Kind is not CraftOperandKind.WholeAxis)
        {
            return;
        }

        // When the axis has no partner, it is not half of an exclusive pair, so forbidding all of
        // it cannot empty every branch.
        var partner = vocabulary.PartnerOf(operand.AxisId);
        if (partner is null)
        {
            return;
        }

        foreach (var other in Forbids)
        {
            // Both halves must be whole-axis forbids to fail. A whole-axis forbid beside a
            // single-term forbid on the partner still leaves that partner drawable.
            if (other.Kind is CraftOperandKind.WholeAxis && string.Equals(other.AxisId, partner, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"The register row \"{RegisterId}\" forbids every term of \"{operand.AxisId}\" and " +
                    $"every term of \"{partner}\", which are the two halves of one exclusive pair. " +
                    "Whichever branch the draw takes has nothing left in it.");
            }
        }
    }
}
