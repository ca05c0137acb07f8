/*
 * Exposes the register rows held in CraftVocabularyTables, finds a row by register id, and filters
 * the register axis's terms down to those a surface may offer. OwnerOfferable always reads the
 * shipped vocabulary, whereas EnsureValid checks the same rows against whatever vocabulary it is
 * given. EnsureValid checks the rows in four steps: no duplicates, every row names a real term,
 * every row is valid, and every term has a row. Together these make rows and terms match one to
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Calletec.Core.Rendering.Sittings.Craft;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// The declared list of the fifty-four registers on <c>register.intent</c>: the surfaces the
/// sitting's scene can be comfortable beside, each with the requires and forbids that say what
/// that comfort rests on and each with the properties a surface decides by in code.
/// </summary>
public static class CraftRegisterRows
{
    /// <summary>
    /// The axis every row on this list belongs to.
    /// </summary>
    public const string AxisId = "register.intent";

    /// <summary>
    /// The reference marginal note: every other face in the frame is invented because the
    /// likeness is trained on one person, and they will look invented.
    /// </summary>
    public const string MarginalNote = "The likeness is trained on one person, so every other face in the frame is invented, and it will look invented.";

    /// <summary>
    /// Every row on the list, in the authored order of the axis.
    /// </summary>
    public static IReadOnlyList<CraftRegisterRow> All => Craft.CraftVocabularyTables.RegisterIntentRows;

    /// <summary>
    /// The terms a surface may offer the owner when an image is generated. A term is offerable
    /// when the declared list carries a row for it and that row's exposure is open (see
    /// <see cref="CraftExposureGate" />); a declared term with no row is not offerable.
    /// </summary>
    /// <exception cref="InvalidOperationException" />
    public static IReadOnlyList<CraftTerm> OwnerOfferable
    {
        get
        {
            if (!CraftVocabulary.Shipped.TryGetAxis(AxisId, out var axis))
            {
                throw new InvalidOperationException($"The craft axis \"{AxisId}\" is not shipped, so there is no set of registers a surface may offer.");
            }

            // The result follows the axis's term order, not the row order. It is rebuilt on every
            // read, and a term whose row exists but is not open is left out.
            return [.. axis.Terms.Where(term => TryGet(term.Id, out var row) && row.Properties.Exposure is CraftExposureGate.Open)];
        }
    }

    /// <summary>
    /// The row for one register, by its bare id.
    /// </summary>
    public static bool TryGet(string registerId, [MaybeNullWhen(false)] out CraftRegisterRow row)
    {
        // Lookup goes through DeclaredLists.TryFind keyed on RegisterId, so id matching follows
        // that helper's rules.
        return DeclaredLists.TryFind(All, candidate => candidate.RegisterId, registerId, out row);
    }

    /// <summary>
    /// Confirms the row list is what the axis declares: one row per term, with nothing typed
    /// twice and nothing the axis does not name.
    /// </summary>
    ///
    /// <param name="vocabulary">The vocabulary the rows are validated against.</param>
    ///
    /// <exception cref="InvalidOperationException" />
    public static void EnsureValid(CraftVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);

        if (!vocabulary.TryGetAxis(AxisId, out var axis))
        {
            throw new InvalidOperationException($"The craft vocabulary carries no \"{AxisId}\" axis, so the register rows are written against nothing.");
        }

        // This set also records coverage for the second loop, which checks that every axis term
        // was seen.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var row in All)
        {
            // The duplicate check runs before the membership check, so an unknown id that appears
            // twice is reported as a duplicate.
            if (!seen.Add(row.RegisterId))
            {
                throw new InvalidOperationException($"There are two rows for the register \"{row.RegisterId}\".");
            }

            if (axis.Find(row.RegisterId) is null)
            {
                throw new InvalidOperationException(
                    $"There is a row for \"{row.RegisterId}\", which is not a term of \"{AxisId}\".");
            }

            // Each row is checked for its own content only after the list-level id checks pass.
            row.EnsureValid(vocabulary);
        }

        // The first loop cannot catch a term that has no row at all, because it only walks
        // existing rows. This second pass catches it.
        foreach (var term in axis.Terms)
        {
            if (!seen.Contains(term.Id))
            {
                throw new InvalidOperationException(
                    $"The register \"{term.Id}\" has no requires and forbids row. Every one of the " +
                    "fifty-four is authored, because a register with no row is one the resolver cannot " +
                    "make convincing and would half-execute.");
            }
        }
    }
}
