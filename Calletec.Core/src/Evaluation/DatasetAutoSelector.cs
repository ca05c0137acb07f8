/*
 * Picks the photographs a likeness trains on from the candidates: drops those failing a hard gate
 * or with no readable framing, keeps the better of each near-duplicate pair (perceptual hashes a
 * few bits apart), then fills each framing's band and the whole set up to the targets' maxima,
 * best score first, never letting one look take more than its share. Each photograph gets the
 * reason it was kept or set aside.
 */
using System.Numerics;

namespace Calletec.Core.Evaluation;

/// <summary>One photograph offered to the selector.</summary>
public sealed record AutoSelectCandidate(
    string Path,
    Framing Framing,
    int Score,
    string? FaceDirection,
    bool PassesGates,
    string? Phash,
    string? Expression,
    string? Look);

/// <summary>Why a photograph was kept or set aside, and the photograph that won over it, if any.</summary>
public sealed record SelectionDetail(SelectionReason Reason, string? DominatedBy = null)
{
    public bool Kept => Reason is SelectionReason.KeptForVariety or SelectionReason.KeptOnScore;
}

/// <summary>What the selector kept, with the reason for every photograph.</summary>
public sealed record AutoSelectOutcome(
    IReadOnlyList<string> KeptPaths,
    IReadOnlyDictionary<string, SelectionDetail> Reasons,
    int Closeup,
    int Medium,
    int Full)
{
    public int Photographs => KeptPaths.Count;

    public int SetAside => Reasons.Count - KeptPaths.Count;

    public bool NothingLeft => KeptPaths.Count == 0;
}

/// <summary>Chooses the training set.</summary>
public static class DatasetAutoSelector
{
    /// <summary>Perceptual hashes at most this many bits apart are the same picture.</summary>
    public const int NearDuplicateBits = 6;

    public static AutoSelectOutcome Select(IReadOnlyList<AutoSelectCandidate> candidates, ReadinessTargets? targets = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        targets ??= ReadinessTargets.Default;
        var reasons = new Dictionary<string, SelectionDetail>(StringComparer.Ordinal);
        var open = new List<AutoSelectCandidate>();
        foreach (var candidate in candidates.OrderByDescending(c => c.Score).ThenBy(c => c.Path, StringComparer.Ordinal))
        {
            if (!candidate.PassesGates)
                reasons[candidate.Path] = new(SelectionReason.BelowMinimum);
            else if (candidate.Framing == Framing.Unknown)
                reasons[candidate.Path] = new(SelectionReason.Unframed);
            else if (open.FirstOrDefault(kept => NearDuplicate(kept.Phash, candidate.Phash)) is { } better)
                reasons[candidate.Path] = new(SelectionReason.SetAsideNearDuplicate, better.Path);
            else
                open.Add(candidate);
        }

        var lookCap = Math.Max(3, targets.TotalMax / 3);
        var kept = new List<AutoSelectCandidate>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in open)
        {
            var band = BandFor(targets, candidate.Framing);
            if (kept.Count >= targets.TotalMax || (band.Count > 1 && kept.Count(k => k.Framing == candidate.Framing) >= band[1]))
            {
                reasons[candidate.Path] = new(SelectionReason.PlacesFilled);
                continue;
            }

            if (candidate.Look is not null && kept.Count(k => k.Look == candidate.Look) >= lookCap)
            {
                reasons[candidate.Path] = new(SelectionReason.LookFilled);
                continue;
            }

            // A photograph bringing a framing, facing, expression or look not yet kept adds variety.
            var facets = new[] { "f:" + candidate.Framing, "d:" + candidate.FaceDirection, "e:" + candidate.Expression, "l:" + candidate.Look };
            var adds = false;
            foreach (var facet in facets)
                adds |= seen.Add(facet);
            reasons[candidate.Path] = new(adds ? SelectionReason.KeptForVariety : SelectionReason.KeptOnScore);
            kept.Add(candidate);
        }

        return new AutoSelectOutcome(
            [.. kept.Select(k => k.Path)],
            reasons,
            kept.Count(k => k.Framing == Framing.Closeup),
            kept.Count(k => k.Framing == Framing.Medium),
            kept.Count(k => k.Framing == Framing.Full));
    }

    private static IReadOnlyList<int> BandFor(ReadinessTargets targets, Framing framing) => framing switch
    {
        Framing.Closeup => targets.Closeup,
        Framing.Medium => targets.Medium,
        _ => targets.Full,
    };

    /// <summary>Whether two hex perceptual hashes of the same length differ in at most <see cref="NearDuplicateBits"/> bits.</summary>
    public static bool NearDuplicate(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a.Length != b.Length || a.Length > 16
            || !ulong.TryParse(a, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var x)
            || !ulong.TryParse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var y))
            return false;
        return BitOperations.PopCount(x ^ y) <= NearDuplicateBits;
    }
}
