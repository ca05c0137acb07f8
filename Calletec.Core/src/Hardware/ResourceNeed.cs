/*
 * Defines the resource figures shown to the operator, and builds them for Voice jobs. Each
 * Estimate call looks up the job kind's graphics-memory figures and reasoning from the Voice
 * descriptors. It then reads the download callback fresh and turns the pending byte count into the
 * disk figure.
 */
using Calletec.Core.Pipelines;

namespace Calletec.Core.Hardware;

/// <summary>
/// The resources a piece of work would take to run, the right-hand side of the
/// match the operator sees.
///
/// Every figure is carried with the sentence it rests on: a figure nobody can
/// defend is one the operator cannot weigh.
/// </summary>
/// <param name="FeatureId">The feature the work belongs to.</param>
/// <param name="PipelineId">The pipeline descriptor the basis is taken from.</param>
/// <param name="JobKind">The kind of job the figures describe.</param>
/// <param name="Activity">What is being asked of the computer, in the operator's language.</param>
/// <param name="MinimumVramMb">Graphics memory the job needs at minimum (megabytes).</param>
/// <param name="ComfortableVramMb">Graphics memory the job needs to run comfortably (megabytes).</param>
/// <param name="DiskFreeGb">Disk space free, in gigabytes, that the job still needs, or <see langword="null"/> when
/// the job writes no files.</param>
/// <param name="RamMb">System memory the job needs (megabytes), or <see langword="null"/> when the feature
/// does not say.</param>
/// <param name="Basis">The sentence the figures rest on, grounded in the descriptor. Shown with the figures.</param>
/// <param name="ComfortableDiskFreeGb">Disk space free, in gigabytes, for running comfortably, or <see langword="null"/>
/// when the feature does not say.</param>
/// <param name="VramIsFreeMemory">Whether <paramref name="MinimumVramMb"/> and <paramref name="ComfortableVramMb"/>
/// are graphics memory presently free rather than graphics memory the device possesses.</param>
public sealed record ResourceNeed(
    string FeatureId,
    string PipelineId,
    string JobKind,
    string Activity,
    int MinimumVramMb,
    int ComfortableVramMb,
    double? DiskFreeGb,
    int? RamMb,
    string Basis,
    double? ComfortableDiskFreeGb = null,
    bool VramIsFreeMemory = false);

/// <summary>
/// The <see cref="IResourceEstimator" /> for the Voice feature.
///
/// The graphics memory comes from the figures the pipeline descriptors give for
/// each voice job kind. The disk figure is only what a first run still has to download.
/// </summary>
public sealed class VoiceResourceEstimator : IResourceEstimator
{
    /// <summary>
    /// Binary gigabytes, so 1,610,612,736 pending bytes become 1.5.
    /// </summary>
    private const double BytesPerGb = 1024.0 * 1024.0 * 1024.0;

    /// <summary>
    /// Invoked on every Estimate call; its result is never stored.
    /// </summary>
    private readonly Func<long> _bytesStillToDownload;

    /// <summary>Every job kind the Voice feature owns, from its pipeline descriptor.</summary>
    public IReadOnlyList<string> JobKinds { get; } = Calletec.Core.Pipelines.PipelineDescriptors.Voice.JobKinds;

    /// <summary>
    /// Creates the estimator.
    /// </summary>
    /// <param name="bytesStillToDownload">What of the artifacts the voice pipelines have pinned the host
    /// still has to fetch. Read when the operator asks, never cached: a figure taken when the
    /// process started would keep reporting a download that has since finished.</param>
    public VoiceResourceEstimator(Func<long> bytesStillToDownload)
    {
        // A null callback fails here at construction, so Estimate can call it without checking.
        _bytesStillToDownload = bytesStillToDownload ?? throw new ArgumentNullException(nameof(bytesStillToDownload));
    }

    /// <inheritdoc />
    public string FeatureId => PipelineDescriptors.Voice.Id;

    /// <summary>The descriptor the memory figures are taken from.</summary>
    public string PipelineId => "qwen3-tts-1.7b-base";

    /// <inheritdoc />
    public ResourceNeed Estimate(ResourceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null lookup means Voice has no figures for this kind. It becomes an ArgumentException
        // naming the kind, so an unknown kind never produces an estimate.
        var gpu = PipelineDescriptors.VoiceGpuNeed(request.JobKind)
            ?? throw new ArgumentException($"Voice does not run the job kind '{request.JobKind}'.", nameof(request));

        // Only "voice-prepare" gets the preparing wording; any other kind that passed the lookup
        // is described as speaking.
        var activity = request.JobKind == "voice-prepare"
            ? "Preparing a voice"
            : "Speaking in a voice";

        // Read once per call, so a single estimate uses one consistent byte count.
        var pending = _bytesStillToDownload();

        // Zero or negative pending bytes give a null disk figure, meaning nothing is left to
        // fetch; 536,870,912 bytes give 0.5. The memory figures are flagged as free memory, so
        // they are weighed against what is currently unused. RamMb stays null because Voice states
        // no figure. The basis adds a disk clause to the descriptor's own sentence.
        return new ResourceNeed(
            FeatureId: FeatureId,
            PipelineId: PipelineId,
            JobKind: request.JobKind,
            Activity: activity,
            MinimumVramMb: gpu.MinimumVramMb,
            ComfortableVramMb: gpu.MinimumVramMb,
            DiskFreeGb: pending <= 0 ? null : pending / BytesPerGb,
            RamMb: null,
            Basis: $"{gpu.Basis}; disk: the pinned files of qwen3-tts-1.7b-base and the transcriber still to download",
            VramIsFreeMemory: true);
    }
}

/// <summary>What a feature is asked to estimate: the job kind it would run.</summary>
public sealed record ResourceRequest(string JobKind);
