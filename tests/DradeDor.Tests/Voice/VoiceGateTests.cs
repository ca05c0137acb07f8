/*
 * Drives VoiceAvailability with a one-record consent store and delegate switches that log when
 * they are asked, so each test sees both the gate returned and which checks ran. The order shown
 * is the store, then the feature switch, then the files, then the pass and the GPU. A check that
 * blocks stops the later ones from being asked.
 */
using Calletec.Core.Consent;
using Calletec.Infrastructure.Consent;
using DradeDor.Sections.Library.Voice;

namespace DradeDor.Tests.Voice;

public sealed class VoiceGateTests
{
    /// <summary>
    /// Returns the same record for any likeness id and ignores every write.
    /// </summary>
    private sealed class OneRecord(PicturedConsentRecord? record) : IPicturedConsentStore
    {
        public PicturedConsentRecord? Find(string likenessId) => record;
        public IReadOnlyList<PicturedConsentRecord> List() => record is null ? [] : [record];
        public void Save(PicturedConsentRecord record) { }
        public PicturedConsentRecord? Withdraw(string likenessId, DateTimeOffset at) => null;
        public PicturedConsentRecord? Move(string fromLikenessId, string toLikenessId) => null;
    }

    private static PicturedConsentRecord VoiceConsent(string id) => new(
        id, "Ana", "model", PicturedConsentWording.VoiceOnly, [PicturedConsentWording.VoiceBox],
        DateTimeOffset.UnixEpoch, PicturedTrainingPlace.ThisComputer);

    [Fact]
    public void Gates_are_read_in_order_and_stop_at_the_first_that_blocks()
    {
        var asked = new List<string>();
        // Records the name of each check in the order VoiceAvailability calls it.
        bool Ask(string what, bool answer) { asked.Add(what); return answer; }

        // With no store the gate is NotOpen with a refusal text, and neither switch is called.
        var noStore = new VoiceAvailability(null, () => Ask("feature", true), () => Ask("files", true));
        var unread = noStore.Read("a");
        Assert.Equal(VoiceGate.NotOpen, unread.Gate);
        Assert.NotNull(unread.Refusal);
        Assert.Empty(asked);

        var off = new VoiceAvailability(new OneRecord(VoiceConsent("a")), () => Ask("feature", false), () => Ask("files", true));
        Assert.Equal(VoiceGate.Off, off.Read("a").Gate);
        Assert.Equal(["feature"], asked);

        asked.Clear();
        // Missing files block before the pass delegate is consulted, so "pass" never reaches the
        // log.
        var filesMissing = new VoiceAvailability(new OneRecord(VoiceConsent("a")), () => Ask("feature", true), () => Ask("files", false),
            passIncludesVoice: () => Ask("pass", true));
        Assert.Equal(VoiceGate.FilesMissing, filesMissing.Read("a").Gate);
        Assert.Equal(["feature", "files"], asked);

        // Here both the pass and the GPU delegates say no, which gives NoPass.
        var noPass = new VoiceAvailability(new OneRecord(VoiceConsent("a")), () => true, () => true, passIncludesVoice: () => false, gpuCanRunVoice: () => false);
        Assert.Equal(VoiceGate.NoPass, noPass.Read("a").Gate);

        var open = new VoiceAvailability(new OneRecord(VoiceConsent("a")), () => true, () => true);
        Assert.Equal(VoiceGate.Open, open.Read("a").Gate);
    }

    [Fact]
    public void A_withdrawn_consent_shuts_the_gate_before_the_setting_is_asked()
    {
        var feature = false;
        var withdrawn = VoiceConsent("a") with { WithdrawnAtUtc = DateTimeOffset.UnixEpoch };
        // The feature delegate sets a flag, so a flag still false after Read shows that the
        // withdrawn record closed the gate first.
        var gate = new VoiceAvailability(new OneRecord(withdrawn), () => feature = true, () => true);
        Assert.Equal(VoiceGate.NotOpen, gate.Read("a").Gate);
        Assert.False(feature);
    }
}
