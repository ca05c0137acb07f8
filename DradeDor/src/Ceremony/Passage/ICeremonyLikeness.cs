/*
 * The passage's seam onto the likeness it trains: the name it presents, the crown when a training
 * completes and the first-scene tick when its first picture is accepted. CeremonyLikeness is the
 * implementation.
 */
using Calletec.Core.Lifecycle;

namespace DradeDor.Ceremony.Passage;

/// <summary>The likeness the passage and the crown speak for.</summary>
public interface ICeremonyLikeness
{
    /// <summary>The name the likeness presents; empty when none is known.</summary>
    string Name { get; }

    /// <summary>A first scene was accepted: answers FirstSceneTick for a trained likeness, else None.</summary>
    LikenessCeremony Render();

    /// <summary>The passage ended; a completed training answers Crown, any other end None.</summary>
    LikenessCeremony CompletePassage(bool trained);
}
