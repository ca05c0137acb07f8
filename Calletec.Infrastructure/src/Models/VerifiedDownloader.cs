/*
 * Downloads a model file into "<destination>.part", with "<destination>.part.meta" recording where
 * the partial bytes came from, so a paused, cancelled or interrupted fetch resumes with a ranged
 * request instead of starting over. Once every byte is in, the partial file must have exactly the
 * artifact's length and SHA-256 before it is moved into place; a file that does not match is
 * thrown away and the next address (Url, then FallbackUrls) is tried. A destination that already
 * matches is reported AlreadyPresent without any network traffic, and a verify-only artifact is
 * never fetched.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Models;

public sealed class VerifiedDownloader : IVerifiedDownloader
{
    private const int BufferSize = 1 << 20;

    /// <summary>Progress is reported at most this often while bytes flow.</summary>
    private static readonly TimeSpan ReportEvery = TimeSpan.FromMilliseconds(250);

    private readonly IDownloadTransport _transport;
    private readonly IFreeSpaceProbe? _freeSpace;
    private readonly TimeProvider _time;
    private readonly IDownloadThrottle? _throttle;

    public VerifiedDownloader(
        IDownloadTransport transport,
        IFreeSpaceProbe? freeSpace = null,
        TimeProvider? time = null,
        IDownloadThrottle? throttle = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        _transport = transport;
        _freeSpace = freeSpace;
        _time = time ?? TimeProvider.System;
        _throttle = throttle;
    }

    /// <summary>What the partial file was fetched from, kept beside it as "&lt;file&gt;.part.meta".</summary>
    public sealed record PartMeta(string Url, string? ETag, long ExpectedLength, string ExpectedSha256);

    public Task<DownloadResult> DownloadAsync(
        ModelArtifactDescriptor artifact,
        string destinationPath,
        IProgress<JobProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => DownloadAsync(artifact, destinationPath, progress, pause: null, cancellationToken);

    public async Task<DownloadResult> DownloadAsync(
        ModelArtifactDescriptor artifact,
        string destinationPath,
        IProgress<JobProgress>? progress,
        DownloadPause? pause,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentException.ThrowIfNullOrEmpty(destinationPath);

        using var hold = await DestinationWriteGate.AcquireAsync(destinationPath, cancellationToken).ConfigureAwait(false);

        var present = await VerifyAsync(artifact, destinationPath, cancellationToken).ConfigureAwait(false);
        if (present.IsValid)
        {
            return new DownloadResult(artifact.Id, DownloadState.AlreadyPresent, destinationPath) { FinalLength = present.ActualLength };
        }

        if (artifact.VerifyOnly)
        {
            return new DownloadResult(artifact.Id, DownloadState.Skipped, destinationPath)
            {
                Message = $"'{artifact.FileName}' ships with the application and is not fetched: {present.State}.",
            };
        }

        if (artifact.Url is null)
        {
            throw new ArtifactNotDownloadableException($"'{artifact.Id}' has no address to fetch it from.");
        }

        // A file in the way that is not the artifact is not kept.
        if (present.Exists)
        {
            File.Delete(destinationPath);
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath))!;
        Directory.CreateDirectory(directory);

        Exception? last = null;
        foreach (var url in new[] { artifact.Url }.Concat(artifact.FallbackUrls))
        {
            try
            {
                return await FetchAsync(artifact, url, destinationPath, progress, pause, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is DownloadIncompleteException or ArtifactVerificationException or HttpRequestException or IOException && ex is not InsufficientDiskSpaceException)
            {
                last = ex;
            }
        }

        throw last!;
    }

    private async Task<DownloadResult> FetchAsync(
        ModelArtifactDescriptor artifact,
        Uri url,
        string destinationPath,
        IProgress<JobProgress>? progress,
        DownloadPause? pause,
        CancellationToken cancellationToken)
    {
        var partPath = destinationPath + ".part";
        var metaPath = partPath + ".meta";

        var meta = ReadMeta(metaPath);
        long resumeFrom = 0;
        if (meta is not null && File.Exists(partPath)
            && string.Equals(meta.Url, url.AbsoluteUri, StringComparison.Ordinal)
            && string.Equals(meta.ExpectedSha256, artifact.ExpectedSha256, StringComparison.OrdinalIgnoreCase)
            && meta.ExpectedLength == artifact.ExpectedLength)
        {
            resumeFrom = new FileInfo(partPath).Length;
            if (resumeFrom > artifact.ExpectedLength)
            {
                resumeFrom = 0;
            }
        }

        var needed = artifact.ExpectedLength - resumeFrom;
        if (_freeSpace?.GetAvailableFreeBytes(destinationPath) is { } available && available < needed)
        {
            throw new InsufficientDiskSpaceException($"'{artifact.FileName}' needs {needed} bytes; {available} are free.")
            {
                RequiredBytes = needed,
                AvailableBytes = available,
                MeasuredPath = destinationPath,
            };
        }

        var request = new DownloadRequest(url)
        {
            RangeStart = resumeFrom > 0 ? resumeFrom : null,
            IfRangeETag = resumeFrom > 0 ? meta?.ETag : null,
        };

        using var response = await _transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
        bool resumed;
        if (response.StatusCode == 206 && resumeFrom > 0)
        {
            resumed = true;
        }
        else if (response.StatusCode is >= 200 and < 300)
        {
            resumed = false;
            resumeFrom = 0;
        }
        else
        {
            throw new DownloadIncompleteException($"'{artifact.FileName}' could not be fetched from {url.Host}: HTTP {response.StatusCode}.")
            {
                StatusCode = response.StatusCode,
                BytesOnDisk = resumeFrom,
            };
        }

        WriteMeta(metaPath, new PartMeta(url.AbsoluteUri, response.ETag, artifact.ExpectedLength, artifact.ExpectedSha256));

        long written = resumeFrom;
        var buffer = new byte[BufferSize];
        var lastReport = _time.GetUtcNow() - ReportEvery;
        await using (var part = new FileStream(partPath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
        {
            while (true)
            {
                if (pause?.IsRequested == true)
                {
                    await part.FlushAsync(CancellationToken.None).ConfigureAwait(false);
                    return new DownloadResult(artifact.Id, DownloadState.Paused, destinationPath)
                    {
                        BytesTransferred = written - resumeFrom,
                        Resumed = resumed,
                    };
                }

                var read = await response.Body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                await part.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                written += read;
                if (written > artifact.ExpectedLength)
                {
                    break;
                }

                if (_throttle is not null)
                {
                    await _throttle.ThrottleAsync(read, cancellationToken).ConfigureAwait(false);
                }

                var now = _time.GetUtcNow();
                if (progress is not null && now - lastReport >= ReportEvery)
                {
                    lastReport = now;
                    progress.Report(Progress(artifact, written));
                }
            }
        }

        if (written != artifact.ExpectedLength)
        {
            Discard(partPath, metaPath, keepPartial: written < artifact.ExpectedLength);
            throw new DownloadIncompleteException(
                $"'{artifact.FileName}' ended at {written} of {artifact.ExpectedLength} bytes.")
            {
                BytesOnDisk = written < artifact.ExpectedLength ? written : 0,
            };
        }

        var digest = await Sha256Async(partPath, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(digest, artifact.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            Discard(partPath, metaPath, keepPartial: false);
            throw new ArtifactVerificationException(
                $"'{artifact.FileName}' from {url.Host} has SHA-256 {digest}, not the pinned {artifact.ExpectedSha256}.");
        }

        File.Move(partPath, destinationPath, overwrite: true);
        TryDelete(metaPath);
        progress?.Report(Progress(artifact, written) with { Done = true });
        return new DownloadResult(artifact.Id, DownloadState.Downloaded, destinationPath)
        {
            BytesTransferred = written - resumeFrom,
            Resumed = resumed,
            FinalLength = written,
        };
    }

    public async Task<VerificationResult> VerifyAsync(
        ModelArtifactDescriptor artifact,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        VerificationResult Result(VerificationState state) => new(artifact.Id, artifact.FileName, destinationPath, state)
        {
            ExpectedLength = artifact.ExpectedLength,
            ExpectedSha256 = artifact.ExpectedSha256,
            Required = artifact.Required,
        };

        try
        {
            var info = new FileInfo(destinationPath);
            if (!info.Exists)
            {
                return Result(VerificationState.Missing);
            }

            if (info.Length != artifact.ExpectedLength)
            {
                return Result(VerificationState.LengthMismatch) with
                {
                    Exists = true,
                    ActualLength = info.Length,
                    Message = $"{info.Length} bytes where {artifact.ExpectedLength} are expected.",
                };
            }

            var digest = await Sha256Async(destinationPath, cancellationToken).ConfigureAwait(false);
            var matches = string.Equals(digest, artifact.ExpectedSha256, StringComparison.OrdinalIgnoreCase);
            return Result(matches ? VerificationState.Valid : VerificationState.HashMismatch) with
            {
                Exists = true,
                ActualLength = info.Length,
                ActualSha256 = digest,
                Message = matches ? null : $"SHA-256 {digest} where {artifact.ExpectedSha256} is expected.",
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result(VerificationState.Unverifiable) with { Exists = File.Exists(destinationPath), Message = ex.Message };
        }
    }

    private static JobProgress Progress(ModelArtifactDescriptor artifact, long written) => new()
    {
        Phase = "download",
        Message = artifact.FileName,
        BytesTransferred = written,
        BytesTotal = artifact.ExpectedLength,
        Percent = artifact.ExpectedLength > 0 ? written * 100d / artifact.ExpectedLength : 0,
    };

    private static async Task<string> Sha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }

    private static PartMeta? ReadMeta(string metaPath)
    {
        try
        {
            return File.Exists(metaPath)
                ? JsonSerializer.Deserialize(File.ReadAllText(metaPath), Serialization.InfrastructureJsonContext.Default.PartMeta)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void WriteMeta(string metaPath, PartMeta meta)
        => File.WriteAllText(metaPath, JsonSerializer.Serialize(meta, Serialization.InfrastructureJsonContext.Default.PartMeta));

    private static void Discard(string partPath, string metaPath, bool keepPartial)
    {
        if (!keepPartial)
        {
            TryDelete(partPath);
            TryDelete(metaPath);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
