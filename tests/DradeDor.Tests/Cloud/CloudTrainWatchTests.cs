/*
 * Follows a cloud training that has already succeeded and is waiting for delivery.
 * `CalletecCloudTrainings` watches the journal entry through a stub poll, and the test waits for
 * its `Ending` event. The stub reads the job as succeeded with a result handle, returns one
 * checkpoint path inside the requested folder and records the completion call. The test can then
 * expect a `Finished` end and a completed job.
 */
using Calletec.Core.Cloud;
using DradeDor.Sections.NewLikeness;

namespace DradeDor.Tests.Cloud;

/// <summary>A Calletec Cloud training watched from New likeness to its end.</summary>
public sealed class CloudTrainWatchTests
{
    /// <summary>Answers a finished job awaiting delivery, hands one checkpoint, then confirms the delivery.</summary>
    private sealed class FinishedJob : ICalletecCloudJobPoll
    {
        public bool Completed { get; private set; }

        /// <summary>
        /// Every read answers succeeded and awaiting delivery, with a handle built from the id; for
        /// "job-1" it is "result-job-1".
        /// </summary>
        public Task<CalletecCloudJobStartResult?> TryReadAsync(string jobId, CancellationToken cancellationToken = default) =>
            Task.FromResult<CalletecCloudJobStartResult?>(new() { JobId = jobId, State = "succeeded", AwaitingDelivery = true, ResultHandle = "result-" + jobId });

        /// <summary>
        /// Records that the delivery was confirmed, then answers succeeded without the delivery
        /// flag.
        /// </summary>
        public Task<CalletecCloudJobStartResult?> TryCompleteAsync(string jobId, CancellationToken cancellationToken = default)
        {
            Completed = true;
            return Task.FromResult<CalletecCloudJobStartResult?>(new() { JobId = jobId, State = "succeeded" });
        }

        /// <summary>
        /// Answers a single file named after the handle inside the destination folder, without
        /// touching the disk.
        /// </summary>
        public Task<IReadOnlyList<string>?> TryDownloadResultAsync(string jobId, string resultHandle, string destinationDirectory, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<string>?>([Path.Combine(destinationDirectory, resultHandle + ".safetensors")]);

        public Task<bool> TryCancelAsync(string jobId, CancellationToken cancellationToken = default) => Task.FromResult(false);
    }

    [Fact]
    public async Task A_delivered_training_ends_as_finished_not_cancelled()
    {
        var poll = new FinishedJob();
        var trainings = new CalletecCloudTrainings(poll, () => null, TimeProvider.System, () => TimeSpan.Zero, 3, () => false);
        // `RunContinuationsAsynchronously` keeps the awaiting test code from running inline inside
        // the `Ending` handler.
        var ended = new TaskCompletionSource<CalletecCloudTrainOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        trainings.Ending += (_, e) => ended.TrySetResult(e.Outcome);

        trainings.Watch(new CalletecCloudJournalEntry("job-1", "train-pipeline", DateTimeOffset.UtcNow, Path.GetTempPath()), null, null, startedHere: true);
        // Bounded at 10 seconds so a watch that never ends fails the test instead of hanging.
        var outcome = await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(CalletecCloudTrainEnd.Finished, outcome.End);
        Assert.True(poll.Completed);
    }
}
