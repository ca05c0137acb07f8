/*
 * Verdicts on how a feature and a GPU architecture fit the hardware. An estimator, identified by
 * feature, pipeline and job kinds, turns a resource request into a resource need.
 */
namespace Calletec.Core.Hardware;

public enum GpuArchitectureFit
{
    Supported,
    TooOld,
    Unknown,
}

/// <summary>
/// Estimates the resources a feature's jobs need.
/// </summary>
public interface IResourceEstimator
{
    string FeatureId { get; }

    string PipelineId { get; }

    IReadOnlyList<string> JobKinds { get; }

    ResourceNeed Estimate(ResourceRequest request);
}
