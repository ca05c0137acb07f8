/*
 * Problems a manifest check can report, from torch index and pinning rules to lock-file state and
 * per-platform skip consistency.
 */
namespace Calletec.Runtime.Manifest;

public enum ManifestValidationIssueKind
{
    TorchIndexMissing,
    TorchCpuIndex,
    TorchCpuFallback,
    UnpinnedGitPackage,
    EmptyComponent,
    ExcludedPackagePinned,

    LockMissing,
    LockStale,
    DirectPackageIncomplete,
    PlatformSkipWithoutReplacement,
    PlatformSkipOnShippedPlatform,
    PlatformSkipUnplannable,
    PlatformReplacementNotLocked,
}
