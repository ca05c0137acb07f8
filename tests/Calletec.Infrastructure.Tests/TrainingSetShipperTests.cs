/*
 * Ships a project's training set through a folder-backed asset transport and reads the result
 * back. The first test builds three photographs with one excluded, ships the project, and checks
 * the tar's entries, its stored length, the emptied staging folder and its removal. The second
 * checks that writing a chunk at an offset shorter than the file cuts the file there.
 */
using System.Formats.Tar;
using Calletec.Core.Evaluation;
using Calletec.Core.Project;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.Tests;

public sealed class TrainingSetShipperTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("calletec-shipper-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task A_training_set_is_packed_with_its_kept_photographs_sent_named_on_the_request_and_taken_back()
    {
        var photos = Directory.CreateDirectory(Path.Combine(_dir, "photos")).FullName;
        var images = new List<ImageEvaluation>();
        for (var i = 0; i < 3; i++)
        {
            var path = Path.Combine(photos, $"p{i}.JPG");
            // Sizes 1000, 1001 and 1002 keep the files distinct; the middle one is marked not
            // included.
            await File.WriteAllBytesAsync(path, Enumerable.Repeat((byte)i, 1000 + i).ToArray());
            images.Add(new ImageEvaluation { Path = path, Include = i != 1 });
        }

        var document = Path.Combine(_dir, "project.calletec.json");
        await File.WriteAllTextAsync(document, new LikenessProject { Name = "x", Trigger = "ohwx", Images = images }.ToJson());
        var storeRoot = Directory.CreateDirectory(Path.Combine(_dir, "store")).FullName;
        // A fixed token makes the store prefix predictable as the one for "run1".
        var shipper = new TrainingSetShipper(new FileSystemAssetTransport(storeRoot), Path.Combine(_dir, "staging"), tokens: () => "run1");
        var sent = new List<JobProgress>();

        var shipped = await shipper.ShipAsync(
            new JobRequest("train-pipeline") { Parameters = new Dictionary<string, string> { ["project"] = document } },
            new Progress<JobProgress>(sent.Add));

        Assert.True(TrainingSetParameters.TryRead(shipped.Parameters, out var set));
        Assert.StartsWith(TrainingSetShipment.PrefixFor("run1") + "/", set!.StoreKey);
        // The folder transport stores each key as a path under its root, so the tar can be opened
        // directly.
        var tar = Path.Combine(storeRoot, set.StoreKey);
        Assert.Equal(set.Length, new FileInfo(tar).Length);
        var names = new List<string>();
        await using (var file = File.OpenRead(tar))
        using (var reader = new TarReader(file))
            while (reader.GetNextEntry() is { } entry)
                names.Add(entry.Name);
        // The project comes first, then only the two kept photographs, numbered from 0001 with the
        // extension lowercased, so the excluded one leaves no gap.
        Assert.Equal(["project.calletec.json", "photographs/0001.jpg", "photographs/0002.jpg"], names);
        // Staging holds no files once shipping finishes.
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "staging")));

        Assert.True(await shipper.RemoveAsync(shipped.Parameters));
        Assert.False(File.Exists(tar));
    }

    [Fact]
    public async Task A_chunk_written_again_below_the_staged_length_leaves_nothing_staged_past_it()
    {
        var transport = new FileSystemAssetTransport(_dir);
        await transport.AppendAsync("a.bin", 0, new byte[] { 1, 2, 3, 4, 5 });

        // Writing one byte at offset 2 into the 5-byte file cuts it to 3 bytes, dropping the old 4
        // and 5.
        await transport.AppendAsync("a.bin", 2, new byte[] { 9 });

        Assert.Equal([1, 2, 9], await File.ReadAllBytesAsync(Path.Combine(_dir, "a.bin")));
    }
}
