namespace Calletec.Infrastructure.Jobs;

/// <summary>
/// A job's pause barrier: held while the owner has the job paused, released on resume, cancel
/// or completion. Work that can stop between steps waits on it.
/// </summary>
public sealed class JobPause
{
    private readonly Lock _gate = new();
    private TaskCompletionSource _released = CompletedSource();

    public void Hold()
    {
        using (_gate.EnterScope())
        {
            if (_released.Task.IsCompleted)
            {
                _released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }

    public void Release()
    {
        using (_gate.EnterScope())
        {
            _released.TrySetResult();
        }
    }

    /// <summary>Completes at once when not held, otherwise when released.</summary>
    public Task WaitAsync(CancellationToken cancellationToken = default)
    {
        Task released;
        using (_gate.EnterScope())
        {
            released = _released.Task;
        }

        return released.WaitAsync(cancellationToken);
    }

    private static TaskCompletionSource CompletedSource()
    {
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }
}
