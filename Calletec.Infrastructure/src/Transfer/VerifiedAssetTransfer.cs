/*
 * Moves one asset between this computer and a remote store through a transport, and accepts it
 * only once its length and lowercase hex SHA-256 match the asset reference. TransferAsync chooses
 * upload or collection from the direction fixed at construction. A collection downloads into a
 * ".part" file beside the destination and resumes from that file's length. It renames the part to
 * the destination only after both checks pass. Progress goes through Report, and the shared Meter
 * records only the bytes moved in the current pass. For remote copies, EnsureArrivedAsync compares
 * what the store reports and deletes the key when it does not match.
 */
using System.Buffers;
using System.Security.Cryptography;
using Calletec.Core.Plans;
using Calletec.Core.Transfer;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// Moves one asset — a photograph out, a likeness back — in chunks through an <see cref="IAssetTransport"/>,
/// and proves, byte for byte, that the asset on one side is the asset on the other.
/// </summary>
public sealed partial class VerifiedAssetTransfer : IAssetTransfer
{
    /// <summary>One mebibyte, the size of each chunk read and written.</summary>
    private const int ChunkSize = 1024 * 1024;

    /// <summary>
    /// Set once in the constructor and never reassigned, so one instance always uses the same
    /// transport, staging area, key prefix and clock.
    /// </summary>
    private readonly IAssetTransport _transport;
    private readonly IAssetStagingArea _staging;
    private readonly string _remotePrefix;
    private readonly TimeProvider _time;
    private readonly AssetCatalog? _catalog;

    /// <summary>
    /// Throws for a null transport or staging area and for a blank prefix; a missing meter or clock
    /// is replaced by a fresh meter and the system clock.
    /// </summary>
    public VerifiedAssetTransfer(
        IAssetTransport transport,
        IAssetStagingArea staging,
        TransferDirection direction,
        string remotePrefix,
        ThroughputMeter? meter = null,
        AssetCatalog? catalog = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(staging);
        ArgumentException.ThrowIfNullOrWhiteSpace(remotePrefix);
        _transport = transport;
        _staging = staging;
        _remotePrefix = remotePrefix;
        _catalog = catalog;
        // Every elapsed time and speed below reads this clock, so a supplied provider controls
        // them all.
        _time = timeProvider ?? TimeProvider.System;
        Direction = direction;
        Meter = meter ?? new ThroughputMeter();
    }

    /// <inheritdoc />
    public TransferDirection Direction { get; }

    /// <inheritdoc />
    public ThroughputMeter Meter { get; }

    /// <inheritdoc />
    /// <remarks>
    /// The <see cref="IAssetTransfer"/> contract names the asset and hands back a task that resolves when
    /// it is done and verified: an upload when the transfer runs from this computer, a collection otherwise.
    /// </remarks>
    public async Task TransferAsync(AssetReference asset, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // Any direction other than FromThisComputer is treated as a collection.
        if (Direction == TransferDirection.Up)
        {
            // Both paths get a null progress, so calls through TransferAsync report no progress.
            await UploadAsync(asset, null, cancellationToken).ConfigureAwait(false);
            return;
        }

        await CollectAsync(asset, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Where a partially downloaded asset lives while its bytes are in flight.</summary>
    /// <remarks>
    /// Next to its destination, so "what is part way across" cannot be mistaken for what arrived —
    /// and so it is a download that outlives this process: a later pass against the same destination
    /// finds the part and continues.
    /// </remarks>
    public static string PartPathFor(string destination) => destination + ".part";

    /// <summary>The key this transfer moves the asset under, built from this transfer's prefix.</summary>
    public string RemoteKeyFor(AssetReference asset) => RemoteAssetKey.For(_remotePrefix, asset);

    /// <summary>
    /// Sends the staged copy of <paramref name="asset"/> to the store, resuming after what the
    /// store already holds, and admits it only when the store states the asset's length and digest;
    /// an arrival that does not match is deleted and refused.
    /// </summary>
    public async Task<AssetTransferResult> UploadAsync(
        AssetReference asset,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);
        var key = RemoteKeyFor(asset);
        var source = _staging.LocalPathFor(asset);
        var started = _time.GetUtcNow();

        // Bytes the store already holds intact are not sent again.
        if (IsVerified(await _transport.StatAsync(key, cancellationToken).ConfigureAwait(false), asset))
        {
            Report(progress, "upload", asset.Length, asset.Length, started);
            return new AssetTransferResult(asset, TransferDirection.Up, 0, true, true, key, _time.GetUtcNow() - started);
        }

        var existing = await SafeLengthAsync(key).ConfigureAwait(false);
        if (existing > asset.Length)
        {
            await _transport.DeleteAsync(key, CancellationToken.None).ConfigureAwait(false);
            existing = 0;
        }

        long sent = 0;
        await using (var file = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, useAsync: true))
        {
            file.Position = existing;
            var buffer = ArrayPool<byte>.Shared.Rent(ChunkSize);
            try
            {
                while (existing + sent < asset.Length)
                {
                    var read = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(ChunkSize, asset.Length - (existing + sent))), cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    await _transport.AppendAsync(key, existing + sent, buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    sent += read;
                    Report(progress, "upload", existing + sent, asset.Length, started);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        await EnsureArrivedAsync(asset, await _transport.StatAsync(key, cancellationToken).ConfigureAwait(false), key).ConfigureAwait(false);
        var elapsed = _time.GetUtcNow() - started;
        Meter.Record(sent, elapsed);
        return new AssetTransferResult(asset, TransferDirection.Up, sent, existing > 0, false, key, elapsed);
    }

    /// <summary>
    /// Collects an asset back from the pod run under this instance's prefix, continuing a partial
    /// download from exactly where it stopped.
    /// </summary>
    /// <remarks>
    /// The download is verified against the SHA-256 the asset reference holds, from the bytes as they
    /// are staged, and lands at its destination only once it matches. A file already at the destination
    /// that still hashes correctly is not downloaded again.
    /// </remarks>
    public async Task<AssetTransferResult> CollectAsync(
        AssetReference asset,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);
        var key = RemoteKeyFor(asset);
        var destination = _staging.LocalPathFor(asset);
        var partPath = PartPathFor(destination);
        var started = _time.GetUtcNow();
        // The full path is taken first so a relative destination still yields its folder;
        // GetDirectoryName returns null only for a root, which is skipped.
        var directory = Path.GetDirectoryName(Path.GetFullPath(destination));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A destination that already has the right length and hash is reused as is: zero bytes are
        // received and both flags in the result are set.
        if (File.Exists(destination) && await IsFileVerifiedAsync(destination, asset, cancellationToken).ConfigureAwait(false))
        {
            Report(progress, "download", asset.Length, asset.Length, started);
            return new AssetTransferResult(asset, TransferDirection.Down, 0, true, true, destination, _time.GetUtcNow() - started);
        }

        // The part's length is the resume offset. For example, a 3 MiB part of a 5 MiB asset
        // resumes reading at byte 3,145,728.
        var existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
        if (existing > asset.Length)
        {
            // What already arrived is past what should, and resuming from it would continue the
            // wrong file. Start that one again.
            File.Delete(partPath);
            existing = 0;
        }

        // Counts as resumed whenever any bytes were already staged, even if the whole asset was.
        var resumed = existing > 0;
        var received = 0L;
        Report(progress, "download", existing, asset.Length, started);

        try
        {
            // When the part already holds every byte, nothing is opened remotely; the loop never
            // runs, but the part is still measured and hashed below.
            await using var remote = existing < asset.Length
                ? await _transport.OpenReadAsync(key, existing, cancellationToken).ConfigureAwait(false)
                : Stream.Null;
            // OpenOrCreate keeps the staged bytes, and the Seek below appends after them;
            // FileShare.None keeps any other writer off the part while it grows.
            await using var part = new FileStream(
                partPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, ChunkSize, useAsync: true);
            part.Seek(existing, SeekOrigin.Begin);
            var buffer = ArrayPool<byte>.Shared.Rent(ChunkSize);
            try
            {
                while (existing + received < asset.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Never asks for more than remains. With 5,000,000 bytes expected and
                    // 4,194,304 in hand, the last request is 805,696.
                    var requested = (int)Math.Min(ChunkSize, asset.Length - (existing + received));
                    var read = await remote.ReadAsync(
                        buffer.AsMemory(0, requested), cancellationToken).ConfigureAwait(false);
                    // A zero read means the remote stream ended early; the shortfall is caught by
                    // the length check after the loop.
                    if (read == 0)
                    {
                        break;
                    }

                    await part.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    received += read;
                    Report(progress, "download", existing + received, asset.Length, started);
                }

                // Before the part is measured and hashed, so what is read next is what the
                // disk already has.
                await part.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Returned even when the loop throws. The rented array may be longer than
                // ChunkSize, which is why every read and write slices it.
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        catch (IOException exception) when (
            exception is not AssetVerificationException and not AssetTransferIncompleteException
                and not FileNotFoundException and not DirectoryNotFoundException)
        {
            // What arrived is kept, and a resumed transfer continues it rather than starting over.
            throw new AssetTransferIncompleteException(
                $"the collection of {asset.Sha256} stopped at {Count(existing + received)} of {Count(asset.Length)} bytes ({exception.Message}). " +
                $"What arrived is kept, so the next attempt continues from it.",
                exception)
            {
                BytesStaged = File.Exists(partPath) ? new FileInfo(partPath).Length : 0
            };
        }

        // Measured from the file on disk, not from the counters, so bytes staged in earlier passes
        // count too.
        var arrived = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
        // A short part is kept, so the next attempt starts from its length.
        if (arrived < asset.Length)
        {
            throw new AssetTransferIncompleteException(
                $"{asset.Sha256} arrived short: {Count(arrived)} of {Count(asset.Length)} bytes. " +
                $"The part is kept, so the next attempt continues from it.")
            {
                BytesStaged = arrived
            };
        }

        if (arrived > asset.Length)
        {
            // Longer than expected is not a file that can be taken, so the part goes.
            SafeDelete(partPath);
            throw new AssetVerificationException(
                $"{asset.Sha256} arrived long: {Count(arrived)} bytes against the {Count(asset.Length)} expected. Nothing was kept.");
        }

        // Compared ordinally against a lowercase hex digest, so the reference must also hold
        // lowercase hex to ever match.
        var sha256 = await ComputeSha256Async(partPath, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(sha256, asset.Sha256, StringComparison.Ordinal))
        {
            // Not resumable: a part that does not match is discarded, never handed to a model.
            SafeDelete(partPath);
            throw new AssetVerificationException(
                $"{asset.Sha256} is not what arrived: the bytes hash to {sha256}. Nothing was kept, " +
                $"and nothing was written to '{destination}'.");
        }

        // Overwrites any destination left over that failed the check at the top.
        File.Move(partPath, destination, overwrite: true);

        // Includes the hashing time, so the recorded rate is somewhat lower than the raw network
        // rate.
        var elapsed = _time.GetUtcNow() - started;
        // What actually crossed: bytes already staged before this pass should not make the
        // link look busier than it is.
        Meter.Record(received, elapsed);
        return new AssetTransferResult(asset, TransferDirection.Down, received, resumed, false, destination, elapsed);
    }

    /// <summary>
    /// The store's digest is lowercased before comparing. A store that gives no digest never
    /// verifies, even when the length matches.
    /// </summary>
    private static bool IsVerified(RemoteAssetState state, AssetReference asset) =>
        state.Exists && state.Length == asset.Length
        && state.Sha256?.ToLowerInvariant() is { } sha
        && string.Equals(sha, asset.Sha256, StringComparison.Ordinal);

    /// <summary>
    /// Checks that what the store holds under the key is the asset; anything else is deleted and refused.
    /// </summary>
    private async Task EnsureArrivedAsync(AssetReference asset, RemoteAssetState arrived, string key)
    {
        if (IsVerified(arrived, asset))
        {
            return;
        }

        // Deleted without a cancellation token so a bad copy is removed before the refusal is
        // thrown.
        await _transport.DeleteAsync(key, CancellationToken.None).ConfigureAwait(false);
        // The first failing check names the problem, in this order: missing, wrong length, no
        // digest, wrong digest.
        var problem = !arrived.Exists
            ? "nothing arrived"
            : arrived.Length != asset.Length
                ? $"{Count(arrived.Length)} bytes arrived against the {Count(asset.Length)} expected"
                : arrived.Sha256 is null ? "the store cannot state a digest, so the arrival cannot be verified" : $"the bytes hash to {arrived.Sha256}";
        throw new AssetVerificationException(
            $"{asset.Sha256} did not arrive intact: {problem}. What was there has been deleted.");
    }

    /// <summary>
    /// Any IOException from the transport is reported as a length of zero.
    /// </summary>
    private async Task<long> SafeLengthAsync(string key)
    {
        try
        {
            return await _transport.GetLengthAsync(key, CancellationToken.None).ConfigureAwait(false);
        }
        catch (IOException)
        {
            return 0;
        }
    }

    private static async Task<bool> IsFileVerifiedAsync(string path, AssetReference asset, CancellationToken cancellationToken)
    {
        // The cheap length check comes first, so a wrongly sized file is never hashed.
        if (new FileInfo(path).Length != asset.Length)
        {
            return false;
        }

        var sha256 = await ComputeSha256Async(path, cancellationToken).ConfigureAwait(false);
        return string.Equals(sha256, asset.Sha256, StringComparison.Ordinal);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, useAsync: true);
        var hash = await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
        // Yields 64 lowercase hex characters, the form every comparison here expects.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Swallows only IO and access errors, so the exception thrown right after a cleanup is the one
    /// the caller sees.
    /// </summary>
    private static void SafeDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // A caller reporting the real failure is worth more than the cleanup.
        }
        catch (UnauthorizedAccessException)
        {
            // The same, for a file something else is finishing with.
        }
    }

    /// <summary>Works out the transfer's speed and percentage, which the caller does not have to compute.</summary>
    private void Report(IProgress<JobProgress>? progress, string phase, long transferred, long total, DateTimeOffset started)
    {
        // Without a listener nothing is computed, and the clock is not read.
        if (progress is null)
        {
            return;
        }

        var elapsed = (_time.GetUtcNow() - started).TotalSeconds;
        // The rate counts staged bytes too. For example, 2,097,152 bytes at 4 seconds gives
        // 524,288 bytes per second, and against a 4 MiB total that is 50 percent.
        var speed = elapsed > 0 && transferred > 0 ? transferred / elapsed : (double?)null;
        progress.Report(new JobProgress
        {
            Phase = phase,
            BytesTransferred = transferred,
            BytesTotal = total,
            // Only a finite, positive rate is reported; anything else is left unknown.
            BytesPerSecond = speed is { } rate && double.IsFinite(rate) && rate > 0 ? rate : null,
            // Total can be zero, so this is not a division but a definition.
            Percent = total > 0 ? 100.0 * transferred / total : 0.0
        });
    }

    /// <summary>
    /// Invariant culture keeps the byte counts in messages free of locale-specific digit grouping.
    /// </summary>
    private static string Count(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
