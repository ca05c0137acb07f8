/*
 * Serves the asset-transport interface from a local folder, turning each key into a path under the
 * root through one resolver that refuses escapes. Uploads arrive as offset-addressed chunks
 * written in place, and downloads are streams opened at a resume offset. A stat hashes the whole
 * file to give its digest. No state is held beyond the root; each call works on the file as it is
 * on disk at that moment.
 */
using Calletec.Core.Plans;
using Calletec.Core.Transfer;
using System.Security.Cryptography;

namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// Moves files between a volume and ordinary local-filesystem storage.
/// </summary>
/// <remarks>
/// Every key is resolved beneath <see cref="Root"/>; a key that escapes it is refused. Writes
/// are addressed by offset and may not leave a hole past the end of what is already staged.
/// </remarks>
public sealed class FileSystemAssetTransport : IAssetTransport
{
    private readonly string _root;

    /// <param name="root">The directory every key is resolved under.</param>
    public FileSystemAssetTransport(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = root;
    }

    /// <summary>The directory every key is resolved under.</summary>
    public string Root => _root;

    /// <inheritdoc />
    public Task<long> GetLengthAsync(string key, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var path = PathFor(key);
        // An absent key reports a length of 0, the same as an empty file.
        return Task.FromResult(File.Exists(path) ? new FileInfo(path).Length : 0L);
    }

    /// <inheritdoc />
    public async Task AppendAsync(string key, long offset, ReadOnlyMemory<byte> chunk, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        cancellationToken.ThrowIfCancellationRequested();

        var path = PathFor(key);
        var directory = Path.GetDirectoryName(path);
        // Parent folders are created on demand, so a nested key can be written first.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // FileShare.None keeps other readers and writers out while the chunk lands, and
        // OpenOrCreate lets the first chunk create the file.
        await using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, bufferSize: 1, useAsync: true);

        // No hole this method writes its way past: were the write to land beyond the end, a later
        // read would have to invent zeros to fill it.
        if (offset > file.Length)
            throw new AssetVerificationException(
                $"'{key}': a write at {offset.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                $"would leave a hole; only {file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)} bytes are staged.");

        // An offset equal to the length appends, and a smaller offset cuts the file there before
        // the chunk lands. With 100 bytes staged, a 10-byte chunk at offset 40 changes bytes 40
        // to 49 and drops bytes 50 to 99.
        file.SetLength(offset);
        file.Seek(offset, SeekOrigin.Begin);
        await file.WriteAsync(chunk, cancellationToken).ConfigureAwait(false);
        await file.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<RemoteAssetState> StatAsync(string key, CancellationToken cancellationToken = default)
    {
        var path = PathFor(key);
        // An absent key is an ordinary answer here, not an error.
        if (!File.Exists(path))
            return RemoteAssetState.Absent;

        // The length is read before the file is opened for hashing.
        var length = new FileInfo(path).Length;

        await using var file = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, useAsync: true);

        // Hashing reads the whole file, so the cost grows with its size; the digest comes back as
        // lowercase hex.
        var hash = await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
        return new RemoteAssetState(Exists: true, Length: length, Sha256: Convert.ToHexStringLower(hash));
    }

    /// <inheritdoc />
    public Task<Stream> OpenReadAsync(string key, long offset, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        cancellationToken.ThrowIfCancellationRequested();

        var path = PathFor(key);
        // Unlike StatAsync, reading an absent key is an error.
        if (!File.Exists(path))
            throw new FileNotFoundException($"nothing is staged under '{key}'.", path);

        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, useAsync: true);

        // An offset equal to the length is allowed and gives a stream already at its end.
        if (offset > file.Length)
        {
            // The stream is disposed here because the caller never receives it. On success the
            // caller owns the returned stream and must dispose of it.
            file.Dispose();
            throw new AssetVerificationException(
                $"'{key}': asked to resume from {offset.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"which is past the end of what is staged.");
        }

        // Returned seeked rather than wrapped or sliced.
        file.Seek(offset, SeekOrigin.Begin);
        return Task.FromResult<Stream>(file);
    }

    /// <inheritdoc />
    public Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var path = PathFor(key);
        // Returns false rather than throwing when there is nothing to delete.
        if (!File.Exists(path))
            return Task.FromResult(false);

        File.Delete(path);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Resolves <paramref name="key"/> beneath the root, refusing anything that escapes it.
    /// </summary>
    private string PathFor(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // Keys are '/'-separated; backslashes are normalized and outer slashes trimmed.
        var normalized = key.Trim().Replace('\\', '/').Trim('/');
        // Both \models\a.bin and /models/a.bin become models/a.bin. GetFullPath folds any ..
        // segments, so ../x resolves above the root and fails the check below.
        var candidate = Path.GetFullPath(Path.Combine(_root, normalized));
        // Trailing separators are trimmed from the root so it can be compared both bare and with
        // one separator appended. That appended separator stops a sibling such as /data-old from
        // passing as inside /data. The comparison is case-sensitive on every platform.
        var rooted = Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // A key escaping the root is refused outright rather than clamped.
        if (!string.Equals(candidate, rooted, StringComparison.Ordinal) &&
            !candidate.StartsWith(rooted + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
            !candidate.StartsWith(rooted + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new AssetVerificationException($"'{key}' resolves outside the volume root.");
        }

        return candidate;
    }
}
