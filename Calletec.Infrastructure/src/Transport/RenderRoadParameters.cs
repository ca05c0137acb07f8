/*
 * The road a render runs on, carried on its request: whether it runs on this computer, and why.
 * A stated road is taken as the decision; a render sent away goes without it.
 */
using System.Diagnostics.CodeAnalysis;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// Stores a render's road decision in its request's string parameters under two keys and reads it
/// back. With copies the parameters and sets both keys, replacing any earlier road; Without strips
/// both keys; TryRead succeeds only when the local key holds a boolean.
/// </summary>
public static class RenderRoadParameters
{
    public const string LocalKey = "renderRoad.local";
    public const string ReasonKey = "renderRoad.reason";

    public static bool TryRead(IReadOnlyDictionary<string, string> parameters, [NotNullWhen(true)] out RenderRoadDecision? road)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        road = null;
        // bool.TryParse ignores case, so "True" reads as local; a missing or unparseable local key
        // fails the read even when a reason is present.
        if (!parameters.TryGetValue(LocalKey, out var local) || !bool.TryParse(local, out var isLocal))
            return false;
        // A missing reason reads as an empty string.
        road = new RenderRoadDecision(isLocal, parameters.GetValueOrDefault(ReasonKey) ?? string.Empty);
        return true;
    }

    public static JobRequest With(JobRequest request, RenderRoadDecision road)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(road);
        // The copy leaves the caller's dictionary untouched.
        return request with
        {
            Parameters = new Dictionary<string, string>(request.Parameters, StringComparer.Ordinal)
            {
                [LocalKey] = road.IsLocal ? "true" : "false",
                [ReasonKey] = road.Reason,
            },
        };
    }

    public static JobRequest Without(JobRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // With neither key present the same instance comes back and no copy is made.
        if (!request.Parameters.ContainsKey(LocalKey) && !request.Parameters.ContainsKey(ReasonKey))
            return request;
        var kept = new Dictionary<string, string>(request.Parameters, StringComparer.Ordinal);
        kept.Remove(LocalKey);
        kept.Remove(ReasonKey);
        return request with { Parameters = kept };
    }
}
