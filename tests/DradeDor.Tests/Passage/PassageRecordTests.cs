/*
 * Tests the file-backed record of the run in flight inside a temporary directory that Dispose
 * deletes. One store writes a record with Begin, a second store on the same path reads it back,
 * and Clear removes it for any later store. A file that cannot be parsed is reported as unreadable
 * until SetAsideUnreadable moves it to a sibling file named passage.json.unreadable-*.
 */
using Calletec.Infrastructure.Jobs;
using DradeDor.Ceremony.Passage;

namespace DradeDor.Tests.Passage;

/// <summary>The record of the run in flight, kept across a restart so the passage can re-attach.</summary>
public sealed class PassageRecordTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("passage-record-").FullName;

    private string RecordPath => Path.Combine(_dir, "passage.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void A_begun_run_is_read_back_by_the_next_session_and_cleared_when_it_ends()
    {
        var job = JobId.New();
        var first = new FilePassageRecordStore(RecordPath);
        var changes = 0;
        // The handler sits on the first store only. The test expects one change in total across
        // Begin and the second store's Clear.
        first.Changed += (_, _) => changes++;

        first.Begin(new PassageRecord(job, "/projects/ada/likeness.json", DateTimeOffset.UnixEpoch)
        {
            RunStamp = "20260101T000000Z",
            CloudGpuProviderId = "runpod",
        });

        var next = new FilePassageRecordStore(RecordPath);
        Assert.False(next.IsUnreadable);
        Assert.Equal(job, next.Current?.JobId);
        Assert.Equal("/projects/ada/likeness.json", next.Current?.ProjectPath);
        Assert.Equal("20260101T000000Z", next.Current?.RunStamp);
        Assert.Equal("runpod", next.Current?.CloudGpuProviderId);

        next.Clear();
        Assert.Null(next.Current);
        // A fresh store on the same path also reads nothing, so Clear reached the file and not
        // just the second store's memory.
        Assert.Null(new FilePassageRecordStore(RecordPath).Current);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void An_unreadable_record_blocks_until_it_is_set_aside()
    {
        // Writes text that cannot parse as JSON.
        File.WriteAllText(RecordPath, "{ not json");

        var store = new FilePassageRecordStore(RecordPath);
        Assert.True(store.IsUnreadable);
        Assert.Null(store.Current);

        Assert.True(store.SetAsideUnreadable());
        Assert.False(store.IsUnreadable);
        Assert.False(File.Exists(RecordPath));
        Assert.Single(Directory.GetFiles(_dir, "passage.json.unreadable-*"));
        // Once the bad file is set aside, a new store on the path starts clean.
        Assert.False(new FilePassageRecordStore(RecordPath).IsUnreadable);
    }
}
