/*
 * Turns a status that can only be polled into a progress stream: it polls at the interval the
 * remote poll policy gives for the watch's attention and running time, each poll taking a slot
 * from the shared pacer, yields each progress that differs from the last, and ends after the
 * first progress that says the job ended (or when the job is unknown).
 */
using System.Runtime.CompilerServices;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Transport;

public sealed class PolledProgressWatcher
{
    private readonly IPollableJobStatus _status;
    private readonly PollPacer _pacer;
    private readonly TimeProvider _clock;

    public PolledProgressWatcher(IPollableJobStatus status, PollPacer pacer, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(pacer);
        _status = status;
        _pacer = pacer;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Done, cancelled or failed.</summary>
    public static bool IsTerminal(JobProgress progress)
        => progress.Done || progress.Cancelled || progress.Error is not null;

    public async IAsyncEnumerable<JobProgress> WatchAsync(
        JobId id,
        PollAttention attention,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var started = _clock.GetUtcNow();
        JobProgress? last = null;
        while (true)
        {
            var wait = _pacer.Reserve();
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, _clock, cancellationToken).ConfigureAwait(false);
            }

            JobProgress? progress = await _status.PollAsync(id, cancellationToken).ConfigureAwait(false);
            if (progress is null)
            {
                yield break;
            }

            if (!Equals(progress, last))
            {
                last = progress;
                yield return progress;
            }

            if (IsTerminal(progress))
            {
                yield break;
            }

            var interval = RemotePollPolicy.IntervalFor(attention, _clock.GetUtcNow() - started, 1);
            await Task.Delay(interval, _clock, cancellationToken).ConfigureAwait(false);
        }
    }
}
