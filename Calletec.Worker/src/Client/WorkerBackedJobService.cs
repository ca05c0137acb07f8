/*
 * The app's keyed "worker" job service: every call goes over the pipe to the worker of the
 * current lock, connecting afresh each time, so a worker that was replaced is found again. Work
 * is sent as its kind and parameters; the worker runs the runner registered for the kind. With no
 * worker answering, reads come back empty and commands fail with the unreachable sentence.
 */
using System.Runtime.CompilerServices;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Worker.Client;

public sealed class WorkerBackedJobService : IJobService
{
    private readonly Func<string> _lockPath;
    private readonly TimeSpan _connectTimeout;

    public WorkerBackedJobService(Func<string> lockPath, TimeSpan connectTimeout)
    {
        ArgumentNullException.ThrowIfNull(lockPath);
        _lockPath = lockPath;
        _connectTimeout = connectTimeout;
    }

    public JobId Submit(JobSubmission submission)
    {
        ArgumentNullException.ThrowIfNull(submission);
        var request = new JobRequest(submission.Kind) { Parameters = submission.Parameters };
        return WithWorkerAsync(client => client.Api.SubmitAsync(request), required: true)
            .GetAwaiter().GetResult();
    }

    public JobSnapshot GetStatus(JobId id)
        => WithWorkerAsync(client => client.Api.GetStatusAsync(id), required: false).GetAwaiter().GetResult();

    public IReadOnlyList<JobSnapshot> List()
        => WithWorkerAsync(client => client.Api.ListAsync(), required: false).GetAwaiter().GetResult() ?? [];

    public async IAsyncEnumerable<JobProgress> WatchProgress(
        JobId id,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var client = await WorkerClient.TryConnectAsync(_lockPath(), _connectTimeout, cancellationToken).ConfigureAwait(false);
        if (client is null)
            yield break;
        await using (client.ConfigureAwait(false))
        {
            await foreach (var progress in client.Api.WatchProgressAsync(id, cancellationToken).WithCancellation(cancellationToken).ConfigureAwait(false))
                yield return progress;
        }
    }

    public bool Cancel(JobId id)
        => WithWorkerAsync(client => client.Api.CancelAsync(id), required: false).GetAwaiter().GetResult();

    public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default)
        => WithWorkerAsync(client => client.Api.PauseAsync(id, cancellationToken), required: false, cancellationToken);

    public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default)
        => WithWorkerAsync(client => client.Api.ResumeAsync(id, cancellationToken), required: false, cancellationToken);

    private async Task<T> WithWorkerAsync<T>(
        Func<NamedPipeJobClient, Task<T>> call,
        bool required,
        CancellationToken cancellationToken = default)
    {
        var lockPath = _lockPath();
        var client = await WorkerClient.TryConnectAsync(lockPath, _connectTimeout, cancellationToken).ConfigureAwait(false);
        if (client is null)
        {
            if (required)
                throw new WorkerUnreachableException(Hosting.WorkerInfo.TryRead(lockPath)?.PipeName ?? lockPath, _connectTimeout);
            return default!;
        }

        await using (client.ConfigureAwait(false))
            return await call(client).ConfigureAwait(false);
    }
}
