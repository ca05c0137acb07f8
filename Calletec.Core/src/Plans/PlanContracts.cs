/*
 * Plan vocabulary: the states an asset can be in, deleting and transferring an asset, and the
 * kinds of record a plan writes. It also covers why a plan stopped and each step's liveness and
 * outcome.
 */
namespace Calletec.Core.Plans;

public enum AssetResolutionState
{
    Collected,
    Found,
}

public interface IAssetCleanup
{
    Task DeleteAsync(AssetReference asset, CancellationToken cancellationToken = default);
}

public interface IAssetTransfer
{
    Task TransferAsync(AssetReference asset, CancellationToken cancellationToken = default);
}

public enum PlanRecordKind
{
    Header,
    Step,
    Outcome,
    Heartbeat,
    Finished,
}

public enum PlanStopReason
{
    Completed,
    StoppedByYou,
    Failed,
}

public enum StepLivenessState
{
    Resolved,
    Alive,
    Dead,
    NeverStarted,
}

public enum StepOutcomeState
{
    Succeeded,
    Failed,
    Cancelled,
    NotReached,
}
