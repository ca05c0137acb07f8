/*
 * Builds a crown surface over an attested draft with zero-length motion and a fixed side seed,
 * then records three checkpoint paths. It binds both pictures for every compare prompt and shows
 * the first scene, then votes for the earlier version on each pair until the tally appears.
 * Finishing the compare must raise VersionChosen with the kept path and how it was picked.
 */
using Avalonia.Animation.Easings;
using Calletec.Core.Lifecycle;
using DradeDor.Ceremony.Passage;
using DradeDor.Motion;

namespace DradeDor.Tests.Passage;

/// <summary>The crown after a training: the two newest checkpoints compared, and one kept.</summary>
public sealed class CrownCompareTests
{
    /// <summary>
    /// AppMotion gets zero durations and linear easing, and sideSeed is fixed at 7. The vote loop
    /// below reads each row's Left epoch instead of assuming which side holds which version.
    /// </summary>
    private static CrownSurfaceViewModel NewCrown() => new(
        new CeremonyLikeness(LikenessLifecycle.NewDraft().Attest().Lifecycle),
        TimeProvider.System,
        new AppMotion(true, TimeSpan.Zero, TimeSpan.Zero, new LinearEasing(), TimeSpan.Zero),
        sideSeed: 7);

    [Fact]
    public void The_two_newest_checkpoints_are_compared_and_the_preferred_one_is_kept()
    {
        var crown = NewCrown();
        CompareChoiceEventArgs? chosen = null;
        crown.VersionChosen += (_, e) => chosen = e;

        Assert.Equal(LikenessCeremony.Crown, crown.RecordCrown(["/run/e1.safetensors", "/run/e2.safetensors", "/run/e3.safetensors"]));
        // Of the three paths, only the last two become candidates, in their given order.
        Assert.Equal(["/run/e2.safetensors", "/run/e3.safetensors"], crown.Candidates);
        for (var prompt = 0; prompt < ComparePrompts.Count; prompt++)
        {
            crown.BindMatrixCell(prompt, CompareEpoch.MostRecent, $"/pictures/{prompt}-recent.png");
            crown.BindMatrixCell(prompt, CompareEpoch.Earlier, $"/pictures/{prompt}-earlier.png");
        }
        crown.ShowFirstScene("/pictures/first.png");
        // With every cell bound and the first scene shown, the compare is available.
        Assert.True(crown.CompareAvailable);

        crown.OpenCompareCommand.Execute(null);
        Assert.True(crown.IsComparing);
        while (!crown.IsOnTally)
        {
            // The earlier version is picked on every pair, whichever side it stands on.
            var row = crown.CurrentRow!;
            (row.Left.Epoch == CompareEpoch.Earlier ? crown.VoteLeftCommand : crown.VoteRightCommand).Execute(null);
        }

        Assert.Equal(ComparePrompts.Count, crown.TallyEarlier);
        Assert.Equal(CompareEpoch.Earlier, crown.Tally.Recommended);
        crown.FinishCompareCommand.Execute(null);

        Assert.False(crown.IsComparing);
        Assert.NotNull(chosen);
        // The kept path is the earlier of the two candidates. It is flagged as the owner's pick,
        // with IsRecommended false.
        Assert.Equal("/run/e2.safetensors", chosen.CheckpointPath);
        Assert.False(chosen.IsRecommended);
        Assert.True(chosen.OwnerPicked);
    }
}
