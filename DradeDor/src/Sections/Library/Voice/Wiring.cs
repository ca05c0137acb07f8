/*
 * Decides whether a likeness may speak by checking, in a fixed order, the consent record, the
 * feature setting, the downloaded files, the plan and the GPU. It returns the first gate that
 * blocks. A sentence of explanation comes only when consent cannot be read or has been revoked or
 * retired.
 */
namespace DradeDor.Sections.Library.Voice;

using Calletec.Core.Consent;
using Calletec.Infrastructure.Consent;

/// <summary>One reading of the gate: which <see cref="VoiceGate"/> stands, and - when the
/// consent records refuse or cannot be read - the sentence that says why.</summary>
public sealed record VoiceGateReading(VoiceGate Gate, string? Refusal = null);

/// <summary>The voice gate, made real. Reads the consent for voice, the voice feature
/// setting and the files on disk fresh on every call, so the answer never goes stale.
/// No consent store, or no record, means the gate is not open.</summary>
public sealed class VoiceAvailability : IVoiceAvailability
{
    private readonly IPicturedConsentStore? _consent;
    private readonly Func<bool> _featureOn;
    private readonly Func<bool> _filesHere;
    private readonly Func<bool> _passIncludesVoice;
    private readonly Func<bool> _gpuCanRunVoice;

    public VoiceAvailability(
        IPicturedConsentStore? consent,
        Func<bool> featureOn,
        Func<bool> filesHere,
        Func<bool>? passIncludesVoice = null,
        Func<bool>? gpuCanRunVoice = null)
    {
        _consent = consent;
        _featureOn = featureOn;
        _filesHere = filesHere;
        // Plan and GPU checks that are left out count as passing, so a gate built without them can
        // still reach Open.
        _passIncludesVoice = passIncludesVoice ?? (() => true);
        _gpuCanRunVoice = gpuCanRunVoice ?? (() => true);
    }

    public VoiceGateReading Read(string likenessId)
    {
        // A missing store and an id with no record both end here, with the same wording.
        if (_consent is null || !_consent.TryFind(likenessId, out var record))
        {
            return new VoiceGateReading(VoiceGate.NotOpen,
                "Calletec will not copy or use this voice, because it could not read the"
                + " consent records on this computer. Allow it to read its data folder, then try again.");
        }

        // Blocked means blocked, whatever else the stored record happens to say: one
        // refusing is never shadowed by a consent or rank still sitting beneath it.
        if (PicturedConsentPolicy.IsRevoked(record) || record?.RetiredAtUtc is not null)
        {
            // A revoked or retired record stops here, before PermitsVoice is ever asked. The
            // refusal text comes from the enforcement helper for this likeness.
            return new VoiceGateReading(VoiceGate.NotOpen,
                PicturedConsentEnforcement.VoiceRefusal(_consent, likenessId));
        }

        // The later checks stop at the first failure. For example, when consent is granted but the
        // feature is off, the result is Off, and the files, plan and GPU lambdas are never called.
        if (!PicturedConsentPolicy.PermitsVoice(record))
            return new VoiceGateReading(VoiceGate.NoConsent);
        if (!_featureOn()) return new VoiceGateReading(VoiceGate.Off);
        if (!_filesHere()) return new VoiceGateReading(VoiceGate.FilesMissing);
        if (!_passIncludesVoice()) return new VoiceGateReading(VoiceGate.NoPass);
        if (!_gpuCanRunVoice()) return new VoiceGateReading(VoiceGate.NoGpu);
        return new VoiceGateReading(VoiceGate.Open);
    }
}
