/*
 * Describes the two pipelines as plain data: each descriptor pairs an id with the job kinds it
 * enqueues, the environments and model components it uses, and per-kind VRAM floors. The image
 * descriptor is built on demand because its training floor depends on the base model passed in.
 * The voice descriptor is one fixed instance with literal floors. VoiceGpuNeed looks up a voice
 * kind's floor in that fixed instance, and All returns both descriptors with image first.
 */
using Calletec.Core.Rendering;
using Calletec.Core.Speech;
using Calletec.Core.Training;

namespace Calletec.Core.Pipelines;

/// <summary>
/// Every pipeline Calletec has, declared as data, and the one place a job's kind is
/// turned into something a screen or a VRAM check can act on.
///
/// There are two pipelines: the image pipeline and the voice pipeline. The image
/// descriptor's environments and model components are the runtimes its job kinds share
/// and the model components it reads. The two are separate name vocabularies and are
/// not interchangeable.
///
/// A pipeline that needs more is declared, never special-cased.
/// </summary>
public sealed record PipelineDescriptor(
    // The pipeline's one-word name.
    string Id,

    // Every job kind it enqueues, spelled exactly as the job kind constants spell them.
    IReadOnlyList<string> JobKinds,

    // The environments this pipeline's jobs run in.
    IReadOnlyList<string> Environments,

    // The model component names this pipeline reads. Calletec.Core does not reference
    // Calletec.Models, so these sit here as literals.
    IReadOnlyList<string> ModelComponents,

    // This pipeline's declared VRAM floors. Empty rather than absent where a pipeline
    // declares none.
    IReadOnlyList<GpuNeed> Gpu);

/// <summary>
/// The two pipeline descriptors.
/// </summary>
public static class PipelineDescriptors
{
    /// <summary>
    /// The image pipeline. It declares a VRAM floor for three of its kinds: the
    /// train-pipeline floor is HardwareMath.MinTotalVramMb for the base model, and the
    /// render and sittings-run floor is RenderHardwareMath.LeastFittingVramMb.
    /// A kind absent from the list declares no floor, and a layer may not invent one.
    /// </summary>
    public static PipelineDescriptor ImagePipeline(IBaseModelProfile baseModel)
    {
        // Every call builds a new descriptor and new arrays, so no two callers share one list. A
        // null base model throws ArgumentNullException while the GPU list is being built, so no
        // descriptor is returned for it. A kind such as "analyze" gets no entry in the GPU list,
        // and a VRAM check reading this descriptor finds no floor for it.
        return new PipelineDescriptor(
            "image",
            new[]
            {
                "analyze",
                "prep",
                "curate",
                "frames",
                "caption",
                "train-pipeline",
                "render",
                "sittings-run",
                "models-hydrate",
                "photographs-hydrate",
            },
            new[] { "backend", "training", "inference" },
            new[] { "backend", "training", "inference" },
            new[]
            {
                new GpuNeed(
                    "train-pipeline",
                    HardwareMath.MinTotalVramMb(baseModel ?? throw new ArgumentNullException(nameof(baseModel))),
                    "HardwareMath.MinTotalVramMb(base model), the derived floor at the most blocks swapped"),
                // The floor is the least free memory RenderHardwareMath.Fit fits a render at.
                new GpuNeed(
                    "render",
                    RenderHardwareMath.LeastFittingVramMb,
                    "RenderHardwareMath.LeastFittingVramMb: the least free memory RenderHardwareMath.Fit fits a render at, docs/campaigns/render-vram-floor/README.md"),
                new GpuNeed(
                    "sittings-run",
                    RenderHardwareMath.LeastFittingVramMb,
                    "RenderHardwareMath.LeastFittingVramMb: a sitting renders scene by scene, as a render does"),
            });
    }

    /// <summary>
    /// One voice job kind's declared floor, or none: the voice pipeline declares one
    /// peak per kind.
    /// </summary>
    public static GpuNeed? VoiceGpuNeed(string jobKind)
    {
        // Only the voice descriptor is searched, and matching is ordinal and case-sensitive. So
        // "Voice-Speak", or any image kind, finds nothing and the result is FirstOrDefault's
        // default. If two entries ever shared a kind, the first in list order would win.
        return Voice.Gpu.FirstOrDefault(need => string.Equals(need.JobKind, jobKind, StringComparison.Ordinal));
    }

    /// <summary>Both pipelines.</summary>
    public static IReadOnlyList<PipelineDescriptor> All(IBaseModelProfile baseModel)
    {
        // The image descriptor is rebuilt on every call, so a null base model throws from
        // ImagePipeline before the voice descriptor is reached.
        return new[] { ImagePipeline(baseModel), Voice };
    }

    /// <summary>
    /// The voice pipeline, stated as data a screen and a test read. Its two job kinds
    /// are voice-prepare and voice-speak, and its two floors are their peaks:
    /// 2311 MB to prepare and 5981 MB to speak.
    /// </summary>
    public static PipelineDescriptor Voice { get; } = new(
        "voice",
        new[] { "voice-prepare", "voice-speak" },
        new[] { "voice" },
        new[] { "voice" },
        new[]
        {
            new GpuNeed("voice-prepare", VoiceHardware.PreparePeakVramMb, "VoiceHardware.PreparePeakVramMb, docs/campaigns/voice-model/README.md"),
            new GpuNeed("voice-speak", VoiceHardware.SpeakPeakVramMb, "VoiceHardware.SpeakPeakVramMb, docs/campaigns/voice-model/README.md"),
        });
}
