/*
 * Small enums for cloud endpoints, home region, storage choice, GPU estimate basis and fit, start
 * refusals, training setup mode and poll attention.
 */
namespace Calletec.Core.Cloud;

public enum CloudEndpointKind
{
    Render,
    Training,
}

public enum CloudHomeRegion
{
    Europe,
    NorthAmerica,
    Unknown,
}

public enum CloudStorageChoice
{
    Volume,
    Hydrate,
}

public enum GpuEstimateBasis
{
    DerivedArithmetic,
    Measured,
}

public enum GpuFitVerdict
{
    Unreadable,
    TooSmall,
    FitsWithSwap,
    FitsComfortably,
}

/// <summary>
/// Why the cloud refused to start a job.
/// </summary>
public enum CalletecCloudStartRefusal
{
    /// <summary>
    /// Numbering starts at 1, so default(CalletecCloudStartRefusal) is 0, a value no member names.
    /// </summary>
    AccountOwesCredits = 1,
    UpdateCalletec,
}

public enum CalletecTrainingSetupMode
{
    Local,
    CloudOnly,
    Both,
}
