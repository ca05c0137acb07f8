/*
 * Declaration order fixes the underlying values: Ready is 0, so an unset RuntimeState field reads
 * as Ready rather than Unknown, and Unknown sits after the three values the probe returns.
 */
namespace Calletec.Infrastructure.Hardware;

using Calletec.Infrastructure.Pipeline;

/// <summary>
/// Whether the pinned GPU/ML runtime is present and can run.
/// <see cref="Unknown"/> is reserved for a future probe that cannot finish in
/// time; the current concrete probe always resolves to one of the other three.
/// <see cref="PipelineJobKinds.Frames"/> does not consult this: the assessed
/// move ships no GPU components, so that kind's strand runs CPU-only
/// whatever this says.
/// </summary>
public enum RuntimeState
{
    Ready,
    Unhealthy,
    NotProvisioned,
    Unknown
}
