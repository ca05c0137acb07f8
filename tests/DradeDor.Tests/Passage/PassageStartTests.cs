/*
 * Runs the training step end to end against in-process fakes. Building the starter on a one-step
 * training flow saves the draft through a stub document store, asks the entitlement gate, and
 * begins the training job on a fake worker. The worker replays progress frames from a list and can
 * continue from a channel. The host follows that stream into the passage screen; on the final
 * frame it crowns the checkpoints and records a chosen version. Helpers wait on PropertyChanged
 * and on the host's exposed tasks with ten-second limits, since the watch runs asynchronously
 * after the starter is built.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Avalonia.Animation.Easings;
using Calletec.Core.Licensing;
using Calletec.Core.Lifecycle;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Worker.Client;
using DradeDor.Ceremony.Passage;
using DradeDor.Licensing;
using DradeDor.Likeness;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Wizard;

namespace DradeDor.Tests.Passage;

/// <summary>
/// Reaching the training step: the starter asks the pass, saves the draft and hands the run to
/// the worker; the host follows it on the training screen and crowns its checkpoints.
/// </summary>
public sealed class PassageStartTests
{
    /// <summary>
    /// Refuses every job and every feature as not licensed and offers no free tier.
    /// </summary>
    private sealed class RefusingGate : IEntitlementGate
    {
        public bool GivesFreeTier => false;
        public EntitlementDecision EvaluateJob(string jobKind) => EntitlementDecision.Refused(EntitlementRefusalReason.NotLicensed);
        public EntitlementDecision EvaluateFeature(string featureId) => EntitlementDecision.Refused(EntitlementRefusalReason.NotLicensed);
    }

    private sealed class Documents : IProjectDocumentStore
    {
        /// <summary>
        /// Every save returns the same project path, and the training request is later expected to
        /// carry it.
        /// </summary>
        public string Save(IWizardProjectDraft draft, string likenessName) => "/projects/ada/likeness.json";
        public Task<string> SaveAsync(IWizardProjectDraft draft, string likenessName, CancellationToken cancellationToken) =>
            Task.FromResult(Save(draft, likenessName));
    }

    /// <summary>The worker: takes the training, refuses any render, and tells how the training went.</summary>
    private sealed class Worker(IReadOnlyList<JobProgress> frames, ReAttachResult? classified = null, ChannelReader<JobProgress>? live = null)
        : IWorkerLaunchOrAttach, IJobService
    {
        /// <summary>
        /// Every request given to BeginPassageAsync, in order, including the ones that are refused.
        /// </summary>
        public List<JobRequest> Begun { get; } = [];
        /// <summary>
        /// Each pause and resume call as text, tagged with the job id it targeted.
        /// </summary>
        public List<string> Verbs { get; } = [];
        /// <summary>
        /// One id, created when the worker is built, returned for every training begin.
        /// </summary>
        public JobId Training { get; } = JobId.New();

        public Task<JobId> BeginPassageAsync(JobRequest request, CancellationToken cancellationToken) =>
            BeginPassageAsync(request, null, cancellationToken);

        /// <summary>
        /// Only the train-pipeline kind succeeds; any other kind gets a faulted task. The request
        /// is recorded either way.
        /// </summary>
        public Task<JobId> BeginPassageAsync(JobRequest request, IProgress<JobProgress>? shipping, CancellationToken cancellationToken)
        {
            Begun.Add(request);
            return request.Kind == "train-pipeline"
                ? Task.FromResult(Training)
                : Task.FromException<JobId>(new InvalidOperationException("No renders here."));
        }

        /// <summary>
        /// With no classification given, any recorded job reads as not found.
        /// </summary>
        public Task<ReAttachResult> ClassifyAsync(JobId job, CancellationToken cancellationToken) =>
            Task.FromResult(classified ?? new ReAttachResult(ReAttachState.NotFound));

        /// <summary>
        /// Hands out the fixed frames one at a time, calling Task.Yield before each so consumers
        /// receive them asynchronously. If a channel was given, it then streams that channel's
        /// frames until the writer completes or the token is cancelled.
        /// </summary>
        public async IAsyncEnumerable<JobProgress> WatchProgress(JobId id, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var frame in frames)
            {
                await Task.Yield();
                yield return frame;
            }
            if (live is not null)
            {
                await foreach (var frame in live.ReadAllAsync(cancellationToken))
                {
                    yield return frame;
                }
            }
        }

        /// <summary>
        /// Submit and GetStatus throw, List is empty and Cancel reports failure.
        /// </summary>
        public JobId Submit(JobSubmission submission) => throw new NotSupportedException();
        public JobSnapshot GetStatus(JobId id) => throw new NotSupportedException();
        public IReadOnlyList<JobSnapshot> List() => [];
        public bool Cancel(JobId id) => false;
        public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default)
        {
            Verbs.Add($"pause {id}");
            return Task.FromResult(true);
        }

        public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default)
        {
            Verbs.Add($"resume {id}");
            return Task.FromResult(true);
        }
    }

    private sealed class Versions : IChosenVersion
    {
        public List<ChosenVersionRecord> Written { get; } = [];
        /// <summary>
        /// Completes on the first Choose. RunContinuationsAsynchronously stops awaiting test code
        /// from running inline inside Choose.
        /// </summary>
        public TaskCompletionSource Chosen { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public IReadOnlyList<ChosenVersionRecord> History => Written;
        public bool HistoryIsWhole => true;
        /// <summary>
        /// The latest written record, or null before any choice.
        /// </summary>
        public ChosenVersionRecord? Current => Written.LastOrDefault();
        public event EventHandler? Changed;

        /// <summary>
        /// Keeps only the likeness name, the path, the candidates and the owner flag; the other
        /// arguments are dropped.
        /// </summary>
        public void Choose(string likenessName, string checkpointPath, string? trigger, IReadOnlyList<string> candidates,
            bool ownerPicked, IReadOnlyList<string> artifactPaths, string? descriptor, string? baseModelKey, string? modelRecipeKey)
        {
            Written.Add(new ChosenVersionRecord
            {
                LikenessName = likenessName, CheckpointPath = checkpointPath, Candidates = candidates, OwnerPicked = ownerPicked,
            });
            Changed?.Invoke(this, EventArgs.Empty);
            Chosen.TrySetResult();
        }

        public void RetryUnwritten() { }
    }

    /// <summary>
    /// Builds one passage, one crown and one host around the same worker, which serves as both the
    /// launch interface and the job service. One InlineUiDispatcher is shared by the passage and
    /// the host. The flow holds a single PassageStep in the TrainRun slot.
    /// </summary>
    private static (MainWizardFlowViewModel Flow, CeremonyPassageHostViewModel Host) TrainingFlow(
        Worker worker, IEntitlementWatch? entitlements = null, IChosenVersion? versions = null)
    {
        var dispatcher = new InlineUiDispatcher();
        var passage = new PassageViewModel(TimeProvider.System, dispatcher: dispatcher, entitlements: entitlements);
        var crown = new CrownSurfaceViewModel(
            new CeremonyLikeness(LikenessLifecycle.NewDraft().Attest().Lifecycle),
            TimeProvider.System,
            new AppMotion(true, TimeSpan.Zero, TimeSpan.Zero, new LinearEasing(), TimeSpan.Zero),
            sideSeed: 7);
        var host = new CeremonyPassageHostViewModel(
            worker, worker, dispatcher, new StatusAreaViewModel(), passage, crown, chosenVersion: versions);
        var flow = new MainWizardFlowViewModel(
            [new PassageStep(host)], new JobActivityViewModel(), new StatusAreaViewModel(), [WizardSlot.TrainRun]);
        return (flow, host);
    }

    /// <summary>Waits until <paramref name="condition"/> holds, checked now and on each change of <paramref name="source"/>.</summary>
    private static Task Until(System.ComponentModel.INotifyPropertyChanged source, Func<bool> condition)
    {
        // Subscribing before the first check means a change that lands between the two is not
        // missed. TrySetResult lets later changes pass harmlessly once the task is done.
        var met = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.PropertyChanged += (_, _) =>
        {
            if (condition()) met.TrySetResult();
        };
        if (condition()) met.TrySetResult();
        // Throws a TimeoutException after ten seconds instead of hanging the test run.
        return met.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>Waits until the host has followed the training to its end and tried the first look.</summary>
    private static async Task CrownedAsync(CeremonyPassageHostViewModel host, Versions versions)
    {
        // Waits for the chosen record first, then for the watch loop to finish.
        await versions.Chosen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await host.WatchTask!.WaitAsync(TimeSpan.FromSeconds(10));
        // The first-scene task is awaited through a continuation, so any fault or cancellation it
        // ends with does not fail the test.
        await host.FirstSceneTask!.ContinueWith(_ => { }, TaskScheduler.Default).WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void A_training_the_pass_refuses_starts_nothing_and_shows_the_pass_remedy()
    {
        var gate = new RefusingGate();
        var worker = new Worker([]);
        // The entitlement watch and the starter share the refusing gate.
        var (flow, host) = TrainingFlow(worker, new EntitlementWatch(gate));

        using var starter = new PassageAutoStarter(
            flow, new CeremonyLikeness(LikenessLifecycle.NewDraft().Attest().Lifecycle),
            new WizardProjectDraft(new Krea2Profile()), new Documents(), entitlementGate: gate);

        // The test asserts straight after building the starter, with no await, so the refusal must
        // already be in place by then.
        Assert.Empty(worker.Begun);
        Assert.True(host.Passage.IsBlocked);
        Assert.True(host.Passage.ShowsPassRemedy);
        Assert.Equal(EntitlementDecision.MessageFor(EntitlementRefusalReason.NotLicensed), host.Passage.StartFault);
    }

    [Fact]
    public async Task A_started_training_runs_on_the_worker_shows_its_progress_and_crowns_the_two_newest_checkpoints()
    {
        // Three checkpoints arrive on the final frame, and the crown is expected to take the last
        // two.
        string[] checkpoints = ["/run/ada-e1.safetensors", "/run/ada-e2.safetensors", "/run/ada-e3.safetensors"];
        // The first frame is the halfway point in epoch 1 of 3. The second frame is done at step
        // 100 with the full loss history and a log line, so the passage's final values come from
        // it.
        var worker = new Worker(
        [
            new JobProgress { Phase = "train", Step = 50, TotalSteps = 100, Epoch = 1, TotalEpochs = 3, Loss = 0.2, LossHistory = [0.3, 0.2], Percent = 50 },
            new JobProgress { Phase = "train", Step = 100, TotalSteps = 100, Epoch = 3, TotalEpochs = 3, Percent = 100, LossHistory = [0.3, 0.2, 0.1], LogLines = ["epoch 3 saved"], Checkpoints = checkpoints, Done = true },
        ]);
        var versions = new Versions();
        var (flow, host) = TrainingFlow(worker, versions: versions);

        using var starter = new PassageAutoStarter(
            flow, new CeremonyLikeness(LikenessLifecycle.NewDraft().Attest().Lifecycle),
            new WizardProjectDraft(new Krea2Profile()), new Documents());
        await CrownedAsync(host, versions);

        // Exactly one train-pipeline request is begun, and the saved project path is among its
        // parameters.
        var training = Assert.Single(worker.Begun, request => request.Kind == "train-pipeline");
        Assert.Contains("/projects/ada/likeness.json", training.Parameters.Values);
        Assert.Equal(worker.Training, host.JobId);
        Assert.Equal(100, host.Passage.CurrentStep);
        Assert.Equal(100, host.Passage.TotalSteps);
        Assert.Equal([0.3, 0.2, 0.1], host.Passage.LossHistory);
        Assert.Contains("epoch 3 saved", host.Passage.FilteredLog);
        Assert.Equal(["/run/ada-e2.safetensors", "/run/ada-e3.safetensors"], host.Crown.Candidates);
        var chosen = Assert.Single(versions.Written);
        Assert.Contains(chosen.CheckpointPath, host.Crown.Candidates);
        // With no compare by the owner, the automatic choice is one of the two candidates and is
        // not marked as owner-picked.
        Assert.False(chosen.OwnerPicked);
    }

    [Fact]
    public async Task A_recorded_run_whose_worker_does_not_answer_is_left_going_and_its_record_kept_for_the_next_visit()
    {
        // A directory of its own holds the record file, so it can be read again after the starter
        // has run.
        var dir = Directory.CreateTempSubdirectory("passage-reattach-").FullName;
        try
        {
            var records = new FilePassageRecordStore(Path.Combine(dir, "passage.json"));
            var job = JobId.New();
            records.Begin(new PassageRecord(job, Path.Combine(dir, "likeness.json"), DateTimeOffset.UnixEpoch));
            // The worker classifies the recorded job as running but not answering.
            var worker = new Worker([], new ReAttachResult(ReAttachState.Running, Why: WorkerReach.NotAnswering));
            var (flow, host) = TrainingFlow(worker);

            using var starter = new PassageAutoStarter(
                flow, new CeremonyLikeness(LikenessLifecycle.NewDraft().Attest().Lifecycle),
                new WizardProjectDraft(new Krea2Profile()), new Documents(), records);
            // Only the watch is awaited here, since this run never crowns.
            await host.WatchTask!.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Empty(worker.Begun);
            Assert.Equal(job, host.JobId);
            Assert.True(host.RunLeftGoing);
            // A fresh store still reads the job, so the record survives for a later visit.
            Assert.Equal(job, new FilePassageRecordStore(Path.Combine(dir, "passage.json")).Current?.JobId);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task The_run_header_pauses_and_resumes_the_training_on_the_worker()
    {
        // The fixed frame list is empty, so all progress comes through this channel, and the watch
        // stays open until the writer completes.
        var live = Channel.CreateUnbounded<JobProgress>();
        var worker = new Worker([], live: live.Reader);
        var (flow, host) = TrainingFlow(worker);
        using var starter = new PassageAutoStarter(
            flow, new CeremonyLikeness(LikenessLifecycle.NewDraft().Attest().Lifecycle),
            new WizardProjectDraft(new Krea2Profile()), new Documents());
        using var header = new RunHeaderViewModel(host, () => { });
        // The first live frame, step 10 of 100, tells the host the training is running.
        live.Writer.TryWrite(new JobProgress { Phase = "train", Step = 10, TotalSteps = 100, Epoch = 1, TotalEpochs = 3, Percent = 10 });
        await Until(host.Passage, () => host.Passage.CurrentStep == 10);
        // The header's commands are waited on instead of read at once, because they update through
        // property changes.
        await Until(header, () => header.Commands.Any(command => command.Kind == RunCommandKind.Pause));

        var pause = Assert.Single(header.Commands, command => command.Kind == RunCommandKind.Pause);
        pause.Command.Execute(null);
        // Awaiting the exposed pause task makes sure the worker has received the verb before the
        // test looks for Resume.
        await host.PauseVerbTask!;
        await Until(header, () => header.Commands.Any(command => command.Kind == RunCommandKind.Resume));
        var resume = Assert.Single(header.Commands, command => command.Kind == RunCommandKind.Resume);
        resume.Command.Execute(null);
        await host.ResumeVerbTask!;
        await Until(header, () => header.Commands.Any(command => command.Kind == RunCommandKind.Pause));

        // Both verbs reached the worker with the training's id, pause before resume.
        Assert.Equal([$"pause {worker.Training}", $"resume {worker.Training}"], worker.Verbs);
        // Completing the writer ends the live stream so the watch loop can finish.
        live.Writer.Complete();
    }

    [Fact]
    public async Task Keeping_the_version_the_owner_preferred_in_the_compare_records_it_as_chosen()
    {
        // A single final frame carrying two checkpoints, so both become candidates.
        var worker = new Worker(
        [
            new JobProgress
            {
                Phase = "train", Step = 100, TotalSteps = 100, Percent = 100, Done = true,
                Checkpoints = ["/run/ada-e1.safetensors", "/run/ada-e2.safetensors"],
            },
        ]);
        var versions = new Versions();
        var (flow, host) = TrainingFlow(worker, versions: versions);
        using var starter = new PassageAutoStarter(
            flow, new CeremonyLikeness(LikenessLifecycle.NewDraft().Attest().Lifecycle),
            new WizardProjectDraft(new Krea2Profile()), new Documents());
        // The automatic choice is written at crowning, before any compare.
        await CrownedAsync(host, versions);

        var crown = host.Crown;
        for (var prompt = 0; prompt < ComparePrompts.Count; prompt++)
        {
            crown.BindMatrixCell(prompt, CompareEpoch.MostRecent, $"/pictures/{prompt}-recent.png");
            crown.BindMatrixCell(prompt, CompareEpoch.Earlier, $"/pictures/{prompt}-earlier.png");
        }
        crown.ShowFirstScene("/pictures/first.png");
        crown.OpenCompareCommand.Execute(null);
        while (!crown.IsOnTally)
        {
            var row = crown.CurrentRow!;
            (row.Left.Epoch == CompareEpoch.Earlier ? crown.VoteLeftCommand : crown.VoteRightCommand).Execute(null);
        }
        crown.FinishCompareCommand.Execute(null);

        // There are two records: the automatic choice at crowning and the owner's keep after the
        // compare. The last one is what Current returns.
        Assert.Equal(2, versions.Written.Count);
        var kept = versions.Written[^1];
        // With two checkpoints, e1 is the earlier candidate. Voting for it on every pair keeps it
        // as the owner's pick, with both paths as candidates.
        Assert.Equal("/run/ada-e1.safetensors", kept.CheckpointPath);
        Assert.True(kept.OwnerPicked);
        Assert.Equal(["/run/ada-e1.safetensors", "/run/ada-e2.safetensors"], kept.Candidates);
    }
}
