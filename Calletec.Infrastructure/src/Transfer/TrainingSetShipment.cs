/*
 * How a training set is named when it leaves the computer: each kept photograph under its storage
 * name (its one-based position, as the secure cloud's package names it), and the project document
 * rewritten to keep exactly those photographs under those names, so the far side unpacks a
 * project directory with no further reconciling. A rented run's set is packed into one tar (the
 * document first, then each photograph) under calletec/train/photographs/<token>, and the byte at
 * which each photograph ends in it tells how many have been sent so far.
 */
using System.Formats.Tar;
using System.Text;
using Calletec.Core.Evaluation;
using Calletec.Core.Plans;
using Calletec.Core.Project;
using Calletec.Core.Transfer;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Pipeline;

namespace Calletec.Infrastructure.Transfer;

public static class TrainingSetShipment
{
    /// <summary>The storage name of the kept photograph at <paramref name="index"/>.</summary>
    public static string EntryNameFor(int index, string builtName)
        => CalletecCloudTrainingStart.EntryNameFor(index, builtName);

    /// <summary>The document as it travels: only the kept photographs, each under its storage name.</summary>
    public static LikenessProject ForTheObject(
        LikenessProject project,
        IReadOnlyList<(ImageEvaluation Image, string EntryName)> kept)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(kept);
        var named = project with { };
        named.Images = [.. kept.Select(entry => entry.Image with { Path = entry.EntryName })];
        return named;
    }

    /// <summary>The store folder every training set is sent under.</summary>
    public const string StoreFolder = "calletec/train/photographs";

    /// <summary>The folder of one run's training set in the store.</summary>
    public static string PrefixFor(string token) => StoreFolder + "/" + RemoteAssetKey.RequireSegment(token);

    /// <summary>
    /// Packs the document's kept photographs and the document naming them into one tar at
    /// <paramref name="objectPath"/>: its digest and length, and where each photograph ends in it.
    /// </summary>
    public static async Task<PackedTrainingSet> PackAsync(string documentPath, string objectPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(objectPath);
        var project = LikenessProject.FromJson(await File.ReadAllTextAsync(documentPath, cancellationToken).ConfigureAwait(false));
        var kept = UploadSelection.Accepted(project);
        var document = project with { };
        document.Images = [.. kept];

        var entries = new List<SecureCloudArtifactUploadEntry> { Entry("project.calletec.json", Encoding.UTF8.GetBytes(document.ToJson())) };
        for (var index = 0; index < kept.Count; index++)
        {
            var bytes = await File.ReadAllBytesAsync(ProjectImagePaths.Resolve(project, kept[index].Path), cancellationToken).ConfigureAwait(false);
            entries.Add(Entry(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"photographs/{index}"), bytes));
        }

        var (sha256, length) = await CalletecCloudTrainingStart.PackAsync(entries, objectPath, cancellationToken).ConfigureAwait(false);

        var ends = new List<long>(kept.Count);
        await using (var packed = File.OpenRead(objectPath))
        using (var reader = new TarReader(packed))
        {
            while (await reader.GetNextEntryAsync(cancellationToken: cancellationToken).ConfigureAwait(false) is { } entry)
            {
                if (entry.Name.StartsWith("photographs/", StringComparison.Ordinal))
                    ends.Add(entry.DataOffset + entry.Length);
            }
        }

        return new PackedTrainingSet(new AssetReference(sha256, length, objectPath), kept.Count, ends);
    }

    /// <summary>How many whole photographs the first <paramref name="bytesTransferred"/> bytes of the tar carry.</summary>
    public static int PhotographsSent(long bytesTransferred, IReadOnlyList<long> photographEnds)
        => photographEnds.Count(end => end <= bytesTransferred);

    private static SecureCloudArtifactUploadEntry Entry(string path, byte[] bytes) => new()
    {
        Path = path,
        Sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)),
        Length = bytes.Length,
        Content = bytes,
    };
}
