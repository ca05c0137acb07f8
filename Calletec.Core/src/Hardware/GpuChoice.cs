/*
 * Choosing the graphics card training runs on when a machine has several. Each card is judged by
 * its architecture (compute capability; cards before Turing cannot run the trainer) and ranked by
 * memory, with a card that drives no display preferred among equals. The owner's stored pick is
 * honoured while it still names a suitable card on this machine; otherwise the recommended one is
 * used.
 */
using System.Globalization;

namespace Calletec.Core.Hardware;

/// <summary>One card as the hardware probe reports it.</summary>
public sealed record GpuCandidate(int Index, string Name, int TotalMb, int FreeMb, double ComputeCapability, bool DrivesADisplay);

/// <summary>The card the owner picked: matched by index, name and memory.</summary>
public sealed record GpuSelection(int Index, string Name, int TotalMb);

/// <summary>One card in the chooser: whether it can be chosen, why not, and whether it is the one to recommend.</summary>
public sealed record GpuChoice(GpuCandidate Card, bool Suitable, string? Reason, bool Recommended);

/// <summary>The card a resolution settled on; a null index when there is none to pin.</summary>
public sealed record GpuResolution(int? Index, bool FromSelection);

/// <summary>Judges cards for training.</summary>
public static class GpuSuitability
{
    /// <summary>The least compute capability the trainer runs on (Turing).</summary>
    public const double MinimumComputeCapability = 7.5;

    /// <summary>The newest architecture this build knows; a higher one runs but is unproven.</summary>
    public const double NewestKnownComputeCapability = 12.0;

    public const string CardFloorSentence = "Calletec needs an NVIDIA graphics card from the RTX 20 series (Turing) or newer.";

    public const string TooOldReason = "This card is older than the RTX 20 series, so its architecture cannot run the trainer.";

    public const string UnknownArchitectureWarning = "Calletec has not been tried on this card's architecture; it may not run.";

    /// <summary>How an architecture fits; 0 (not read) is Unknown.</summary>
    public static GpuArchitectureFit ArchitectureFit(double computeCapability)
        => computeCapability <= 0 || computeCapability > NewestKnownComputeCapability ? GpuArchitectureFit.Unknown
            : computeCapability < MinimumComputeCapability ? GpuArchitectureFit.TooOld
            : GpuArchitectureFit.Supported;

    public static bool IsTooOld(double computeCapability) => ArchitectureFit(computeCapability) == GpuArchitectureFit.TooOld;

    /// <summary>Every card, suitable ones first by memory (a card driving no display first among equals), the best one recommended.</summary>
    public static IReadOnlyList<GpuChoice> Rank(IEnumerable<GpuCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var ordered = candidates
            .OrderBy(c => IsTooOld(c.ComputeCapability))
            .ThenByDescending(c => c.TotalMb)
            .ThenBy(c => c.DrivesADisplay)
            .ThenBy(c => c.Index)
            .ToList();
        var best = ordered.FirstOrDefault(c => !IsTooOld(c.ComputeCapability));
        return [.. ordered.Select(c => new GpuChoice(
            c,
            !IsTooOld(c.ComputeCapability),
            IsTooOld(c.ComputeCapability) ? TooOldReason : null,
            ReferenceEquals(c, best)))];
    }

    /// <summary>Whether to ask the owner at all: only with more than one suitable card.</summary>
    public static bool WorthAsking(IEnumerable<GpuCandidate> candidates)
        => candidates?.Count(c => !IsTooOld(c.ComputeCapability)) > 1;
}

/// <summary>Settles which card training uses.</summary>
public static class GpuChoiceResolver
{
    public static GpuResolution Resolve(GpuSelection? stored, IEnumerable<GpuCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var list = candidates.ToList();
        if (stored is not null && list.FirstOrDefault(c => c.Index == stored.Index && c.TotalMb == stored.TotalMb
                && string.Equals(c.Name, stored.Name, StringComparison.Ordinal)) is { } kept
            && !GpuSuitability.IsTooOld(kept.ComputeCapability))
        {
            return new GpuResolution(kept.Index, FromSelection: true);
        }

        var recommended = GpuSuitability.Rank(list).FirstOrDefault(c => c.Recommended);
        return new GpuResolution(recommended?.Card.Index, FromSelection: false);
    }
}
