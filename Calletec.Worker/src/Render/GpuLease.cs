/*
 * The worker's one GPU lease: a single turn that every GPU job (render, training, voice) takes in
 * order, released when the turn is disposed.
 */
namespace Calletec.Worker.Render;

public sealed class GpuLease : IGpuLease
{
    private readonly SemaphoreSlim _turn = new(1, 1);

    public async Task<IAsyncDisposable> AcquireAsync(CancellationToken cancellationToken = default)
    {
        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Turn(_turn);
    }

    private sealed class Turn(SemaphoreSlim turn) : IAsyncDisposable
    {
        private int _released;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                turn.Release();
            return ValueTask.CompletedTask;
        }
    }
}
