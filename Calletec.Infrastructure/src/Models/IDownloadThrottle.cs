namespace Calletec.Infrastructure.Models;

/// <summary>
/// The speed limit <see cref="FileTransfer.DownloadAsync"/> reads between reads.
///
/// <b>The contract</b>: the value is read live, once per block, with no
/// caching — a slider move takes effect on the very next read of the loop rather than
/// waiting on a restart of the transfer.
/// </summary>
public interface IDownloadThrottle
{
    /// <summary>
    /// The share of <see cref="RenderEnvironment.MaxDownloadRateBytesPerSecond"/> the owner has
    /// kept free for their own browsing.
    /// </summary>
    int Percent { get; set; }

    /// <summary>
    /// Waits out one block's allowance before the transfer is allowed to read the next.
    /// </summary>
    Task ThrottleAsync(int bytes, CancellationToken cancellationToken);
}
