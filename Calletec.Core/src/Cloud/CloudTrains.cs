/*
 * Lists the cloud training lanes and an interface that prices a lane for a step count. Both the
 * step count and the quote are nullable.
 */
namespace Calletec.Core.Cloud;

/// <summary>
/// The training lanes a cloud trainer offers.
/// </summary>
public enum CalletecCloudTrainLane
{
    Standard,
    Fast,
}

/// <summary>
/// Reads what a training lane would cost for a given number of steps.
/// </summary>
public interface ICalletecCloudTrainLaneQuoter
{
    Task<CalletecCloudTrainLaneQuote?> TryReadAsync(
        int? steps, CancellationToken cancellationToken = default);
}
