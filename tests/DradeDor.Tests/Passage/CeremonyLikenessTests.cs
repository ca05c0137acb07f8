/*
 * Walks an attested draft likeness through the passage. Before training, a render and an
 * unsuccessful completion both give no ceremony. A successful completion gives the crown, and a
 * repeat still gives it. The lifecycle then stands at Trained, and a render asks for the
 * first-scene tick.
 */
using Calletec.Core.Lifecycle;
using DradeDor.Ceremony.Passage;

namespace DradeDor.Tests.Passage;

/// <summary>The crown and the first-scene tick the passage asks of the likeness.</summary>
public sealed class CeremonyLikenessTests
{
    [Fact]
    public void A_completed_training_is_crowned_and_a_replay_keeps_the_crown()
    {
        var likeness = new CeremonyLikeness(LikenessLifecycle.NewDraft().Attest().Lifecycle);

        Assert.Equal(LikenessCeremony.None, likeness.Render());
        Assert.Equal(LikenessCeremony.None, likeness.CompletePassage(false));
        Assert.Equal(LikenessCeremony.Crown, likeness.CompletePassage(true));
        Assert.Equal(LikenessCeremony.Crown, likeness.CompletePassage(true));
        Assert.Equal(LikenessState.Trained, likeness.Lifecycle.State);
        Assert.Equal(LikenessCeremony.FirstSceneTick, likeness.Render());
    }
}
