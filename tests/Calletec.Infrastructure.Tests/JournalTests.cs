/*
 * Checks the job journals and the cloud job record against real files under a per-test temporary
 * folder. LifeOf supplies a five-entry job life ending in a chosen state. The tests append it to
 * the SQLite and JSON lines journals and read back history and folded state. They also check which
 * volumes unfinished runs still own, convert a JSON lines file into the database, and record cloud
 * jobs while the record file cannot be replaced.
 */
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Tests;

public sealed class JournalTests : IDisposable
{
    /// <summary>
    /// A GUID-named folder per test instance keeps tests from sharing journal files, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "calletec-journal-" + Guid.NewGuid().ToString("N"));

    private static readonly DateTimeOffset T0 = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    public void Dispose()
    {
        try
        {
            // An IOException during cleanup is swallowed so it does not fail the test.
            Directory.Delete(_root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Submitted, Queued, Running, one 50% progress on step 1 of 2, then the end state; only a
    /// Failed end carries an error text.
    /// </summary>
    private static IEnumerable<JobJournalEntry> LifeOf(JobId id, JobState end) =>
    [
        JobJournalEntry.Submitted(id, "analyze", new Dictionary<string, string> { ["photo"] = "a.jpg" }, T0),
        JobJournalEntry.StateChanged(id, JobState.Queued, T0),
        JobJournalEntry.StateChanged(id, JobState.Running, T0.AddSeconds(1)),
        JobJournalEntry.Progressed(id, new JobProgress { Phase = "analyze", Percent = 50, Step = 1, TotalSteps = 2 }, T0.AddSeconds(2)),
        JobJournalEntry.StateChanged(id, end, T0.AddSeconds(3), end == JobState.Failed ? "no face found" : null),
    ];

    [Fact]
    public void The_sqlite_journal_keeps_a_jobs_history_and_folds_it_into_its_state()
    {
        var id = JobId.New();
        using var journal = new SqliteJobJournal(Path.Combine(_root, "journal.db"), SqliteDurability.Normal);
        foreach (var entry in LifeOf(id, JobState.Failed))
        {
            Assert.True(journal.Append(entry));
        }

        var history = journal.HistoryOf(id);
        Assert.False(history.Unreadable);
        Assert.Equal(5, history.Value.Count);
        Assert.Equal("a.jpg", history.Value[0].Parameters!["photo"]);

        // Folding takes the kind from the submission and the state from the last change. The error
        // comes from that change and the percent from the progress entry, both surfacing on
        // LastProgress.
        var state = journal.StateOf(id).Value;
        Assert.Equal("analyze", state.Kind);
        Assert.Equal(JobState.Failed, state.State);
        Assert.Equal("no face found", state.LastProgress?.Error);
        Assert.Equal(50, state.LastProgress?.Percent);
        // An id never appended gives an empty history.
        Assert.Empty(journal.HistoryOf(JobId.New()).Value);
    }

    [Fact]
    public void A_job_run_again_after_it_ended_owns_its_new_volume()
    {
        var id = JobId.New();
        using var journal = new SqliteJobJournal(Path.Combine(_root, "journal.db"), SqliteDurability.Normal);
        journal.Append(JobJournalEntry.Submitted(id, "train", new Dictionary<string, string> { [RentedRunStore.VolumeKey] = "vol-a" }, T0));
        journal.Append(JobJournalEntry.StateChanged(id, JobState.Succeeded, T0.AddSeconds(1)));
        journal.Append(JobJournalEntry.Submitted(id, "train", new Dictionary<string, string> { [RentedRunStore.VolumeKey] = "vol-b" }, T0.AddSeconds(2)));

        // vol-a belongs to a run that ended Succeeded, while the later submission of the same id
        // is unfinished, so only vol-b is reported.
        Assert.Equal(["vol-b"], journal.StoresOwnedByUnfinishedRuns().Value);
    }

    [Fact]
    public void A_json_lines_journal_is_converted_into_the_database_and_retired()
    {
        var paths = new AppDataPaths(_root);
        var kept = JobId.New();
        var damaged = JobId.New();
        Directory.CreateDirectory(Path.GetDirectoryName(paths.JournalPath)!);
        var lines = LifeOf(kept, JobState.Succeeded).Select(InfrastructureJson.SerializeOptions).ToList();
        // The truncated line lands before the Running entry. Conversion skips it, so the kept job
        // still shows the other five entries.
        lines.Insert(2, "{ this line was cut off");
        // A job with only its submission must still convert and keep its kind.
        lines.Add(InfrastructureJson.SerializeOptions(JobJournalEntry.Submitted(damaged, "prep", null, T0)));
        File.WriteAllLines(paths.JournalPath, lines);

        JournalConversion.Ensure(paths);

        Assert.False(File.Exists(paths.JournalPath));
        Assert.False(File.Exists(paths.JournalPath + JournalConversion.ConvertedSuffix));
        using var journal = new SqliteJobJournal(paths.JournalDatabasePath, SqliteDurability.Normal);
        Assert.Equal(JobState.Succeeded, journal.StateOf(kept).Value.State);
        Assert.Equal(5, journal.HistoryOf(kept).Value.Count);
        Assert.Equal("prep", journal.StateOf(damaged).Value.Kind);
    }

    [Fact]
    public void Lines_written_by_the_json_lines_journal_replay_in_order()
    {
        var id = JobId.New();
        var journal = new JsonLinesJobJournal(new AppDataPaths(_root));
        foreach (var entry in LifeOf(id, JobState.Cancelled))
        {
            Assert.True(journal.Append(entry));
        }

        Assert.Equal(JobState.Cancelled, journal.StateOf(id).Value.State);
        Assert.Equal(
            [JobJournalEntryKind.Submitted, JobJournalEntryKind.StateChanged, JobJournalEntryKind.StateChanged, JobJournalEntryKind.Progress, JobJournalEntryKind.StateChanged],
            journal.HistoryOf(id).Value.Select(entry => entry.Kind));
    }

    [Fact]
    public void A_cloud_job_recorded_when_its_record_cannot_be_replaced_is_kept_when_another_process_writes_the_record()
    {
        var paths = new AppDataPaths(_root);
        var record = Path.Combine(paths.Root, "settings", JsonCalletecCloudJobJournal.FileName);
        // A folder standing where the record goes reads as no record yet, but no replace can land on it.
        Directory.CreateDirectory(record);
        var journal = new JsonCalletecCloudJobJournal(paths);
        // The first instance records job-a while the folder blocks any write of the record.
        journal.Record(new CalletecCloudJournalEntry("job-a", CalletecCloudJobJournalKinds.Render, DateTimeOffset.UtcNow));
        Directory.Delete(record);

        // A second instance, with the folder gone, writes job-b to the record.
        new JsonCalletecCloudJobJournal(paths).Record(new CalletecCloudJournalEntry("job-b", CalletecCloudJobJournalKinds.Render, DateTimeOffset.UtcNow));

        // Both the first instance and a fresh reader list both jobs, so job-a survives another
        // process writing the record. Order makes the check independent of storage order.
        Assert.Equal(["job-a", "job-b"], journal.InFlight.Select(e => e.JobId).Order());
        Assert.Equal(["job-a", "job-b"], new JsonCalletecCloudJobJournal(paths).InFlight.Select(e => e.JobId).Order());
    }
}
