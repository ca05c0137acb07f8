/*
 * Drives WorkerLaunchOrAttach against workers hosted inside the test process, so a job request can
 * pass through the entitlement gate, the lock file and the pipe without spawning a child. Each
 * passage gets three parts. An options source derives the pipe name from one lock path in a fresh
 * temp folder. An InProcessLauncher counts launches and starts a WorkerHost over the shared
 * RecordingJobApi. A gate refuses gated kinds. Started hosts are kept in a list and disposed
 * before the folder is deleted.
 */
using Calletec.Core.Licensing;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Transport;
using Calletec.Worker.Client;
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Tests;

public sealed class LaunchOrAttachTests : IAsyncDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calletec-attach-").FullName;
    /// <summary>
    /// Every in-process host serves this one API, so Submitted shows the jobs from all passages in
    /// the order they were submitted.
    /// </summary>
    private readonly RecordingJobApi _api = new();
    private readonly List<WorkerHost> _hosts = [];

    public async ValueTask DisposeAsync()
    {
        // Hosts go first so the lock files they hold inside the folder are released before the
        // recursive delete.
        foreach (var host in _hosts)
            await host.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    private sealed class Options(string lockPath) : IWorkerHostOptionsSource
    {
        /// <summary>
        /// The pipe name is derived from the lock path, so a launched worker and an attaching
        /// client meet on the same pipe.
        /// </summary>
        public WorkerHostOptions Reach() => new() { LockPath = lockPath, PipeName = JobRpc.PipeNameFor(lockPath) };

        public Task<WorkerHostOptions> ForNewWorkAsync(CancellationToken cancellationToken) => Task.FromResult(Reach());
    }

    /// <summary>Launches a worker in this process: the host the real launch would start.</summary>
    private sealed class InProcessLauncher(LaunchOrAttachTests test) : IWorkerLauncher
    {
        public int Launches { get; private set; }

        public Task LaunchAsync(string pipeName, string lockPath, CancellationToken cancellationToken = default)
        {
            // The count lets a test tell a launch from an attach. The host joins the test's list
            // so that DisposeAsync stops it.
            Launches++;
            test._hosts.Add(WorkerHost.TryStart(() => test._api, new WorkerHostOptions { PipeName = pipeName, LockPath = lockPath }, new SwitchWorkload())!);
            return Task.CompletedTask;
        }
    }

    // As the real gate answers with no licence: ungated kinds pass, gated ones are refused.
    private sealed class UnlicensedGate : IEntitlementGate
    {
        public bool GivesFreeTier => false;

        /// <summary>
        /// For example, "analyze" and "prep" pass while "train-pipeline" is refused, and the tests
        /// below rely on that split.
        /// </summary>
        public EntitlementDecision EvaluateJob(string jobKind) =>
            EntitlementPolicy.IsGated(jobKind) ? EntitlementDecision.Refused(EntitlementRefusalReason.NotLicensed) : EntitlementDecision.Allowed();

        public EntitlementDecision EvaluateFeature(string featureId) => EntitlementDecision.Refused(EntitlementRefusalReason.NotLicensed);
    }

    private string LockPath => Path.Combine(_dir, "worker.lock");

    [Fact]
    public async Task The_first_job_launches_a_worker_and_the_next_attaches_to_it()
    {
        var launcher = new InProcessLauncher(this);
        var passage = new WorkerLaunchOrAttach(new Options(LockPath), launcher, new InMemoryJobJournal(), new UnlicensedGate(),
            TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(500));

        // The first call finds no worker and launches one. The second finds that worker advertised
        // and attaches to it, so Launches stays at 1.
        await passage.BeginPassageAsync(new JobRequest("analyze"), CancellationToken.None);
        await passage.BeginPassageAsync(new JobRequest("prep"), CancellationToken.None);

        Assert.Equal(1, launcher.Launches);
        Assert.Equal(["analyze", "prep"], _api.Submitted.Select(r => r.Kind));
    }

    [Fact]
    public async Task A_job_the_licence_does_not_cover_is_refused_before_any_worker_starts()
    {
        var launcher = new InProcessLauncher(this);
        var passage = new WorkerLaunchOrAttach(new Options(LockPath), launcher, new InMemoryJobJournal(), new UnlicensedGate(),
            TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(500));

        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => passage.BeginPassageAsync(new JobRequest("train-pipeline"), CancellationToken.None));
        Assert.Equal(EntitlementDecision.MessageFor(EntitlementRefusalReason.NotLicensed), e.Message);
        // Zero launches shows that the gate is consulted before any worker is started.
        Assert.Equal(0, launcher.Launches);
    }

    [Fact]
    public async Task A_lock_advertised_by_a_live_process_that_does_not_answer_is_refused_rather_than_launched_over()
    {
        // The advertisement names this live test process but a pipe that nothing serves. The
        // passage must fail rather than start a worker over that lock.
        WorkerInfo.Write(LockPath, WorkerInfo.ForCurrentProcess("calletec-jobs-nobody"));
        var launcher = new InProcessLauncher(this);
        var passage = new WorkerLaunchOrAttach(new Options(LockPath), launcher, new InMemoryJobJournal(), new UnlicensedGate(),
            TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAsync<WorkerNotServingException>(() => passage.BeginPassageAsync(new JobRequest("prep"), CancellationToken.None));
        Assert.Equal(0, launcher.Launches);
    }

    [Fact]
    public async Task A_known_job_with_no_worker_is_classed_from_the_journal()
    {
        var finished = JobId.New();
        var lost = JobId.New();
        var at = DateTimeOffset.UnixEpoch;
        var journal = new InMemoryJobJournal([
            JobJournalEntry.Submitted(finished, "train-pipeline", null, at),
            JobJournalEntry.StateChanged(finished, JobState.Succeeded, at.AddHours(2)),
            JobJournalEntry.Submitted(lost, "train-pipeline", null, at),
            JobJournalEntry.StateChanged(lost, JobState.Running, at.AddMinutes(1)),
        ]);
        var passage = new WorkerLaunchOrAttach(new Options(LockPath), new InProcessLauncher(this), journal, new UnlicensedGate(),
            TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(200));

        // With no worker running, the class comes from the journal. A Succeeded entry gives
        // Finished with its last event time, a Running entry gives Missing, and an id the journal
        // has never seen gives NotFound.
        var done = await passage.ClassifyAsync(finished, CancellationToken.None);
        Assert.Equal(ReAttachState.Finished, done.State);
        Assert.Equal(at.AddHours(2), done.FromJournal?.LastEventUtc);
        Assert.Equal(ReAttachState.Missing, (await passage.ClassifyAsync(lost, CancellationToken.None)).State);
        Assert.Equal(ReAttachState.NotFound, (await passage.ClassifyAsync(JobId.New(), CancellationToken.None)).State);
    }
}
