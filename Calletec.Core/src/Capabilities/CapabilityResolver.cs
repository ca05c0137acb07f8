/*
 * Finds a backend for a capability: among the backends that declare it, those whose privacy
 * posture the context allows, then those whose payload ceiling and execution timeout fit the
 * step. The first that fits is chosen; otherwise the refusal names the last filter that emptied
 * the list.
 */
namespace Calletec.Core.Capabilities;

/// <summary>What a step brings to the choice of backend.</summary>
public sealed record CapabilityContext
{
    /// <summary>Whether the step's bytes may leave the owner's machine at all.</summary>
    public bool BytesMayLeaveTheOwnersMachine { get; init; }

    public long? PayloadBytes { get; init; }

    public TimeSpan? ExpectedDuration { get; init; }
}

/// <summary>The backend chosen for a capability, or why none was.</summary>
public sealed record CapabilityResolution(IExecutionBackend? Backend, CapabilityRefusalReason Refusal)
{
    public bool IsResolved => Backend is not null;
}

/// <summary>Chooses a backend for a capability.</summary>
public sealed class CapabilityResolver
{
    private readonly IReadOnlyList<IExecutionBackend> _backends;

    public CapabilityResolver(IEnumerable<IExecutionBackend> backends)
    {
        ArgumentNullException.ThrowIfNull(backends);
        _backends = [.. backends];
    }

    public CapabilityResolution Resolve(Capability? need, CapabilityContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (need is not { } capability)
            return new(null, CapabilityRefusalReason.StepNamedNoCapability);

        var serving = _backends.Where(b => b.Declaration.Capabilities.Contains(capability)).ToList();
        if (serving.Count == 0)
            return new(null, CapabilityRefusalReason.NoBackendServesTheCapability);

        var private_ = serving.Where(b => context.BytesMayLeaveTheOwnersMachine
            || b.Declaration.Privacy == PrivacyPosture.NeverLeavesTheOwnersMachine).ToList();
        if (private_.Count == 0)
            return new(null, CapabilityRefusalReason.NoBackendMeetsThePrivacyRequirement);

        var fitting = private_.Where(b => context.PayloadBytes is not { } bytes || bytes <= b.Declaration.Limits.PayloadCeilingBytes).ToList();
        if (fitting.Count == 0)
            return new(null, CapabilityRefusalReason.PayloadExceedsEveryBackendCeiling);

        var timely = fitting.FirstOrDefault(b => context.ExpectedDuration is not { } duration
            || b.Declaration.Limits.ExecutionTimeout == Timeout.InfiniteTimeSpan
            || duration <= b.Declaration.Limits.ExecutionTimeout);
        return timely is null
            ? new(null, CapabilityRefusalReason.DurationExceedsEveryBackendTimeout)
            : new(timely, CapabilityRefusalReason.None);
    }
}
