/*
 * Covers two routes by which a training is started again. The first builds a
 * `NewLikenessViewModel` with file-backed stores in a temporary folder. It registers that screen
 * next to stub cloud opt-in, session, starter and journal services, then resolves
 * `ICalletecCloudTrainAgain` from the app's registrations, so flipping `TrainsOnARentedGpu`
 * switches train-again to the cloud path. The second wires a passage host to a worker that refuses
 * every start. It checks that withdrawing the run ask after it was made starts no further local
 * trainings.
 */
using Avalonia.Animation.Easings;
using Calletec.Core.Cloud;
using Calletec.Core.Lifecycle;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;
using Calletec.Core.Training;
using Calletec.Runtime;
using Calletec.Worker.Client;
using DradeDor.Ceremony.Passage;
using DradeDor.Composition;
using DradeDor.Likeness;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.NewLikeness;
using DradeDor.Tests.NewLikeness;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;
using Microsoft.Extensions.DependencyInjection;

namespace DradeDor.Tests.Cloud;

/// <summary>Train again on the passage, handed by the program to the new-likeness screen when Calletec Cloud is chosen there.</summary>
public sealed class CloudTrainAgainTests
{
    /// <summary>
    /// Always opted in. `Changed` accepts and drops handlers, and `SetOptedIn` does nothing.
    /// </summary>
    private sealed class OptedIn : ICalletecCloudOptInStore
    {
        public bool IsOptedIn => true;

        public event EventHandler? Changed { add { } remove { } }

        public void SetOptedIn(bool optedIn) { }
    }

    /// <summary>
    /// Always signed in under a fixed account id. `SignOut` and the `Changed` event do nothing.
    /// </summary>
    private sealed class SignedIn : ICalletecCloudSession
    {
        public bool IsSignedIn => true;

        public string? AccountId => "acct-1";

        public event EventHandler? Changed { add { } remove { } }

        public void SignOut() { }
    }

    private sealed class DataRoot(string root) : Calletec.Infrastructure.Journal.IAppDataPaths
    {
        public string Root => root;
        public string JournalPath => Path.Combine(root, "journal");
        public string JournalDatabasePath => Path.Combine(root, "journal.db");
    }

    /// <summary>
    /// Any start succeeds as a queued job with a fixed id.
    /// </summary>
    private sealed class Starter : ICalletecCloudJobStarter
    {
        public Task<CalletecCloudJobStartResult> TryStartAsync(CalletecCloudJobStartRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(new CalletecCloudJobStartResult { JobId = "job-1", State = "queued" });
    }

    [Fact]
    public async Task Train_again_takes_the_cloud_path_once_Calletec_Cloud_is_chosen_on_the_screen()
    {
        using var root = new TempRoot();
        var paths = new DataRoot(root.Folder);
        var tiers = new JsonCalletecCloudTierSelectionStore(paths);
        // A tier is saved to the store that is handed to the screen below.
        tiers.SetTier("basic");
        var screen = new NewLikenessViewModel(new WizardProjectDraft(new Krea2Profile()),
            new JobProjectImportService(InertPhotographIntake.Instance), new FolderPreviewViewModel(), InertThumbnailLoader.Instance,
            new InlineUiDispatcher(), executionChoice: new JsonRemoteExecutionChoiceStore(paths), machineCanHostCuda: true,
            calletecOptIn: new OptedIn(), calletecTierSelection: tiers);
        var services = new ServiceCollection();
        services.AddSingleton<IUiDispatcher>(new InlineUiDispatcher());
        // The same screen instance is registered as a singleton, so train-again reads the choice
        // the test flips on it.
        services.AddSingleton(screen);
        services.AddSingleton<ICalletecCloudOptInStore>(new OptedIn());
        services.AddSingleton<ICalletecCloudSession>(new SignedIn());
        services.AddSingleton<ICalletecCloudJobStarter>(new Starter());
        services.AddSingleton<ICalletecCloudJobJournal>(new JsonCalletecCloudJobJournal(paths));
        services.AddCalletecRuntime();
        services.AddDradeDor();
        using var provider = services.BuildServiceProvider();
        // Resolved after the screen is registered so it observes that instance.
        var trainAgain = provider.GetRequiredService<ICalletecCloudTrainAgain>();

        // Trained on this computer last: train again stays local.
        Assert.False(trainAgain.IsChosen);

        // Turning on the rented GPU on the screen makes train-again choose the cloud at once.
        screen.TrainsOnARentedGpu = true;
        Assert.True(trainAgain.IsChosen);

        // The cloud's own path answers the press: here it refuses (no photographs), in its status line.
        var refusal = screen.TrainAgainRefusal;
        await trainAgain.TrainAgainAsync();
        Assert.NotNull(refusal);
        Assert.Equal(refusal, screen.CloudTrainStatus);
    }

    /// <summary>The worker here: counts the trainings handed to it and refuses each, as the age screen did on the walk.</summary>
    private sealed class RefusingWorker : IWorkerLaunchOrAttach, IJobService
    {
        /// <summary>
        /// Counts every `BeginPassageAsync` call, including the ones that fail.
        /// </summary>
        public int Begun { get; private set; }

        public Task<JobId> BeginPassageAsync(JobRequest request, CancellationToken cancellationToken) =>
            BeginPassageAsync(request, null, cancellationToken);

        /// <summary>
        /// Each start is counted and then faulted, so the host sees a failure every time.
        /// </summary>
        public Task<JobId> BeginPassageAsync(JobRequest request, IProgress<JobProgress>? shipping, CancellationToken cancellationToken)
        {
            Begun++;
            return Task.FromException<JobId>(new InvalidOperationException("Training did not start."));
        }

        /// <summary>
        /// Reports any job as not found, so there is nothing to reattach.
        /// </summary>
        public Task<ReAttachResult> ClassifyAsync(JobId job, CancellationToken cancellationToken) =>
            Task.FromResult(new ReAttachResult(ReAttachState.NotFound));

        /// <summary>
        /// Yields once and ends without reporting progress.
        /// </summary>
        public async IAsyncEnumerable<JobProgress> WatchProgress(JobId id, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await Task.Yield();
            yield break;
        }

        /// <summary>
        /// Submit and status throw, the list is empty, and cancel, pause and resume all report
        /// false.
        /// </summary>
        public JobId Submit(JobSubmission submission) => throw new NotSupportedException();
        public JobSnapshot GetStatus(JobId id) => throw new NotSupportedException();
        public IReadOnlyList<JobSnapshot> List() => [];
        public bool Cancel(JobId id) => false;
        public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(false);
        public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default) => Task.FromResult(false);
    }

    private sealed class Documents : IProjectDocumentStore
    {
        /// <summary>
        /// Returns a fixed path without writing anything.
        /// </summary>
        public string Save(IWizardProjectDraft draft, string likenessName) => "/projects/ada/likeness.json";
        public Task<string> SaveAsync(IWizardProjectDraft draft, string likenessName, CancellationToken cancellationToken) =>
            Task.FromResult(Save(draft, likenessName));
    }

    [Fact]
    public void Choosing_Calletec_Cloud_which_withdraws_the_asked_run_starts_no_training_on_this_computer()
    {
        var worker = new RefusingWorker();
        var dispatcher = new InlineUiDispatcher();
        var crown = new CrownSurfaceViewModel(new CeremonyLikeness(LikenessLifecycle.NewDraft().Attest().Lifecycle), TimeProvider.System,
            new AppMotion(true, TimeSpan.Zero, TimeSpan.Zero, new LinearEasing(), TimeSpan.Zero), sideSeed: 7);
        var host = new CeremonyPassageHostViewModel(worker, worker, dispatcher, new StatusAreaViewModel(),
            new PassageViewModel(TimeProvider.System, dispatcher: dispatcher), crown);
        // A flow with a single passage step, with `TrainRun` as its only slot.
        var flow = new MainWizardFlowViewModel([new PassageStep(host)], new JobActivityViewModel(), new StatusAreaViewModel(), [WizardSlot.TrainRun]);
        var asked = new RunAsked();
        // The auto starter is handed the `RunAsked` object that the test then drives through `Ask`
        // and `Withdraw`.
        using var starter = new PassageAutoStarter(flow, new CeremonyLikeness(LikenessLifecycle.NewDraft().Attest().Lifecycle),
            new WizardProjectDraft(new Krea2Profile()), new Documents(), runAsked: asked);
        // Asking the run sends trainings to the refusing worker; the count reached is snapshotted
        // right after.
        asked.Ask(null, null);
        var begun = worker.Begun;

        // The new wording of the cloud's agreement unticks the box, and the screen withdraws the ask.
        asked.Withdraw();

        // The ask is expected to have led to two starts, and the withdrawal to add none.
        Assert.Equal(2, begun);
        Assert.Equal(begun, worker.Begun);
    }
}
