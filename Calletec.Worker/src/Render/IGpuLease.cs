/*
 * Acquires a lease that is returned as an IAsyncDisposable, for use with await using.
 */
namespace Calletec.Worker.Render;

public interface IGpuLease
{
    Task<IAsyncDisposable> AcquireAsync(CancellationToken cancellationToken = default);
}
