/*
 * Drives LicenceEntitlementGate with fixed collaborators: a verifier returning a chosen
 * LicenceVerification, a clock with a set time and an optional unwritable anchor folder, and a
 * constant machine fingerprint. Gate builds the gate over an in-memory store that holds either a
 * parsable licence text or nothing. The tests check refusal reasons per case, the clock-floor
 * refusal, ungated jobs, the own-machine free tier, and that the built-in verifier rejects this
 * text.
 */
using System.Text;
using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Clock;
using Calletec.Core.Licensing.Ed25519;
using Calletec.Core.Licensing.Features;
using Calletec.Core.Licensing.Keygen;
using Calletec.Infrastructure.Licensing;

namespace Calletec.Infrastructure.Tests;

/// <summary>
/// The gate's decisions, with a verifier that reports a chosen outcome: no licence key is made.
/// </summary>
public sealed class LicenceGateTests
{
    private const string Machine = "this-machine";

    /// <summary>A licence file the parser accepts; its content is never trusted without the verifier.</summary>
    private static readonly string LicenceText =
        "-----BEGIN LICENSE FILE-----\n"
        + Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"enc":"e30=","sig":"c2ln","alg":"ed25519+base64"}"""))
        + "\n-----END LICENSE FILE-----\n";

    /// <summary>
    /// Ignores the file and the time, returns the preset answer and notes the fingerprint it was
    /// given.
    /// </summary>
    private sealed class Verifier(LicenceVerification answer) : ILicenceVerifier
    {
        public string? SeenFingerprint { get; private set; }

        public LicenceVerification Verify(KeygenLicenceFile file, string machineFingerprint, DateTimeOffset nowUtc)
        {
            SeenFingerprint = machineFingerprint;
            return answer;
        }
    }

    /// <summary>
    /// ObserveSignedTime does nothing, so the clock never moves. UnwritableAnchorFolder stays null
    /// unless a folder is passed.
    /// </summary>
    private sealed class Clock(string? unwritableFolder = null) : IAnchoredTrustedClock
    {
        public DateTimeOffset UtcNow => new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

        public string? UnwritableAnchorFolder => unwritableFolder;

        public void ObserveSignedTime(DateTimeOffset signedUtc)
        {
        }
    }

    private sealed class Fingerprint : IMachineFingerprint
    {
        public string Current => Machine;
    }

    /// <summary>
    /// Capabilities come from the feature names; the refusal table shows train-pipeline needs
    /// "training".
    /// </summary>
    private static LicencePayload Payload(params string[] features) => new()
    {
        LicenceId = "lic-1",
        ExpiresAtUtc = new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero),
        Capabilities = new LicenceCapabilities(features),
    };

    /// <summary>
    /// Without an answer the verifier reports an unverified signature with WrongKey, so a default
    /// gate holds no verified licence.
    /// </summary>
    private static LicenceEntitlementGate Gate(LicenceVerification? answer, bool stored = true, OwnMachineFreeTier? freeTier = null, string? unwritable = null)
    {
        var store = new InMemoryLicenceStore();
        if (stored)
        {
            store.Save(LicenceText);
        }

        return new LicenceEntitlementGate(
            store,
            new Verifier(answer ?? new LicenceVerification(false, null, false, LicenceStatus.WrongKey)),
            new Clock(unwritable),
            new Fingerprint(),
            freeTier);
    }

    /// <summary>
    /// An unverified signature or a Tampered status gives Unverifiable. Setting the third argument
    /// to false with a Valid status gives WrongMachine. A payload with only "rendering" gives
    /// NotInThisPass for train-pipeline.
    /// </summary>
    public static TheoryData<string, bool, LicenceVerification?, EntitlementRefusalReason> Refusals => new()
    {
        { "no licence file", false, null, EntitlementRefusalReason.NotLicensed },
        { "signature does not verify", true, new LicenceVerification(false, null, false, LicenceStatus.WrongKey), EntitlementRefusalReason.Unverifiable },
        { "another machine's licence", true, new LicenceVerification(true, Payload("training"), false, LicenceStatus.Valid), EntitlementRefusalReason.WrongMachine },
        { "expired", true, new LicenceVerification(true, Payload("training"), true, LicenceStatus.Expired), EntitlementRefusalReason.Expired },
        { "clock wound back", true, new LicenceVerification(true, Payload("training"), true, LicenceStatus.Tampered), EntitlementRefusalReason.Unverifiable },
        { "job outside the pass", true, new LicenceVerification(true, Payload("rendering"), true, LicenceStatus.Valid), EntitlementRefusalReason.NotInThisPass },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void Gated_jobs_are_refused_by_reason(string why, bool stored, LicenceVerification? answer, EntitlementRefusalReason reason)
    {
        var decision = Gate(answer, stored).EvaluateJob("train-pipeline");
        Assert.False(decision.IsAllowed, why);
        Assert.Equal(reason, decision.Reason);
        // Every refusal must carry a non-blank message as well as its reason.
        Assert.False(string.IsNullOrWhiteSpace(decision.Message));
    }

    [Fact]
    public void An_unkept_clock_floor_refuses_even_in_grace_naming_its_folder()
    {
        var grace = new LicenceVerification(true, Payload("training"), true, LicenceStatus.GracePeriod);
        // Even a verified licence in its grace period is refused while the clock anchor folder
        // cannot be written, and the message names that folder.
        var refused = Gate(grace, unwritable: "/anchors").EvaluateJob("train-pipeline");
        Assert.False(refused.IsAllowed);
        Assert.Contains("/anchors", refused.Message);
    }

    [Fact]
    public void Ungated_jobs_pass_and_the_own_machine_free_tier_frees_training_but_not_a_feature()
    {
        // analyze is not gated, so it passes with no licence file at all.
        Assert.True(Gate(null, stored: false).EvaluateJob("analyze").IsAllowed);

        var free = Gate(null, stored: false, freeTier: OwnMachineFreeTier.On);
        Assert.True(free.GivesFreeTier);
        Assert.True(free.EvaluateJob("train-pipeline").IsAllowed);
        // The free tier covers training only. sittings-run is refused as NotLicensed with the
        // catalogue's own refusal text for that feature.
        var sitting = free.EvaluateJob("sittings-run");
        Assert.False(sitting.IsAllowed);
        Assert.Equal(EntitlementRefusalReason.NotLicensed, sitting.Reason);
        Assert.True(FeatureCatalogue.TryGet(FeatureId.SittingsRun, out var feature));
        Assert.Equal(feature.Refusal, sitting.Message);
    }

    [Fact]
    public void The_built_in_verifier_accepts_no_licence_file_without_the_vendor_key()
    {
        var verifier = LicenceVerifier.WithEmbeddedKey(new BouncyCastleEd25519SignatureAlgorithm());
        Assert.True(KeygenLicenceFileParser.TryParse(LicenceText, out var file));
        // Verifying this text against the embedded vendor key fails, so no payload is exposed.
        var verification = verifier.Verify(file!, Machine, DateTimeOffset.UtcNow);
        Assert.False(verification.SignatureVerified);
        Assert.Null(verification.Payload);
    }
}
