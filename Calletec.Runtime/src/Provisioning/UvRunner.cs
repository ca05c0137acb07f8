/*
 * Classifies provisioning: whether a plan provisions, repairs or resumes, what a uv failure is
 * attributed to, and which step a uv run serves.
 */
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace Calletec.Runtime.Provisioning;

public enum PlanKind
{
    Provision,
    Repair,
    Resume
}

public enum UvFailureCause
{
    Unknown,
    StorageFull,
    ToolStopped,
    ToolNotStarted,
    InstallNotPrepared,
    Network,
    PlatformArtefactMissing,
    StorageUnwritable
}

public enum UvStepPurpose
{
    PythonInstall,
    CreateVenv,
    InstallTorch,
    InstallPackages,
    RecordDigest,
    ConfirmRecordedEnv,
    PlaceTrainerSource
}
