namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>Why a provisioner could not name a plan to create.</summary>
public enum EndpointProvisionPlanAbsence
{
    /// <summary>A plan was available.</summary>
    None,

    /// <summary>The active provider kind has no image to roll out.</summary>
    NoImage,

    /// <summary>The place could not be resolved to a pool to place the plan in.</summary>
    NoPoolChosen,
}
