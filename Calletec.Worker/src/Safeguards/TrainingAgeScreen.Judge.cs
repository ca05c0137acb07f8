/*
 * The age screen a training set passes: the estimator reads every photograph's faces, Core's
 * AgeScreenPolicy judges each reading against the SHA-256 of the file's bytes, and AgeScreenGate
 * decides the set. Outcomes come back in the order of the paths given. Before shipping, the
 * photographs whose under-the-line refusal an adult attested (the attestation store) are lifted
 * as AgeScreenGate allows; an unreadable store lifts nothing.
 */
using System.Security.Cryptography;
using Calletec.Core.Consent;
using Calletec.Core.Safeguards;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Worker.Safeguards;

public sealed partial class TrainingAgeScreen : ITrainingSetAgeScreen
{
    private readonly IPhotoAgeEstimator _estimator;
    private readonly AgeScreenPolicy _policy;

    public TrainingAgeScreen(IPhotoAgeEstimator estimator, IAgeAttestationStore? attestations = null, AgeScreenPolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(estimator);
        _estimator = estimator;
        Attestations = attestations;
        _policy = policy ?? AgeScreenPolicy.Default;
    }

    /// <summary>Where an adult's attestations over refused readings are kept; null when none is wired.</summary>
    public IAgeAttestationStore? Attestations { get; }

    /// <summary>Reads and judges every photograph, then decides the set with the given confirmations.</summary>
    public async Task<AgeScreenDecision> JudgeAsync(
        IReadOnlyList<string> photographs,
        IReadOnlySet<string> confirmedSha256,
        IProgress<AgeScreenProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(photographs);
        ArgumentNullException.ThrowIfNull(confirmedSha256);
        _policy.EnsureValid();
        if (photographs.Count == 0)
            return AgeScreenGate.Decide([], confirmedSha256);

        var estimate = await _estimator.EstimateAsync(photographs, progress, cancellationToken).ConfigureAwait(false);
        var byPath = new Dictionary<string, PhotoAgeReading>(StringComparer.Ordinal);
        foreach (var reading in estimate.Readings)
            byPath.TryAdd(reading.Path, reading);

        var outcomes = new List<AgeScreenOutcome>(photographs.Count);
        foreach (var path in photographs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var reading = byPath.TryGetValue(path, out var read)
                ? read
                : new PhotoAgeReading(path, false, "no answer for this photograph", 0, []);
            outcomes.Add(_policy.Judge(reading, await Sha256Async(path, cancellationToken).ConfigureAwait(false)));
        }

        return AgeScreenGate.Decide(outcomes, confirmedSha256);
    }

    public async Task<AgeScreenDecision> ScreenBeforeShippingAsync(
        IReadOnlyList<string> photographs,
        IReadOnlySet<string> confirmedSha256,
        CancellationToken cancellationToken)
    {
        var decision = await JudgeAsync(photographs, confirmedSha256, null, cancellationToken).ConfigureAwait(false);
        IReadOnlySet<string> attested;
        try
        {
            attested = Attestations is { } store
                ? AgeAttestations.CoveredSha256(store.List())
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException)
        {
            attested = new HashSet<string>(StringComparer.Ordinal);
        }

        return AgeScreenGate.Decide(decision.Outcomes, confirmedSha256, attested);
    }

    private static async Task<string> Sha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }
}
