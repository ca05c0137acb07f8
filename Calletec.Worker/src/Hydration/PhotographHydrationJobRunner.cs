/*
 * Runs photographs-hydrate: the training set a job names by store key, digest and length is read
 * from the asset store, checked against its length and SHA-256, and unpacked (a tar) into the
 * hydrated root under its digest, where train-pipeline finds its project document. A set already
 * there is left as it is. Nothing is unpacked from bytes that do not match.
 */
using System.Formats.Tar;
using System.Security.Cryptography;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Worker.Hydration;

/// <summary>
/// Registers one runner for the photographs-hydrate kind. Its failures throw with the sentences
/// below, which IsOwnerSentence recognises.
/// </summary>
public sealed class PhotographHydrationJobRunner : IJobRunnerSource
{
    public const string NoSetSentence =
        "The photographs could not be fetched because the job names no training set. Nothing has been changed.";

    /// <summary>
    /// Thrown when more bytes arrive than expected, fewer arrive, the SHA-256 differs, or the
    /// unpacked set has no project document.
    /// </summary>
    public const string DamagedSentence =
        "The photographs that arrived do not match the ones that were sent, so none were kept. Start the training again.";

    public const string NoRootSentence =
        "The photographs could not be fetched because this worker has no folder for them. Nothing has been changed.";

    /// <summary>
    /// 1,048,576 bytes per read. The buffer is allocated once per fetch.
    /// </summary>
    private const int ChunkBytes = 1 << 20;

    /// <summary>
    /// Both factories are called on each run, so the transport and options are read when the job
    /// runs, not when the runner is made.
    /// </summary>
    private readonly Func<IAssetTransport> _transport;
    private readonly Func<ModelHydrationRunnerOptions> _options;

    public PhotographHydrationJobRunner(Func<IAssetTransport> transport, Func<ModelHydrationRunnerOptions> options)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(options);
        _transport = transport;
        _options = options;
    }

    /// <summary>Whether a failure message is one of this runner's sentences for the owner.</summary>
    public static bool IsOwnerSentence(string? message)
        => message is NoSetSentence or DamagedSentence or NoRootSentence;

    public void RegisterInto(IJobRunnerRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        registry.Register(PhotographHydrationJobKinds.Hydrate, new JobRunner(RunAsync));
    }

    private async Task RunAsync(JobRequest request, IJobContext context, CancellationToken cancellationToken)
    {
        // Fails before anything on disk is touched.
        if (!TrainingSetParameters.TryRead(request.Parameters, out var set) || set is null)
            throw new InvalidOperationException(NoSetSentence);
        // Uses the same rule as model hydration: the per-job root first, else the fixed one.
        var root = ModelHydrationJobRunner.RootOf(_options());
        if (string.IsNullOrWhiteSpace(root))
            throw new InvalidOperationException(NoRootSentence);

        var directory = HydratedTrainingSet.DirectoryFor(root, set.Sha256);
        // Only a set whose project document is in place counts as present. Interrupted runs leave
        // .part files, not the final directory.
        if (File.Exists(HydratedTrainingSet.DocumentPathFor(root, set.Sha256)))
        {
            context.Report(new JobProgress { Phase = "photographs-hydrate", Percent = 100, Done = true, Message = "The photographs are already here." });
            return;
        }

        Directory.CreateDirectory(root);
        // For a set directory D, the bytes land in D.part.tar and are unpacked into D.part, beside
        // D.
        var part = directory + ".part.tar";
        var unpacking = directory + ".part";
        try
        {
            // The whole download is checked against length and hash before anything is unpacked.
            await FetchAsync(set, part, context, cancellationToken).ConfigureAwait(false);
            // Clears a D.part left by an earlier run, so its files do not mix with this one's.
            if (Directory.Exists(unpacking))
                Directory.Delete(unpacking, recursive: true);
            Directory.CreateDirectory(unpacking);
            await TarFile.ExtractToDirectoryAsync(part, unpacking, overwriteFiles: true, cancellationToken).ConfigureAwait(false);
            // The project document must sit at the root of the tar; without it the set counts as
            // damaged.
            if (!File.Exists(Path.Combine(unpacking, "project.calletec.json")))
                throw new InvalidOperationException(DamagedSentence);
            // The final directory appears only through this rename, after every check has passed.
            Directory.Move(unpacking, directory);
        }
        finally
        {
            // Runs on success and on failure, so no temporary tar is left behind.
            WorkerBackendScript.TryDelete(part);
            // D.part still exists here only when something failed before the rename. An
            // IOException while deleting it is swallowed so the first error stays the one thrown.
            if (Directory.Exists(unpacking))
            {
                try
                {
                    Directory.Delete(unpacking, recursive: true);
                }
                catch (IOException)
                {
                }
            }
        }

        context.Report(new JobProgress
        {
            Phase = "photographs-hydrate",
            Percent = 100,
            Done = true,
            BytesTransferred = set.Length,
            BytesTotal = set.Length,
            Message = "The photographs are here.",
        });
    }

    /// <summary>Copies the set's bytes to <paramref name="part"/>, refusing any that are not the set's.</summary>
    private async Task FetchAsync(ShippedTrainingSet set, string part, IJobContext context, CancellationToken cancellationToken)
    {
        // Hashes exactly the bytes written to the part file, chunk by chunk.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long copied = 0;
        await using (var source = await _transport().OpenReadAsync(set.StoreKey, 0, cancellationToken).ConfigureAwait(false))
        await using (var target = File.Create(part))
        {
            var buffer = new byte[ChunkBytes];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                copied += read;
                // Checked on each chunk, so an over-long stream stops early. With a length of
                // 1000, reads of 600 and 600 reach 1200 and throw before the second chunk is
                // written.
                if (copied > set.Length)
                    throw new InvalidOperationException(DamagedSentence);
                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                context.Report(new JobProgress
                {
                    Phase = "photographs-hydrate",
                    BytesTransferred = copied,
                    BytesTotal = set.Length,
                    Percent = set.Length == 0 ? 100 : copied * 100d / set.Length,
                });
            }
        }

        // A short stream is caught here. The hash is compared as lowercase hex, ordinally, so
        // set.Sha256 matches only in lowercase.
        if (copied != set.Length || !string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), set.Sha256, StringComparison.Ordinal))
            throw new InvalidOperationException(DamagedSentence);
    }
}
