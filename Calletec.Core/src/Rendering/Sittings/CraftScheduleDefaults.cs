/*
 * Supplies built-in axis weights and a flat gate configuration for the schedule. TryFor gives
 * tuned weights for just two axes: register by group tag and shot size per term. It reports false
 * for every other axis. The flat members all resolve the register.intent axis through one lookup,
 * so a vocabulary without that axis makes each of them throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Calletec.Core.Rendering.Sittings;

public static class CraftScheduleDefaults
{
    public const double LargeSizeWeight = 6.0;

    public const double OtherSizeWeight = 15.2;

    public const int FlatRegisterFrames = 2;

    public const double RegisterGroupShareCeiling = 0.30;

    /// <summary>
    /// These group weights sum to 100, from 20 for family-and-personal down to 4 for
    /// deliberately-plain.
    /// </summary>
    public static IReadOnlyList<CraftStratumWeight> RegisterGroupWeights { get; } =
    [
        new("family-and-personal", 20),
        new("professional-and-functional", 18),
        new("occasion", 16),
        new("editorial-and-commercial", 14),
        new("creative-and-performing", 12),
        new("documentary-and-street", 10),
        new("art", 6),
        new("deliberately-plain", 4)
    ];

    /// <summary>
    /// Axis ids are compared ordinally. Only register.intent and shot.size produce weights. Any
    /// other axis returns false with null weights.
    /// </summary>
    public static bool TryFor(CraftAxis axis, IReadOnlyList<string> allowedTermIds, CraftVocabulary vocabulary, [NotNullWhen(true)] out CraftAxisWeights? weights)
    {
        ArgumentNullException.ThrowIfNull(axis);
        ArgumentNullException.ThrowIfNull(allowedTermIds);
        ArgumentNullException.ThrowIfNull(vocabulary);
        if (string.Equals(axis.Id, "register.intent", StringComparison.Ordinal))
        {
            weights = CraftAxisWeights.Create(axis, allowedTermIds, CraftStratumKind.GroupTag, RegisterGroupWeights, vocabulary: vocabulary);
            return true;
        }
        if (string.Equals(axis.Id, "shot.size", StringComparison.Ordinal))
        {
            // Expands the large-size set against the vocabulary once, before the loop, rather than
            // once per term.
            IReadOnlyList<CraftReference> largeReferences = CraftIdentityCaps.LargeSizes.Expand(vocabulary);
            var strata = new List<CraftStratumWeight>(allowedTermIds.Count);
            foreach (string termId in allowedTermIds)
            {
                // A term counts as large when the expanded set holds a reference with the same
                // axis id and term id. For allowed terms a (large), b and c, the weights are 6,
                // 15.2 and 15.2.
                bool isLarge = largeReferences.Contains(new CraftReference(axis.Id, termId));
                strata.Add(new CraftStratumWeight(termId, isLarge ? LargeSizeWeight : OtherSizeWeight));
            }
            weights = CraftAxisWeights.Create(axis, allowedTermIds, CraftStratumKind.Term, strata, vocabulary: vocabulary);
            return true;
        }
        weights = null;
        return false;
    }

    public static int FlatRegisterSceneCount(CraftVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);
        // Allows two frames per register term, so a register axis with 8 terms gives 16 scenes.
        return FlatRegisterFrames * RegisterAxis(vocabulary).Terms.Count;
    }

    public static CraftAxisWeights FlatRegisters(CraftVocabulary vocabulary)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);
        return CraftAxisWeights.Create(RegisterAxis(vocabulary), vocabulary: vocabulary);
    }

    public static CraftScheduleRequest FlatGateRequest(CraftVocabulary vocabulary, string sittingId, long gateSeed)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);
        // Starts the request from the flat scene count. It then replaces Weights with a set
        // holding only the flat register weights, built from the axis with no explicit strata.
        return CraftScheduleRequest.For(sittingId, gateSeed, FlatRegisterSceneCount(vocabulary)).WithholdingDefaults(false, false, false) with
        {
            Weights = new CraftWeights([FlatRegisters(vocabulary)])
        };
    }

    private static CraftAxis RegisterAxis(CraftVocabulary vocabulary)
    {
        // Fails loudly instead of returning null weights, so callers never stratify over a missing
        // axis.
        if (!vocabulary.TryGetAxis("register.intent", out CraftAxis? register))
            throw new InvalidOperationException("The vocabulary carries no \"register.intent\" axis, so the flat register configuration has nothing to stratify over.");
        return register;
    }
}
