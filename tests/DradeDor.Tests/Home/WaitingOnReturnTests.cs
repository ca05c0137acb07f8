/*
 * Checks what WaitingOnReturnReader.Current shows on Home in two cases. The first is photographs
 * waiting in a draft until a version is chosen. The second is a training run that finished while
 * the person was away. Each test writes its journals and records under its own temporary folder,
 * and InlineUiDispatcher makes Changed and Current update before the next line runs. The second
 * test feeds results through RunsClassified and expects a notice only for a successful run whose
 * job id matches a begun passage record.
 */
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Worker.Client;
using DradeDor.Ceremony.Passage;
using DradeDor.Likeness;
using DradeDor.Sections.Home;
using DradeDor.Wizard;

namespace DradeDor.Tests.Home;

/// <summary>Home's waiting row: photographs left in New likeness, and a run that finished while away.</summary>
public sealed class WaitingOnReturnTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, deleted with its contents in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("waiting-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static DraftImage Photograph(string path)
    {
        var reading = new ImageAnalysis
        {
            Path = path, Ok = true, Width = 2000, Height = 3000, ShortSide = 2000, Format = "JPEG", Sharpness = 60,
            FaceCount = 1, FaceW = 120, FaceH = 120, FaceX = 900, FaceY = 600, FaceDirection = "front",
        };
        return new DraftImage(reading, ImageEvaluator.Evaluate(reading, SubjectClass.Person, 1024));
    }

    /// <summary>
    /// A re-attached train-pipeline snapshot with the given state and completion time.
    /// </summary>
    private static ReAttachResult Finished(JobId job, JobState state, DateTimeOffset at) =>
        new(ReAttachState.Attached, new JobSnapshot { Id = job, Kind = "train-pipeline", State = state, CompletedUtc = at });

    [Fact]
    public void Photographs_left_in_new_likeness_wait_until_a_version_is_chosen()
    {
        var draft = new WizardProjectDraft(new Krea2Profile());
        // Three photographs are loaded with no version chosen yet, so the reader reports all three
        // as waiting.
        draft.LoadImages([Photograph("/p/1.jpg"), Photograph("/p/2.jpg"), Photograph("/p/3.jpg")]);
        var versions = new ChosenVersion(new JsonLinesChosenVersionJournal(Path.Combine(_root, "versions.jsonl")));
        using var reader = new WaitingOnReturnReader(new InlineUiDispatcher(), draft, versions, new FilePassageRecordStore(new AppDataPaths(_root)));

        var waiting = Assert.IsType<PhotographsWaiting>(reader.Current);
        Assert.Equal(3, waiting.Count);

        var changed = 0;
        reader.Changed += (_, _) => changed++;
        // Choosing any version clears the waiting row and raises Changed exactly once.
        versions.Choose("Mara", "/runs/mara/final.safetensors", "mara", [], true, [], null, null, null);

        Assert.Null(reader.Current);
        Assert.Equal(1, changed);
    }

    [Fact]
    public void A_run_that_finished_away_is_told_only_for_the_record_that_names_it()
    {
        var paths = new AppDataPaths(_root);
        var identities = new FileLikenessIdentityStore(paths, TimeProvider.System);
        identities.StartNew("Mara");
        var records = new FilePassageRecordStore(paths);
        var ours = JobId.New();
        records.Begin(new PassageRecord(ours, "/projects/mara", DateTimeOffset.UtcNow));
        // raiseOn runs each raise at once, so Tell reaches the reader before the next assertion.
        var classified = new RunsClassified(raiseOn: raise => raise());
        using var reader = new WaitingOnReturnReader(new InlineUiDispatcher(), new WizardProjectDraft(new Krea2Profile()),
            records: records, identity: identities, classified: classified);
        var at = new DateTimeOffset(2026, 6, 1, 14, 32, 0, TimeSpan.Zero);

        // A job that no passage record names is ignored.
        classified.Tell(JobId.New(), Finished(JobId.New(), JobState.Succeeded, at));
        Assert.Null(reader.Current);

        // The matching job that ended Failed gives no notice either.
        classified.Tell(ours, Finished(ours, JobState.Failed, at));
        Assert.Null(reader.Current);

        classified.Tell(ours, Finished(ours, JobState.Succeeded, at));
        // The notice takes the name from the identity store and the time from the snapshot's
        // completion.
        Assert.Equal(new TrainingFinishedWhileAway("Mara", at, FirstPictureReady: false), reader.Current);
    }
}
