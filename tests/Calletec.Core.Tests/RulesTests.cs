/*
 * Checks rules for training stalls and settings, consent, age screening, hardware fit, cloud
 * placement, polling, and revocation. Every test drives a static policy or a record with fixed
 * values. Each theory row is a worked example: inputs first, expected outcome last.
 */
using Calletec.Core.Cloud;
using Calletec.Core.Common;
using Calletec.Core.Consent;
using Calletec.Core.Hardware;
using Calletec.Core.Safeguards;
using Calletec.Core.Training;

namespace Calletec.Core.Tests;

public class TrainingRulesTests
{
    /// <summary>
    /// With no slowest step the threshold is 45 minutes. Above the floor the slowest step is
    /// multiplied by five: 90 seconds gives 450. But 30 seconds would give 150, so the 5-minute
    /// floor applies.
    /// </summary>
    [Theory]
    [InlineData(null, 45 * 60)]
    [InlineData(30.0, 5 * 60)]
    [InlineData(90.0, 450)]
    public void Stall_threshold_scales_the_slowest_step_with_a_floor(double? slowest, int seconds)
        => Assert.Equal(TimeSpan.FromSeconds(seconds), TrainingStallPolicy.Threshold(slowest));

    [Fact]
    public void Stall_message_is_recognised()
        => Assert.True(TrainingStallPolicy.IsStalledMessage(TrainingStallPolicy.StalledMessage(TimeSpan.FromMinutes(12))));

    [Fact]
    public void Settings_validate_their_bounds_and_cap_steps()
    {
        var settings = TrainingSettings.ForPreset(TrainingPreset.Balanced);
        Assert.True(settings.IsValid);

        // Three changed values give exactly three problems, and EnsureValid throws on them.
        var broken = settings with { NetworkDim = 129, Fp8Base = false, Optimizer = "AdamW8bit" };
        Assert.Equal(3, broken.Validate().Count);
        Assert.Throws<InvalidOperationException>(broken.EnsureValid);

        // Proof cuts 400 steps to 1, while Balanced leaves 400 as it is.
        Assert.Equal(1, TrainingSettings.ForPreset(TrainingPreset.Proof).CapSteps(400));
        Assert.Equal(400, settings.CapSteps(400));
    }

    [Fact]
    public void Settings_round_trip_through_the_backend_config()
    {
        var settings = TrainingSettings.ForPreset(TrainingPreset.Fast) with { LoraTarget = LoraTarget.AttentionOnly };
        // Settings with a non-default LoRA target come back equal after passing through the
        // backend config.
        Assert.Equal(settings, TrainingSettings.FromConfig(settings.ToConfig()));
    }
}

public class ConsentAndAgeTests
{
    private static PicturedConsentRecord Record(string wording, params string[] boxes)
        => new("l1", "Ann", "Ann", wording, boxes, DateTimeOffset.UnixEpoch, PicturedTrainingPlace.ThisComputer);

    [Fact]
    public void Consent_permits_upload_and_voice_only_while_it_stands()
    {
        // The current wording with both boxes permits upload and voice. Without the voice box,
        // voice is refused. Upload is refused after withdrawal or retirement, for an old wording,
        // and for no record at all.
        var record = Record(PicturedConsentWording.Current, "consents", "voice");
        Assert.True(PicturedConsentPolicy.PermitsUpload(record));
        Assert.True(PicturedConsentPolicy.PermitsVoice(record));
        Assert.False(PicturedConsentPolicy.PermitsVoice(Record(PicturedConsentWording.Current, "consents")));
        Assert.False(PicturedConsentPolicy.PermitsUpload(record with { WithdrawnAtUtc = DateTimeOffset.UnixEpoch }));
        Assert.False(PicturedConsentPolicy.PermitsUpload(record with { RetiredAtUtc = DateTimeOffset.UnixEpoch }));
        Assert.False(PicturedConsentPolicy.PermitsUpload(Record("1999-01-01", "consents")));
        Assert.False(PicturedConsentPolicy.PermitsUpload(null));
    }

    [Fact]
    public void Voice_only_consent_is_judged_by_its_own_boxes()
    {
        // Voice-only wording with its voice box permits voice and counts as holding no
        // photographs, but does not permit upload.
        var record = Record(PicturedConsentWording.VoiceOnly, "voice");
        Assert.True(PicturedConsentPolicy.PermitsVoice(record));
        Assert.True(PicturedConsentPolicy.HasNoPhotographs(record));
        Assert.False(PicturedConsentPolicy.PermitsUpload(record));
    }

    /// <summary>
    /// Every face is a 100 by 100 box at the origin, so only the face count and the ages vary.
    /// </summary>
    private static PhotoAgeReading Reading(int faceCount, params double[] ages)
        => new("p.jpg", true, null, faceCount, [.. ages.Select(a => new FaceAgeReading(0, 0, 100, 100, a))]);

    [Theory]
    [InlineData(1, 30.0, AgeScreenVerdict.Accepted, AgeScreenReason.ClearlyAdult)]
    [InlineData(1, 20.0, AgeScreenVerdict.Confirm, AgeScreenReason.NearTheThreshold)]
    [InlineData(1, 12.0, AgeScreenVerdict.Refused, AgeScreenReason.UnderTheRefusalLine)]
    [InlineData(2, 40.0, AgeScreenVerdict.Confirm, AgeScreenReason.MoreThanOneFace)]
    [InlineData(0, null, AgeScreenVerdict.Confirm, AgeScreenReason.NoClearFace)]
    public void Age_screen_judges_each_photograph(int faces, double? age, AgeScreenVerdict verdict, AgeScreenReason reason)
    {
        var outcome = AgeScreenPolicy.Default.Judge(age is { } a ? Reading(faces, a) : Reading(faces), "ab");
        Assert.Equal((verdict, reason), (outcome.Verdict, outcome.Reason));
    }

    [Fact]
    public void Age_screen_refuses_a_set_until_refusals_go_and_doubts_are_confirmed()
    {
        // The last field is the key the confirmed and attested sets match. Confirming bb clears
        // that doubt, and attesting aa lets the refused photograph through and lists it as
        // attested.
        AgeScreenOutcome refused = new("a.jpg", AgeScreenVerdict.Refused, AgeScreenReason.UnderTheRefusalLine, 1, 12, "aa");
        AgeScreenOutcome unsure = new("b.jpg", AgeScreenVerdict.Confirm, AgeScreenReason.NearTheThreshold, 1, 20, "bb");
        var none = new HashSet<string>();

        var decision = AgeScreenGate.Decide([refused, unsure], none);
        Assert.False(decision.Permits);
        Assert.Single(decision.Refused);
        Assert.Single(decision.AwaitingConfirmation);

        Assert.True(AgeScreenGate.Decide([unsure], new HashSet<string> { "bb" }).Permits);
        var attested = AgeScreenGate.Decide([refused], none, new HashSet<string> { "aa" });
        Assert.True(attested.Permits);
        Assert.Single(attested.Attested);
    }

    [Fact]
    public void Confirmed_photographs_round_trip()
    {
        // Two 64-character entries are formatted, then parsed back as two.
        var text = AgeScreenGate.FormatConfirmed([new string('a', 64), new string('b', 64)]);
        Assert.Equal(2, AgeScreenGate.ParseConfirmed(text).Count);
    }
}

public class HardwareAndCloudTests
{
    private static readonly ResourceNeed Need = new("voice", "p", "voice-speak", "Speaking", 6000, 8000, 10, 16000, "b");

    /// <summary>
    /// Against this need, no GPU or 4000 MB sends the work to the cloud, as does only 5 of disk. A
    /// 7000 MB GPU, or 8000 MB of RAM, runs here with a warning. A 12000 MB GPU with ample disk and
    /// RAM runs here.
    /// </summary>
    [Theory]
    [InlineData(null, 100.0, 32000, FeatureHardwareFit.CloudOnly)]
    [InlineData(4000, 100.0, 32000, FeatureHardwareFit.CloudOnly)]
    [InlineData(12000, 5.0, 32000, FeatureHardwareFit.CloudOnly)]
    [InlineData(7000, 100.0, 32000, FeatureHardwareFit.RunsHereWithWarning)]
    [InlineData(12000, 100.0, 8000, FeatureHardwareFit.RunsHereWithWarning)]
    [InlineData(12000, 100.0, 32000, FeatureHardwareFit.RunsHere)]
    public void Feature_hardware_verdicts(int? vram, double disk, int ram, FeatureHardwareFit fit)
        => Assert.Equal(fit, FeatureHardwareVerdicts.Judge(Need, new MachineResources(vram, disk, ram)).Fit);

    [Fact]
    public void Free_memory_is_tested_when_the_need_asks_for_it()
        => Assert.Equal(FeatureHardwareFit.CloudOnly, FeatureHardwareVerdicts.Judge(
            Need with { VramIsFreeMemory = true }, new MachineResources(24000, 100, 32000, FreeVramMb: 2000)).Fit);

    [Theory]
    [InlineData(null, null, CalletecCloudPlacement.Europe)]
    [InlineData(null, false, CalletecCloudPlacement.Anywhere)]
    [InlineData(CalletecCloudPlacement.Anywhere, null, CalletecCloudPlacement.Europe)]
    [InlineData(CalletecCloudPlacement.Europe, false, CalletecCloudPlacement.Europe)]
    [InlineData(CalletecCloudPlacement.Anywhere, true, CalletecCloudPlacement.Europe)]
    public void Cloud_placement_stays_in_Europe_unless_the_owner_allows_the_world(
        CalletecCloudPlacement? asked, bool? europeOnly, CalletecCloudPlacement placed)
        => Assert.Equal(placed, CalletecCloudPlacements.Resolve(asked, europeOnly));

    [Theory]
    [InlineData(PollAttention.Attended, 0, 1, 2)]
    [InlineData(PollAttention.Attended, 3, 1, 15)]
    [InlineData(PollAttention.Attended, 0, 4, 8)]
    [InlineData(PollAttention.Unattended, 0, 8, 60)]
    public void Poll_interval_follows_attention_and_the_shared_rate(PollAttention attention, int minutes, int streams, int seconds)
    {
        Assert.Equal(TimeSpan.FromSeconds(seconds), RemotePollPolicy.IntervalFor(attention, TimeSpan.FromMinutes(minutes), streams));
        Assert.True(RemotePollPolicy.RequestsPerSecondAt(attention, TimeSpan.FromMinutes(minutes), streams) <= RemotePollPolicy.SustainedRequestsPerSecond + 1e-9);
    }

    [Fact]
    public void Cloud_job_kinds_list_what_the_app_submits()
    {
        // Render and train-pipeline are accepted, but voice-speak, a job kind the table keeps on
        // this computer, is not.
        Assert.True(CalletecCloudJobKinds.Accepts("render"));
        Assert.True(CalletecCloudJobKinds.Accepts("train-pipeline"));
        Assert.False(CalletecCloudJobKinds.Accepts("voice-speak"));
    }
}

public class RevocationTests
{
    [Fact]
    public void A_withdrawn_record_is_revoked_and_a_standing_one_is_not()
    {
        var record = new PicturedConsentRecord("l1", "Ann", "Ann", PicturedConsentWording.Current, ["consents"],
            DateTimeOffset.UnixEpoch, PicturedTrainingPlace.ThisComputer);
        // The standing record is not revoked. Setting WithdrawnAtUtc alone makes it revoked.
        Assert.False(PicturedConsentPolicy.IsRevoked(record));
        Assert.True(PicturedConsentPolicy.IsRevoked(record with { WithdrawnAtUtc = DateTimeOffset.UnixEpoch }));
    }
}
