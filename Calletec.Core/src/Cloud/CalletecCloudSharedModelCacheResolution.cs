/*
 * Carries one answer about the shared model cache as plain values; every property is required, so
 * an initializer that omits any of them does not compile.
 */
namespace Calletec.Core.Cloud;

public sealed class CalletecCloudSharedModelCacheResolution
{
    public required string Scope { get; init; }

    public required bool Configured { get; init; }

    public required bool RequiresDesktopBaseModelDownload { get; init; }

    public required string MountPath { get; init; }

    public required bool JobWipeDeletesCache { get; init; }

    public required string Profile { get; init; }

    public required IReadOnlyList<string> Artifacts { get; init; }
}
