/*
 * Checks several things: training plans against the Krea2 profile, VRAM tiers, base-model lookup,
 * the job-kind table, the project document's save round trip, capability resolution across
 * backends, and GPU ranking and selection. Each test builds its inputs inline and asserts on the
 * returned results.
 */
using Calletec.Core.Capabilities;
using Calletec.Core.Common;
using Calletec.Core.Hardware;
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
        // Twenty photographs on Balanced give 200 steps per epoch and 1600 in all. With 24000 MB
        // free nothing is swapped. With 12000 MB, blocks are swapped so that the estimate plus
        // headroom fits, and the estimated minutes grow.
        var roomy = TrainingPlanner.Plan(Krea2, 20, settings, freeVramMb: 24_000);
        var tight = TrainingPlanner.Plan(Krea2, 20, settings, freeVramMb: 12_000);

        Assert.Equal((200, 1600), (roomy.StepsPerEpoch, roomy.TotalSteps));
        Assert.Equal(0, roomy.BlocksToSwap);
        Assert.True(tight.BlocksToSwap > 0 && tight.EstVramMb + HardwareMath.HeadroomMb <= 12_000);
        Assert.True(tight.EstMinutes > roomy.EstMinutes);
        Assert.Empty(roomy.Warnings);

        // Too little memory raises exactly one warning, and the Proof preset plans a single step
        // in total.
        Assert.Single(TrainingPlanner.Plan(Krea2, 20, settings, freeVramMb: 4_000).Warnings);
        Assert.Equal(1, TrainingPlanner.Plan(Krea2, 20, TrainingSettings.ForPreset(TrainingPreset.Proof), 24_000).TotalSteps);
    }

    /// <summary>
    /// Against this profile, a 4000 MB card fails, 12000 MB warns and 24576 MB passes.
    /// </summary>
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
        // A null key resolves to the catalogue's only model. An unknown key throws, with a message
        // IsUnknownModelMessage recognises.
        Assert.Same(Krea2, catalogue.Resolve(null, BaseModelUse.Training));
        var refusal = Assert.Throws<InvalidOperationException>(() => catalogue.Resolve("flux9", BaseModelUse.Rendering));
        Assert.True(BaseModelCatalogue.IsUnknownModelMessage(refusal.Message));
    }

    [Fact]
    public void Only_declared_job_kinds_are_sent()
    {
        // Jobs of kind render may leave the computer and voice-speak may not. A kind missing from
        // the table throws.
        Assert.True(JobKindTable.Shipped.Require("render").MayLeaveThisComputer);
        Assert.False(JobKindTable.Shipped.Require("voice-speak").MayLeaveThisComputer);
        Assert.Throws<InvalidOperationException>(() => JobKindTable.Shipped.Require("mine-coins"));
    }

    [Fact]
    public void Project_document_round_trips_through_its_save()
    {
        // Only a.jpg is marked Include, so after saving and reading back it is the only upload.
        // SavedUtc comes from the time passed to PlanSave.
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

public class ChoiceTests
{
    private sealed class Backend(BackendDeclaration declaration) : Calletec.Core.Capabilities.IExecutionBackend
    {
        public BackendDeclaration Declaration { get; } = declaration;
    }

    [Fact]
    public void Capability_resolution_honours_privacy_and_limits()
    {
        // The one backend trains adapters on rented hardware, with a 100-byte payload ceiling. It
        // resolves only when bytes may leave the machine. The default context fails on privacy,
        // nothing serves rendering, and 101 bytes exceeds the ceiling.
        var rented = new Backend(new BackendDeclaration
        {
            BackendId = "rented", Capabilities = new HashSet<Capability> { Capability.TrainAdapter },
            Limits = new BackendLimits { PayloadCeilingBytes = 100 }, Privacy = PrivacyPosture.RentedHardwareInTheOwnersAccount,
        });
        var resolver = new CapabilityResolver([rented]);

        Assert.True(resolver.Resolve(Capability.TrainAdapter, new CapabilityContext { BytesMayLeaveTheOwnersMachine = true }).IsResolved);
        Assert.Equal(CapabilityRefusalReason.NoBackendMeetsThePrivacyRequirement, resolver.Resolve(Capability.TrainAdapter, new CapabilityContext()).Refusal);
        Assert.Equal(CapabilityRefusalReason.NoBackendServesTheCapability, resolver.Resolve(Capability.RenderImage, new CapabilityContext()).Refusal);
        Assert.Equal(CapabilityRefusalReason.PayloadExceedsEveryBackendCeiling,
            resolver.Resolve(Capability.TrainAdapter, new CapabilityContext { BytesMayLeaveTheOwnersMachine = true, PayloadBytes = 101 }).Refusal);
    }

    [Fact]
    public void Gpu_choice_recommends_the_biggest_suitable_card_and_keeps_a_stored_pick()
    {
        GpuCandidate old = new(0, "GTX 1080", 8192, 8000, 6.1, true), small = new(1, "RTX 3060", 12288, 11000, 8.6, true), big = new(2, "RTX 4090", 24564, 24000, 8.9, false);
        var ranked = GpuSuitability.Rank([old, small, big]);

        // The largest card ranks first and is recommended, and card 0 ranks last as unsuitable.
        // Asking is worthwhile with three cards but not with cards 0 and 2 alone.
        Assert.Equal([2, 1, 0], ranked.Select(c => c.Card.Index));
        Assert.True(ranked[0].Recommended);
        Assert.False(ranked[2].Suitable);
        Assert.True(GpuSuitability.WorthAsking([old, small, big]));
        Assert.False(GpuSuitability.WorthAsking([old, big]));

        // A stored pick matching card 1 is kept. One naming card 0 resolves to card 2, the
        // top-ranked card.
        Assert.Equal(1, GpuChoiceResolver.Resolve(new GpuSelection(1, "RTX 3060", 12288), [old, small, big]).Index);
        Assert.Equal(2, GpuChoiceResolver.Resolve(new GpuSelection(0, "GTX 1080", 8192), [old, small, big]).Index);
    }
}
