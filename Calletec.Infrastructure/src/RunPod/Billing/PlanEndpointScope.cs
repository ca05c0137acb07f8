/*
 * Holds the distinct, non-blank endpoint ids a rented plan owns, and answers whether a serverless
 * id is one of them. Scopes are built only through the For factories, because the constructor is
 * private. The factories drop blanks and repeats, and they return the shared None instance
 * whenever nothing is left, so every empty scope is None.
 */
using Calletec.Infrastructure.RunPod.Provision;

namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// The endpoint ids a rented plan owns; readings can be scoped to them.
/// </summary>
public sealed class PlanEndpointScope
{
    private readonly string[] _endpointIds;

    private PlanEndpointScope(string[] endpointIds)
    {
        _endpointIds = endpointIds;
    }

    /// <summary>The de-duplicated, non-empty in-plan endpoint ids.</summary>
    public IReadOnlyList<string> EndpointIds => _endpointIds;

    /// <summary>True when the plan owns no endpoint.</summary>
    public bool IsEmpty => _endpointIds.Length == 0;

    /// <summary>True when the plan owns exactly one endpoint.</summary>
    public bool IsSingle => _endpointIds.Length == 1;

    /// <summary>The scope of a recorded plan's provisioned endpoints; none fall back.</summary>
    public static PlanEndpointScope For(ProvisionedEndpoints? endpoints) =>
        endpoints is null
            ? None
            : For(endpoints.TrainingEndpointId, endpoints.RenderingEndpointId);

    /// <summary>Builds the scope from provisioned ids, blanks and repeats dropped.</summary>
    public static PlanEndpointScope For(params string?[] endpointIds)
    {
        // A null params array, as in For((string?[])null), gives None instead of throwing.
        if (endpointIds is null)
        {
            return None;
        }

        var distinct = new List<string>();
        foreach (var id in endpointIds)
        {
            // Comparison is ordinal, so ids that differ only in case both stay. For example, ("a",
            // " ", "a", "B") yields ["a", "B"] and keeps first-occurrence order.
            if (!string.IsNullOrWhiteSpace(id) && !distinct.Contains(id, StringComparer.Ordinal))
            {
                distinct.Add(id);
            }
        }

        return distinct.Count == 0 ? None : new PlanEndpointScope(distinct.ToArray());
    }

    /// <summary>True when the serverless id is one of the plan's rented endpoints.</summary>
    public bool Covers(string? serverlessId)
        => !string.IsNullOrWhiteSpace(serverlessId)
        && Array.IndexOf(_endpointIds, serverlessId) >= 0;

    /// <summary>No scope.</summary>
    public static PlanEndpointScope None { get; } = new(Array.Empty<string>());
}
