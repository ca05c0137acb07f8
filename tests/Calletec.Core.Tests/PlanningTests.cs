using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Core.Jobs;
using Calletec.Core.Project;
using Calletec.Core.Training;

namespace Calletec.Core.Tests;

public class PlanningTests
{
    private static readonly Krea2Profile Krea2 = new();

    [Fact]
    public void Plan_counts_steps_and_swaps_more_blocks_on_a_smaller_card()
    {
        var settings = TrainingSettings.ForPreset(TrainingPreset.Balanced);
        var roomy = TrainingPlanner.Plan(Krea2, 20, settings, freeVramMb: 24_000);
        var tight = TrainingPlanner.Plan(Krea2, 20, settings, freeVramMb: 12_000);

        Assert.Equal((200, 1600), (roomy.StepsPerEpoch, roomy.TotalSteps));
        Assert.Equal(0, roomy.BlocksToSwap);
        Assert.True(tight.BlocksToSwap > 0 && tight.EstVramMb + HardwareMath.HeadroomMb <= 12_000);
        Assert.True(tight.EstMinutes > roomy.EstMinutes);
        Assert.Empty(roomy.Warnings);

        Assert.Single(TrainingPlanner.Plan(Krea2, 20, settings, freeVramMb: 4_000).Warnings);
        Assert.Equal(1, TrainingPlanner.Plan(Krea2, 20, TrainingSettings.ForPreset(TrainingPreset.Proof), 24_000).TotalSteps);
    }

    [Theory]
    [InlineData(4_000, ResourceTier.Fail)]
    [InlineData(12_000, ResourceTier.Warn)]
    [InlineData(24_576, ResourceTier.Pass)]
    public void Vram_tier_reads_the_card_against_the_profile(int totalMb, ResourceTier tier)
        => Assert.Equal(tier, HardwareMath.VramTier(Krea2, totalMb));

    [Fact]
    public void Catalogue_resolves_the_head_for_no_key_and_refuses_an_unknown_one()
    {
        var catalogue = new BaseModelCatalogue([Krea2]);
        Assert.Same(Krea2, catalogue.Resolve(null, BaseModelUse.Training));
        var refusal = Assert.Throws<InvalidOperationException>(() => catalogue.Resolve("flux9", BaseModelUse.Rendering));
        Assert.True(BaseModelCatalogue.IsUnknownModelMessage(refusal.Message));
    }

    [Fact]
    public void Only_declared_job_kinds_are_sent()
    {
        Assert.True(JobKindTable.Shipped.Require("render").MayLeaveThisComputer);
        Assert.False(JobKindTable.Shipped.Require("voice-speak").MayLeaveThisComputer);
        Assert.Throws<InvalidOperationException>(() => JobKindTable.Shipped.Require("mine-coins"));
    }

    [Fact]
    public void Project_document_round_trips_through_its_save()
    {
        var project = new LikenessProject
        {
            Id = "l1", Name = "Ann", BaseModelKey = "krea2",
            Images = [new ImageEvaluation { Path = "a.jpg", Include = true }, new ImageEvaluation { Path = "b.jpg" }],
            Training = TrainingConfig.ForPreset(TrainingPreset.Fast),
        };
        var save = project.PlanSave("/tmp/p.json", DateTimeOffset.UnixEpoch);
        var read = LikenessProject.FromJson(save.Contents);

        Assert.Equal(("l1", "krea2", TrainingPreset.Fast), (read.Id, read.BaseModelKey, read.Training.Preset));
        Assert.Equal(["a.jpg"], Calletec.Core.Transfer.UploadSelection.Accepted(read).Select(i => i.Path));
        Assert.Equal(DateTimeOffset.UnixEpoch, read.SavedUtc);
    }
}
