/*
 * Decides whether a gated job or a catalogued feature may run. It reads the stored licence text,
 * parses it, verifies it against this machine's fingerprint and the trusted clock's time, and
 * turns the result into an allow-or-refuse decision with a reason. EvaluateJob lets ungated jobs
 * through first. When the free tier is on, it also allows own-machine-free jobs and hands
 * feature-tied jobs to EvaluateFeature. Otherwise both public methods share EvaluateLicence and
 * then check the payload's capabilities. Nothing is cached, so every gated call reads the store
 * and verifies again, and a replaced licence file or a moved clock counts on the next call.
 */
using System;
using System.Globalization;
using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Clock;
using Calletec.Core.Licensing.Features;
using Calletec.Core.Licensing.Keygen;

namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// The default <see cref="IEntitlementGate"/>: reads the stored licence file, verifies it on
/// this machine, and asks the pure <see cref="EntitlementPolicy"/> whether a gated operation is
/// entitled. Everything it decides is grounded in the signed licence and the local clock — never
/// a network answer. It talks only to the <see cref="ILicenceStore"/>,
/// <see cref="ILicenceVerifier"/>, <see cref="ITrustedClock"/> and <see cref="IMachineFingerprint"/>
/// abstractions.
/// </summary>
public sealed partial class LicenceEntitlementGate : IEntitlementGate
{
    private readonly ILicenceStore _store;
    private readonly ILicenceVerifier _verifier;
    private readonly ITrustedClock _clock;
    private readonly IMachineFingerprint _fingerprint;
    /// <summary>
    /// Never null after construction; when it is Off, every free-tier branch below is skipped and
    /// the gate decides from the licence alone.
    /// </summary>
    private readonly OwnMachineFreeTier _freeTier;

    /// <summary>
    /// The parsed composite format of the wording used when the <see cref="IAnchoredTrustedClock"/>'s
    /// anchor folder could not be written.
    /// </summary>
    private static readonly System.Text.CompositeFormat ClockFloorNotKeptComposite =
        System.Text.CompositeFormat.Parse(ClockFloorNotKeptFormat);

    /// <summary>
    /// Composes the gate over its collaborators.
    /// </summary>
    /// <param name="store">The local licence file reader.</param>
    /// <param name="verifier">The offline verifier.</param>
    /// <param name="clock">The locally kept trusted clock.</param>
    /// <param name="fingerprint">This machine's fingerprint.</param>
    /// <param name="freeTier">
    /// Which jobs the application grants the free tier to on its own machine; defaults to
    /// <see cref="OwnMachineFreeTier.Off"/>, so every caller that does not opt in gets the plain
    /// licence-only behaviour.
    /// </param>
    public LicenceEntitlementGate(
        ILicenceStore store,
        ILicenceVerifier verifier,
        ITrustedClock clock,
        IMachineFingerprint fingerprint,
        OwnMachineFreeTier? freeTier = null)
    {
        // Only the free tier may be omitted; the other four collaborators are used on every gated
        // call, so a missing one fails here rather than at the first check.
        System.ArgumentNullException.ThrowIfNull(store);
        System.ArgumentNullException.ThrowIfNull(verifier);
        System.ArgumentNullException.ThrowIfNull(clock);
        System.ArgumentNullException.ThrowIfNull(fingerprint);

        _store = store;
        _verifier = verifier;
        _clock = clock;
        _fingerprint = fingerprint;
        _freeTier = freeTier ?? OwnMachineFreeTier.Off;
    }

    /// <inheritdoc />
    public bool GivesFreeTier => _freeTier.Enabled;

    /// <inheritdoc />
    public EntitlementDecision EvaluateJob(string jobKind)
    {
        // An ungated job is allowed before the store is even read.
        if (!EntitlementPolicy.IsGated(jobKind))
        {
            return EntitlementDecision.Allowed();
        }

        // The free tier: a job that is free on this machine needs no licence, and a job tied to
        // a feature is asked through that feature. Otherwise the licence decides as usual.
        if (_freeTier.Enabled)
        {
            if (EntitlementPolicy.FreeOnOwnMachine(jobKind))
            {
                // Free on the application's own machine: no licence read at all.
                return EntitlementDecision.Allowed();
            }

            // A feature-tied job is decided wholly by EvaluateFeature, so the policy's job check
            // at the end of this method is never applied to it.
            if (EntitlementPolicy.FeatureOnOwnMachine(jobKind) is { } featureId)
            {
                return EvaluateFeature(featureId);
            }
        }

        // The payload is always non-null when this decision is allowed, which is what the
        // null-forgiving use below relies on.
        EntitlementDecision licence = EvaluateLicence(out LicencePayload? payload);
        if (!licence.IsAllowed)
        {
            // Licence refusals pass through with their reason and wording unchanged; the free tier
            // does not reword them for jobs.
            return licence;
        }

        // A verified, in-date licence still refuses with CapabilityMissing when the policy finds
        // this job outside what the payload entitles.
        return EntitlementPolicy.Entitles(payload!, jobKind)
            ? EntitlementDecision.Allowed()
            : EntitlementDecision.Refused(
                EntitlementRefusalReason.NotInThisPass);
    }

    /// <inheritdoc />
    public EntitlementDecision EvaluateFeature(string featureId)
    {
        // An id the licence format does not carry is not a pro feature: allowed,
        // so naming a capability this release does not refuse on stays harmless.
        if (!FeatureCatalogue.IsCatalogued(featureId))
        {
            return EntitlementDecision.Allowed();
        }

        EntitlementDecision licence = EvaluateLicence(out LicencePayload? payload);
        if (!licence.IsAllowed)
        {
            // On the free tier, no licence and an ended pass each keep their own reason but
            // carry the feature's own refusal wording. Every other reason is returned unchanged.
            if (_freeTier.Enabled && FeatureCatalogue.TryGet(featureId, out FeatureDescriptor freeToldOf))
            {
                if (licence.Reason == EntitlementRefusalReason.NotLicensed)
                {
                    // For example, a free-tier user with no licence file asking for a catalogued
                    // feature gets NoLicence, worded with that feature's own refusal text.
                    return new EntitlementDecision(false, licence.Reason, freeToldOf.Refusal);
                }

                if (licence.Reason == EntitlementRefusalReason.Expired)
                {
                    // The ended-pass sentence comes first and the feature's refusal follows it in
                    // one message; the reason stays ExpiredOrOutsideWindow.
                    return new EntitlementDecision(
                        false,
                        licence.Reason,
                        "The pass on this machine has ended. " + freeToldOf.Refusal);
                }
            }

            // Signature, machine, clock-tampered and anchor-folder refusals keep their own
            // wording, even on the free tier.
            return licence;
        }

        // Features are checked against the payload's capabilities by id directly, whereas jobs go
        // through EntitlementPolicy.Entitles.
        if (payload!.Capabilities.Includes(featureId))
        {
            return EntitlementDecision.Allowed();
        }

        // A signed licence without the id still refuses; only the wording changes on the free
        // tier, where the feature's own refusal is given.
        return _freeTier.Enabled && FeatureCatalogue.TryGet(featureId, out FeatureDescriptor toldOf)
            ? new EntitlementDecision(false, EntitlementRefusalReason.NotInThisPass, toldOf.Refusal)
            : EntitlementDecision.Refused(EntitlementRefusalReason.NotInThisPass);
    }

    /// <summary>
    /// Resolves the stored licence (if any) into a verified decision plus its payload. The gate
    /// as a whole then allows only the operations the payload entitles.
    /// </summary>
    private EntitlementDecision EvaluateLicence(out LicencePayload? payload)
    {
        // Cleared first so that every early refusal leaves the out value null.
        payload = null;

        string? licenceFileJson = _store.Current;
        // A missing file and text that will not parse are treated alike, as no licence rather than
        // as a bad signature.
        if (licenceFileJson is null
            || !KeygenLicenceFileParser.TryParse(licenceFileJson, out KeygenLicenceFile? licenceFile))
        {
            return EntitlementDecision.Refused(EntitlementRefusalReason.NotLicensed);
        }

        // Binding and expiry are judged against the fingerprint and the trusted clock's time
        // passed here, not against the system clock.
        LicenceVerification verification = _verifier.Verify(
            licenceFile!, _fingerprint.Current, _clock.UtcNow);

        // A licence that does not verify under the embedded key is forged or the wrong vendor's.
        if (!verification.SignatureVerified)
        {
            return EntitlementDecision.Refused(EntitlementRefusalReason.Unverifiable);
        }

        // A signature that verifies but yields no payload is still refused as InvalidSignature, so
        // an allowed decision never comes without a payload.
        LicencePayload? signedPayload = verification.Payload;
        if (signedPayload is null)
        {
            return EntitlementDecision.Refused(EntitlementRefusalReason.Unverifiable);
        }

        // A licence lifted off another computer verifies but does not belong here.
        if (!verification.BoundToThisMachine)
        {
            return EntitlementDecision.Refused(EntitlementRefusalReason.WrongMachine);
        }

        // Set only after the signature and machine checks pass, so a licence from another machine
        // never hands back its payload; the expiry and clock refusals below do return it.
        payload = signedPayload;

        // Expiry and the clock are checked on every use through the verification's status.
        EntitlementDecision onlyIfSigned = verification.Status switch
        {
            LicenceStatus.Valid or LicenceStatus.GracePeriod => EntitlementDecision.Allowed(),
            LicenceStatus.Expired => EntitlementDecision.Refused(EntitlementRefusalReason.Expired),
            LicenceStatus.Tampered => EntitlementDecision.Refused(EntitlementRefusalReason.Unverifiable),
            _ => EntitlementDecision.Refused(EntitlementRefusalReason.Unverifiable),
        };

        // A licence with no end is not held to the anchored clock floor.
        if (onlyIfSigned.IsAllowed && HasAnEnd(signedPayload))
        {
            // An anchored clock whose anchor folder could not be written refuses, naming the folder.
            if (_clock is IAnchoredTrustedClock anchored
                && anchored.UnwritableAnchorFolder is { } unwritableFolder)
            {
                // The anchor check runs only when the status allowed, so an expired or tampered
                // licence keeps its own reason. For example, a Valid licence ending next year with
                // an unwritable anchor folder is refused, while the same licence with ExpiresAtUtc
                // of MaxValue is allowed.
                return ClockFloorNotKept(unwritableFolder);
            }

            return onlyIfSigned;
        }

        // Status refusals and allowed open-ended licences end here. Grace counts as allowed like
        // Valid, and any status not listed falls back to InvalidSignature.
        return onlyIfSigned;
    }

    /// <summary>
    /// Whether the licence's expiry is real: an open-ended licence carries
    /// <see cref="DateTimeOffset.MaxValue"/> as its expiry.
    /// </summary>
    private static bool HasAnEnd(LicencePayload payload) => payload.ExpiresAtUtc != DateTimeOffset.MaxValue;

    /// <summary>
    /// The anchored floor's refusal, with the anchor folder named in the wording. An empty
    /// folder name gets the plain wording without a folder.
    /// </summary>
    private static EntitlementDecision ClockFloorNotKept(string anchorFolder)
    {
        // The reason given is InvalidSignature while the wording names the folder. A folder such
        // as "Anchors" is formatted into the composite wording with the invariant culture, and an
        // empty name selects the wording without a folder.
        return new EntitlementDecision(
            false,
            EntitlementRefusalReason.Unverifiable,
            anchorFolder.Length == 0
                ? ClockFloorNotKeptNoFolder
                : string.Format(
                    CultureInfo.InvariantCulture,
                    ClockFloorNotKeptComposite,
                    anchorFolder));
    }
}
