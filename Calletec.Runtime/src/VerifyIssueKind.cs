/*
 * Kinds of mismatch that verifying an installed environment can report, from manifest and version
 * problems to missing files.
 */
namespace Calletec.Runtime;

public enum VerifyIssueKind
{
    ManifestInvalid,
    TorchCpuTrap,
    NotProvisioned,
    PythonVersionMismatch,
    MissingPackage,
    PackageVersionDrift,
    DigestDrift,
    MissingHostScript,
    MissingTrainerDirectory,
    ExcludedPackagePresent
}
