/*
 * Holds one drawing judgement's settled outcome as a positional record and answers lookups by
 * linear scans over its lists. DrawFor finds an axis by its ordinal id, and Carries builds on it
 * by searching only the axis named in the reference's own AxisId. IsPinned and Dropped each scan
 * their own list. No lookup changes state, so they may be called in any order.
 */
using System;
using System.Collections.Generic;

namespace Calletec.Core.Rendering.Sittings
{
    /// <summary>
    /// The resolved face of one verdict: the axes Calletec drew on it, the method numbers it
    /// carried, the registers it dropped and what it relaxed instead, and the line the
    /// grader reads back — the receipt of what was asked and what was drawn.
    /// </summary>
    public sealed record CraftResolution(
        IReadOnlyList<CraftAxisDraw> Axes,
        IReadOnlyList<CraftReference> PinnedTerms,
        IReadOnlyList<CraftRegisterDrop> DroppedRegisters,
        IReadOnlyList<string> Relaxations,
        IReadOnlyList<CraftLadderFinding> Findings,
        IReadOnlyList<string> ReadBack,
        double ForcedLargeSizeShare)
    {
        /// <summary>
        /// The first finding when one stands, otherwise null.
        /// </summary>
        public CraftLadderFinding Highest
        {
            // This takes the first entry by list order, so it depends on how the builder ordered
            // Findings; an empty list gives null rather than throwing.
            get { return Findings.Count > 0 ? Findings[0] : null; }
        }

        /// <summary>
        /// The terms Calletec drew on one craft.truth axis. An axis with no draw reads the empty
        /// sequence, never null.
        /// </summary>
        public IReadOnlyList<CraftReference> DrawFor(string axisId)
        {
            foreach (CraftAxisDraw axis in Axes)
            {
                // Matching is ordinal and case-sensitive, so "Tone" and "tone" are different axes.
                // If an id repeats, the first axis in the list wins.
                if (string.Equals(axis.AxisId, axisId, StringComparison.Ordinal))
                {
                    return axis.Terms;
                }
            }

            // The shared empty array keeps callers free of null checks and allocates nothing.
            return Array.Empty<CraftReference>();
        }

        /// <summary>
        /// True when the term is the one Calletec drew on its axis.
        /// </summary>
        public bool Carries(CraftReference reference)
        {
            // A term listed under another axis never counts, because only the draw for
            // reference.AxisId is searched. The == comparison follows CraftReference's own
            // equality.
            foreach (CraftReference term in DrawFor(reference.AxisId)) if (term == reference) return true;
            return false;
        }

        /// <summary>
        /// True when the term is among the pinned terms.
        /// </summary>
        public bool IsPinned(CraftReference reference)
        {
            foreach (CraftReference pinned in PinnedTerms) if (pinned == reference) return true;
            return false;
        }

        /// <summary>
        /// True when the named register's whole family left the set for the hand to carry.
        /// </summary>
        public bool Dropped(string registerId)
        {
            // This returns true on the first ordinal match. Duplicate drops for the same id change
            // nothing.
            foreach (CraftRegisterDrop drop in DroppedRegisters)
            {
                if (string.Equals(drop.RegisterId, registerId, StringComparison.Ordinal)) return true;
            }

            return false;
        }
    }
}
