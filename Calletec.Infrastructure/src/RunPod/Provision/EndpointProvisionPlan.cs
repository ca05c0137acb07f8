/*
 * What the app's serverless endpoints are made from: the worker image, the GPU pools each role may
 * use, and the registry credential the image is pulled with. A source answers the plan, or why
 * there is none yet.
 */
namespace Calletec.Infrastructure.RunPod.Provision;

/// <param name="Image">The worker image the endpoints run.</param>
/// <param name="TrainingPools">The GPU pools a training endpoint may use, in preference order.</param>
/// <param name="RenderingPools">The GPU pools a rendering endpoint may use, in preference order.</param>
/// <param name="Registry">The container-registry credential id the image is pulled with; null for a public image.</param>
public sealed record EndpointProvisionPlan(
    string Image,
    IReadOnlyList<string> TrainingPools,
    IReadOnlyList<string> RenderingPools,
    string? Registry = null);

public interface IEndpointProvisionPlanSource
{
    /// <summary>The plan, or null when <see cref="Absence"/> names what is missing.</summary>
    EndpointProvisionPlan? Read();

    /// <summary>What keeps a plan from being read; <see cref="EndpointProvisionPlanAbsence.None"/> when one can be.</summary>
    EndpointProvisionPlanAbsence Absence();
}
