/*
 * The resource figures of the image pipeline's GPU kinds for one base model: training needs the
 * model's floor at the most blocks swapped and is comfortable on the card size the model names,
 * with the disk and host memory block swapping uses; a render or a sitting needs the least free
 * card memory a render fits at. Figures come from the pipeline descriptor and HardwareMath, never
 * from here.
 */
using Calletec.Core.Hardware;
using Calletec.Core.Pipelines;
using Calletec.Core.Training;

namespace Calletec.Infrastructure.Cloud;

public sealed class Krea2ResourceEstimator : IResourceEstimator
{
    private readonly IBaseModelProfile _profile;
    private readonly PipelineDescriptor _pipeline;

    public Krea2ResourceEstimator(IBaseModelProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _profile = profile;
        _pipeline = PipelineDescriptors.ImagePipeline(profile);
        JobKinds = [.. _pipeline.Gpu.Select(need => need.JobKind)];
    }

    public string FeatureId => _pipeline.Id;

    public string PipelineId => _profile.Key;

    public IReadOnlyList<string> JobKinds { get; }

    public ResourceNeed Estimate(ResourceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var gpu = _pipeline.Gpu.FirstOrDefault(need => string.Equals(need.JobKind, request.JobKind, StringComparison.Ordinal))
            ?? throw new ArgumentException($"The image pipeline declares no card for the job kind '{request.JobKind}'.", nameof(request));

        if (string.Equals(request.JobKind, "train-pipeline", StringComparison.Ordinal))
        {
            return new ResourceNeed(
                FeatureId: FeatureId,
                PipelineId: PipelineId,
                JobKind: request.JobKind,
                Activity: "Training a likeness",
                MinimumVramMb: gpu.MinimumVramMb,
                ComfortableVramMb: Math.Max(gpu.MinimumVramMb, _profile.Vram.ComfortVramMb),
                DiskFreeGb: HardwareMath.DiskFailGb,
                RamMb: HardwareMath.HostSwapBudgetMb(_profile),
                Basis: $"{gpu.Basis}; disk and host memory: HardwareMath's training floors for {_profile.DisplayName}",
                ComfortableDiskFreeGb: HardwareMath.DiskWarnGb);
        }

        return new ResourceNeed(
            FeatureId: FeatureId,
            PipelineId: PipelineId,
            JobKind: request.JobKind,
            Activity: string.Equals(request.JobKind, "sittings-run", StringComparison.Ordinal) ? "Rendering a sitting" : "Rendering a scene",
            MinimumVramMb: gpu.MinimumVramMb,
            ComfortableVramMb: gpu.MinimumVramMb,
            DiskFreeGb: null,
            RamMb: null,
            Basis: gpu.Basis,
            VramIsFreeMemory: true);
    }
}
