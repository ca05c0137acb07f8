/*
 * Holds two separate pairs of values: the remembered choice of where remote execution happens, and
 * where a single run actually executes.
 */
namespace Calletec.Core.Cloud;

/// <summary>
/// The saved answer to where remote execution happens.
/// </summary>
public enum RemoteExecutionChoice
{
    OnThisMachine,
    OnARentedGpu,
}

/// <summary>
/// Where a run executes.
/// </summary>
public enum CalletecCloudExecutionPlace
{
    Local,
    Cloud,
}
