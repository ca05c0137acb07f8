using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.RunPod;
using Calletec.Core.Training;
using Calletec.Runtime;
using DradeDor.Ceremony.Passage;
using DradeDor.Composition;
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
    private sealed class OptedIn : ICalletecCloudOptInStore
    {
        public bool IsOptedIn => true;

        public event EventHandler? Changed { add { } remove { } }

        public void SetOptedIn(bool optedIn) { }
    }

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
        tiers.SetTier("basic");
        var screen = new NewLikenessViewModel(new WizardProjectDraft(new Krea2Profile()),
            new JobProjectImportService(InertPhotographIntake.Instance), new FolderPreviewViewModel(), InertThumbnailLoader.Instance,
            new InlineUiDispatcher(), executionChoice: new JsonRemoteExecutionChoiceStore(paths), machineCanHostCuda: true,
            calletecOptIn: new OptedIn(), calletecTierSelection: tiers);
        var services = new ServiceCollection();
        services.AddSingleton<IUiDispatcher>(new InlineUiDispatcher());
        services.AddSingleton(screen);
        services.AddSingleton<ICalletecCloudOptInStore>(new OptedIn());
        services.AddSingleton<ICalletecCloudSession>(new SignedIn());
        services.AddSingleton<ICalletecCloudJobStarter>(new Starter());
        services.AddSingleton<ICalletecCloudJobJournal>(new JsonCalletecCloudJobJournal(paths));
        services.AddCalletecRuntime();
        services.AddDradeDor();
        using var provider = services.BuildServiceProvider();
        var trainAgain = provider.GetRequiredService<ICalletecCloudTrainAgain>();

        // Trained on this computer last: train again stays local.
        Assert.False(trainAgain.IsChosen);

        screen.TrainsOnARentedGpu = true;
        Assert.True(trainAgain.IsChosen);

        // The cloud's own path answers the press: here it refuses (no photographs), in its status line.
        var refusal = screen.TrainAgainRefusal;
        await trainAgain.TrainAgainAsync();
        Assert.NotNull(refusal);
        Assert.Equal(refusal, screen.CloudTrainStatus);
    }
}
