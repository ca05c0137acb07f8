/*
 * Checks several small standalone rules. Each test feeds fixed inputs to one static policy and
 * asserts its verdict: how identity scores are classified and passed on, the resolution gate for
 * training, how long photographs are held after retirement, and how safetensors metadata is read.
 * A second class checks the rule that refuses jobs while a worker lags the fleet's version. No
 * state is shared between tests.
 */
using System.Text;
using Calletec.Core.Consent;
using Calletec.Core.Rendering;
using Calletec.Core.Rendering.Provenance;
using Calletec.Core.Training;

namespace Calletec.Core.Tests;

public class BranchTests
{
    /// <summary>
    /// Rows read ok, score, error, expected verdict. A NaN score is unavailable even when ok, a
    /// failure with an ordinary error is unavailable, and only the policy's own no-face error maps
    /// to NoFace.
    /// </summary>
    [Theory]
    [InlineData(true, 0.7, null, IdentityScoreVerdict.Scored)]
    [InlineData(true, double.NaN, null, IdentityScoreVerdict.Unavailable)]
    [InlineData(false, 0.7, "boom", IdentityScoreVerdict.Unavailable)]
    [InlineData(false, null, IdentityScorePolicy.NoFaceError, IdentityScoreVerdict.NoFace)]
    public void Identity_scores_are_classified(bool ok, double? score, string? error, IdentityScoreVerdict verdict)
        => Assert.Equal(verdict, IdentityScorePolicy.Classify(ok, score, error));

    [Fact]
    public void Only_a_finite_score_passes_to_the_frame_and_the_floor()
    {
        IdentityScoreOutcome Outcome(IdentityScoreVerdict v, double? s) => new("f.png", v, s, null, 1, 1, 1, null);
        // A NoFace outcome keeps its verdict but drops its 0.4 score, and an infinite score
        // becomes the shared Unavailable instance, so only a finite score reaches the frame.
        Assert.Equal(new FrameIdentityOutcome(IdentityScoreVerdict.NoFace, null), FrameIdentityOutcome.For(Outcome(IdentityScoreVerdict.NoFace, 0.4)));
        Assert.Same(FrameIdentityOutcome.Unavailable, FrameIdentityOutcome.For(Outcome(IdentityScoreVerdict.Scored, double.PositiveInfinity)));
        // A score equal to the floor meets it. With no score the answer is null rather than false,
        // and a NaN floor is refused outright.
        Assert.True(IdentityScorePolicy.MeetsFloor(Outcome(IdentityScoreVerdict.Scored, 0.5), 0.5));
        Assert.Null(IdentityScorePolicy.MeetsFloor(Outcome(IdentityScoreVerdict.NoFace, null), 0.5));
        Assert.Throws<ArgumentOutOfRangeException>(() => IdentityScorePolicy.MeetsFloor(Outcome(IdentityScoreVerdict.Scored, 0.5), double.NaN));
    }

    [Fact]
    public void Training_above_the_vetted_resolution_is_refused_with_a_recognisable_message()
    {
        Assert.True(VettedResolutionGate.Permits(1024, 1024));
        // Equal values pass and 1280 against 1024 does not. The refusal text is recognised by
        // IsRefusalMessage, while unrelated text is not.
        Assert.False(VettedResolutionGate.Permits(1024, 1280));
        Assert.True(VettedResolutionGate.IsRefusalMessage(VettedResolutionGate.RefusalMessage(1024, 1280)));
        Assert.False(VettedResolutionGate.IsRefusalMessage("Training was set to nothing."));
    }

    [Fact]
    public void Photographs_are_held_six_years_after_retirement()
    {
        var retired = new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero);
        // The boundary is exact: one tick short of six years is not past, and six years to the
        // tick is.
        Assert.False(PicturedConsentRetention.IsPast(retired, retired.AddYears(6).AddTicks(-1)));
        Assert.True(PicturedConsentRetention.IsPast(retired, retired.AddYears(6)));
    }

    [Fact]
    public void Safetensors_metadata_keeps_string_values_and_reads_a_broken_header_as_none()
    {
        // The metadata block mixes a string value and a number. Only the string survives, and the
        // number reads as null. Unparsable JSON gives the shared None instance.
        var header = Encoding.UTF8.GetBytes("""{"__metadata__":{"ss_network_dim":"32","n":5},"w":{"dtype":"F16","shape":[1],"data_offsets":[0,2]}}""");
        var metadata = SafetensorsHeader.ReadMetadata(header);
        Assert.Equal("32", metadata["ss_network_dim"]);
        Assert.Null(metadata["n"]);
        Assert.Same(LoraMetadata.None, SafetensorsHeader.ReadMetadata("{not json"u8));
    }
}

public class WorkerCompatibilityTests
{
    [Fact]
    public void A_job_needing_a_current_worker_is_refused_while_one_lags_naming_the_oldest()
    {
        // The fleet is at 7. Worker a matches it and b lags at 5. A job needing a current worker
        // is refused, naming 5. One that does not need a current worker is allowed, and a worker
        // reporting no version does not block.
        var fleet = new Calletec.Core.Workers.WorkerFleetVersions(7,
            [new("a", false, 7), new("b", false, 5), new("c", true, 8)]);

        var refused = Calletec.Core.Workers.WorkerCompatibilityRule.Evaluate("render", true, fleet);
        Assert.False(refused.IsAllowed);
        Assert.Equal((Calletec.Core.Workers.WorkerCompatibilityRefusalReason.StaleWorkerCannotServe, 5), (refused.Reason, refused.WorkerVersion));

        Assert.True(Calletec.Core.Workers.WorkerCompatibilityRule.Evaluate("render", false, fleet).IsAllowed);
        Assert.True(Calletec.Core.Workers.WorkerCompatibilityRule.Evaluate("render", true,
            new Calletec.Core.Workers.WorkerFleetVersions(7, [new("a", false, 7), new("d", false, null)])).IsAllowed);
    }
}
