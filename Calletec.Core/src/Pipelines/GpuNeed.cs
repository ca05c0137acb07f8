namespace Calletec.Core.Pipelines;

/// <summary>
/// Minimum VRAM a job kind needs to run.
/// Basis is the source that justifies the number.
/// </summary>
public sealed record GpuNeed(string JobKind, int MinimumVramMb, string Basis);
