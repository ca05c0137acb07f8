/*
 * Where the endpoint plan comes from. The environment source reads the worker image, the pools
 * for each role and the registry credential from CALLETEC_RUNPOD_IMAGE,
 * CALLETEC_RUNPOD_TRAINING_POOLS / CALLETEC_RUNPOD_RENDERING_POOLS (comma-separated) and
 * CALLETEC_RUNPOD_REGISTRY. The stamped source puts the pool of the card the user chose first in
 * both lists, so the endpoint asks for that card before any other.
 */
namespace Calletec.Infrastructure.RunPod.Provision;

public sealed class EnvironmentEndpointProvisionPlanSource : IEndpointProvisionPlanSource
{
    public const string ImageVariable = "CALLETEC_RUNPOD_IMAGE";
    public const string TrainingPoolsVariable = "CALLETEC_RUNPOD_TRAINING_POOLS";
    public const string RenderingPoolsVariable = "CALLETEC_RUNPOD_RENDERING_POOLS";
    public const string RegistryVariable = "CALLETEC_RUNPOD_REGISTRY";

    public EndpointProvisionPlan? Read() =>
        Absence() == EndpointProvisionPlanAbsence.None
            ? new EndpointProvisionPlan(
                System.Environment.GetEnvironmentVariable(ImageVariable)!.Trim(),
                Pools(TrainingPoolsVariable),
                Pools(RenderingPoolsVariable),
                System.Environment.GetEnvironmentVariable(RegistryVariable) is { Length: > 0 } registry ? registry.Trim() : null)
            : null;

    public EndpointProvisionPlanAbsence Absence()
    {
        if (string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable(ImageVariable)))
            return EndpointProvisionPlanAbsence.NoImage;
        return Pools(TrainingPoolsVariable).Count == 0 && Pools(RenderingPoolsVariable).Count == 0
            ? EndpointProvisionPlanAbsence.NoPoolChosen
            : EndpointProvisionPlanAbsence.None;
    }

    private static IReadOnlyList<string> Pools(string variable) =>
        (System.Environment.GetEnvironmentVariable(variable) ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

public sealed class StampedEndpointProvisionPlanSource : IEndpointProvisionPlanSource
{
    private readonly IEndpointProvisionPlanSource _inner;
    private readonly IRentedGpuChoiceStore _choice;

    public StampedEndpointProvisionPlanSource(IEndpointProvisionPlanSource inner, IRentedGpuChoiceStore choice)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(choice);
        _inner = inner;
        _choice = choice;
    }

    public EndpointProvisionPlan? Read()
    {
        var chosen = _choice.Choice;
        if (_inner.Read() is not { } plan)
        {
            // An image with no pools named still has a plan once the user has chosen a card.
            return chosen is not null && _inner.Absence() == EndpointProvisionPlanAbsence.NoPoolChosen
                && System.Environment.GetEnvironmentVariable(EnvironmentEndpointProvisionPlanSource.ImageVariable) is { Length: > 0 } image
                ? new EndpointProvisionPlan(image.Trim(), [chosen.Pool], [chosen.Pool])
                : null;
        }

        return chosen is null
            ? plan
            : plan with { TrainingPools = First(chosen.Pool, plan.TrainingPools), RenderingPools = First(chosen.Pool, plan.RenderingPools) };
    }

    public EndpointProvisionPlanAbsence Absence()
    {
        var absence = _inner.Absence();
        return absence == EndpointProvisionPlanAbsence.NoPoolChosen && _choice.Choice is not null
            ? EndpointProvisionPlanAbsence.None
            : absence;
    }

    private static IReadOnlyList<string> First(string pool, IReadOnlyList<string> pools) =>
        [pool, .. pools.Where(p => !string.Equals(p, pool, StringComparison.OrdinalIgnoreCase))];
}
