/*
 * Covers how a worker is identified: an exclusive lock file, a JSON advertisement written beside
 * it, and a check that a live process really is the advertised worker, by start time and
 * executable path. WorkerClient reads the advertisement back and treats unparsable text as absent.
 */
using Calletec.Worker.Client;
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Tests;

public sealed class LockIdentityTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calletec-lock-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void A_held_lock_refuses_a_second_holder_until_it_is_let_go()
    {
        var path = Path.Combine(_dir, "worker.lock");
        // The out flag is false for the first acquire and true for the second while the first is
        // still held. Once the first is disposed, the path can be taken again.
        using (var first = AppInstanceLock.TryAcquire(path, out var heldBefore))
        {
            Assert.NotNull(first);
            Assert.False(heldBefore);
            Assert.Null(AppInstanceLock.TryAcquire(path, out var held));
            Assert.True(held);
        }

        using var again = AppInstanceLock.TryAcquire(path, out _);
        Assert.NotNull(again);
    }

    [Fact]
    public void The_advertisement_beside_the_lock_reads_back_and_a_torn_one_reads_as_none()
    {
        var path = Path.Combine(_dir, "worker.lock");
        var info = new WorkerInfo { Pid = 4242, PipeName = "calletec-jobs-x", ExecutablePath = "/opt/dradedor", StartedUtc = DateTimeOffset.UnixEpoch };
        WorkerInfo.Write(path, info);
        Assert.Equal(info, WorkerClient.TryReadInfo(path));
        Assert.Contains("\"pipeName\"", File.ReadAllText(WorkerInfo.PathFor(path)));

        // Half-written JSON reads back as null rather than throwing.
        File.WriteAllText(WorkerInfo.PathFor(path), "{\"pid\": 42,");
        Assert.Null(WorkerClient.TryReadInfo(path));
    }

    [Theory]
    [InlineData(30, "/opt/dradedor", true)]
    [InlineData(-6, "/opt/dradedor", false)]
    [InlineData(120, "/opt/dradedor", false)]
    [InlineData(0, "/usr/bin/other", false)]
    [InlineData(0, null, true)]
    public void A_live_process_is_the_advertised_worker_only_by_start_time_and_path(int recordedLaterSeconds, string? livePath, bool matches)
    {
        var live = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        // Recorded start times are compared with a margin: 30 seconds later matches, while 120
        // seconds later or 6 seconds earlier does not. A different live path fails, and an unknown
        // live path (null) is not held against the match.
        var info = new WorkerInfo { Pid = 1, PipeName = "p", ExecutablePath = "/opt/dradedor", StartedUtc = live.AddSeconds(recordedLaterSeconds) };
        Assert.Equal(matches, WorkerIdentity.Matches(info, live, livePath));
    }

    [Fact]
    public void This_process_is_not_taken_for_a_worker_that_started_another_time()
    {
        var mine = WorkerInfo.ForCurrentProcess("p");
        Assert.False(WorkerClient.HasOutlivedItsWorker(mine));
        Assert.True(WorkerClient.HasOutlivedItsWorker(mine with { StartedUtc = mine.StartedUtc.AddHours(-3) }));
    }
}
