/*
 * Makes sure the pinned uv executable for this platform sits under the runtime root at
 * tools/uv/<version>, downloading and verifying the archive only when the executable is missing.
 * EnsureAsync fetches the archive into the version folder, and Extract pulls out the one entry the
 * distribution names. Place writes that entry to a uniquely named .part file, marks it executable
 * and moves it over the destination with a short retry. Every staging failure becomes a progress
 * sentence and a null result, so callers fall back to another uv. PathFor computes the same
 * destination without touching the disk.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Calletec.Infrastructure.Runtime;

/// <summary>
/// Brings the pinned uv build into the runtime folder and reports where it put it.
/// </summary>
/// <remarks>
/// The pinned build is stored under the runtime root, keyed by version, so a copy fetched once
/// stays between launches and a changed pin gets a folder of its own.
/// </remarks>
public sealed class StagedUv : IStagedUv
{
    /// <summary>
    /// What is reported on a system there is no pinned build for.
    /// </summary>
    internal const string NoPinnedBuildCopy =
        "Calletec carries no installer for its tools on this system, so it uses the one already on this computer.";

    /// <summary>
    /// Reported just before the download starts, and only when no executable is already in place.
    /// </summary>
    internal const string FetchingCopy = "Fetching the installer for Calletec's tools.";

    internal const string CouldNotStageCopy =
        "The installer for Calletec's tools could not be fetched, so Calletec uses the one already on this computer.";

    /// <summary>The folder inside the runtime root the pinned build lives in.</summary>
    public const string ToolsDirectoryName = "tools";

    /// <summary>How many times moving the finished staged copy into place is tried before giving up.</summary>
    private const int MoveAttempts = 3;

    private readonly IVerifiedDownloader _downloader;
    /// <summary>
    /// Called on every PathFor and EnsureAsync, so the platform is asked each time rather than
    /// fixed at construction.
    /// </summary>
    private readonly Func<UvDistribution?> _distribution;

    /// <summary>
    /// How the downloaded archive is opened, separate from the signature check in
    /// <see cref="IVerifiedDownloader"/> so a test can extract an archive it built itself.
    /// </summary>
    internal Func<string, Stream> OpenArchive { get; init; } = File.OpenRead;

    /// <summary>
    /// How the finished staged copy is moved over the destination, overridable so a test can make
    /// the move fail.
    /// </summary>
    internal Action<string, string> MoveIntoPlace { get; init; } = static (part, destination) => File.Move(part, destination, overwrite: true);

    /// <summary>How long the retry waits between attempts, allowing a reader that has the destination open to let go.</summary>
    /// <remarks>Overridable like <see cref="MoveIntoPlace"/>, so a test that has to lose this race doesn't wait it out.</remarks>
    internal TimeSpan MoveRetryWait { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>Stages the pinned build for the platform this computer is, unless another distribution is given.</summary>
    public StagedUv(IVerifiedDownloader downloader, Func<UvDistribution?>? distribution = null)
    {
        ArgumentNullException.ThrowIfNull(downloader);
        _downloader = downloader;
        // With no distribution given, the pinned version for the running platform is used; that is
        // null anywhere but x64 Windows and Linux.
        _distribution = distribution ?? (() => UvDistributions.ForCurrentPlatform());
    }

    /// <inheritdoc />
    public string? PathFor(string runtimeRoot, string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        var distribution = _distribution();
        // Only computes the path; the file may not exist yet.
        return distribution is null ? null : Path.Combine(DirectoryFor(runtimeRoot, version), distribution.ArchiveEntry);
    }

    /// <inheritdoc />
    public async Task<string?> EnsureAsync(
        string runtimeRoot,
        string version,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        var distribution = _distribution();
        if (distribution is null)
        {
            progress?.Report(NoPinnedBuildCopy);
            return null;
        }

        var directory = DirectoryFor(runtimeRoot, version);
        var executable = Path.Combine(directory, distribution.ArchiveEntry);
        // An executable already in place is returned as is, with no new download or check, so
        // later launches cost one existence test.
        if (File.Exists(executable))
            return executable;

        try
        {
            Directory.CreateDirectory(directory);
            // The archive is downloaded into the same version folder as the executable and deleted
            // after extraction.
            var archive = Path.Combine(directory, distribution.ArchiveFileName);
            progress?.Report(FetchingCopy);
            // The artifact record carries the published length and SHA-256, which the downloader
            // is given to check against.
            await _downloader.DownloadAsync(distribution.ToArtifact(), archive, cancellationToken: cancellationToken).ConfigureAwait(false);
            Extract(archive, distribution, executable);
            TryDelete(archive);
            // Checked again because a move that gives up returns without error when a copy already
            // exists at the destination.
            return File.Exists(executable) ? executable : null;
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // An unreachable download site, a drive with no room, a copy another programme holds
            // open: this is said plainly and the work goes on rather than being the thing that fails.
            progress?.Report(CouldNotStageCopy);
            // Any exception above other than the caller's cancellation, including an archive
            // without the expected entry, ends in the
            // CouldNotStageCopy sentence and a null result.
            return null;
        }
    }

    /// <summary>
    /// For runtime root /rt and version 0.9.7 this gives /rt/tools/uv/0.9.7, and on Linux x64 the
    /// executable path is /rt/tools/uv/0.9.7/uv.
    /// </summary>
    private static string DirectoryFor(string runtimeRoot, string version) =>
        Path.Combine(runtimeRoot, ToolsDirectoryName, "uv", version);

    private void Extract(string archivePath, UvDistribution distribution, string destination)
    {
        using var raw = OpenArchive(archivePath);
        // IsZip picks the reader: the Windows build is a zip and the Linux build a gzip-compressed
        // tar.
        if (distribution.IsZip)
        {
            using var archive = new ZipArchive(raw, ZipArchiveMode.Read);
            // Matches the entry's file name without its folder and ignores case; First throws when
            // nothing matches, which EnsureAsync reports as a failure to stage.
            var entry = archive.Entries.First(e => string.Equals(e.Name, distribution.ArchiveEntry, StringComparison.OrdinalIgnoreCase));
            using var content = entry.Open();
            Place(content, destination);
            return;
        }

        using var gzip = new GZipStream(raw, CompressionMode.Decompress);
        using var tar = new TarReader(gzip);
        // Entries are read in order and the first match wins, so later entries are never read.
        while (tar.GetNextEntry() is { } item)
        {
            // Directories, links and other entry types are skipped, so only regular file content
            // is ever written.
            if (item.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile))
                continue;
            // Only the last path segment is compared, case-sensitively, so the executable matches
            // whatever folder the archive nests it in.
            if (!string.Equals(Path.GetFileName(item.Name), distribution.ArchiveEntry, StringComparison.Ordinal))
                continue;

            // A missing data stream writes an empty file rather than failing.
            Place(item.DataStream ?? Stream.Null, destination);
            return;
        }

        // Reached only when no regular file in the tar carries the name.
        throw new InvalidOperationException($"The uv archive did not contain '{distribution.ArchiveEntry}'.");
    }

    /// <summary>
    /// Writes the content beside its destination and only then moves it into place, so the
    /// destination holds a whole program or nothing at all.
    /// </summary>
    /// <remarks>
    /// The staged copy gets a unique name, so it never collides with anything already in the
    /// folder, and a copy that fails to be placed is deleted again.
    /// </remarks>
    private void Place(Stream content, string destination)
    {
        // For a destination ending in uv this gives uv.<32 hex digits>.part in the same folder, so
        // the later move stays within one directory.
        var part = $"{destination}.{Guid.NewGuid():N}.part";
        try
        {
            // CreateNew refuses an existing file, and FileShare.None keeps others from opening the
            // part while it is written.
            using (var staged = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                content.CopyTo(staged);
                // Flushed to disk before the move, so the destination name never points at content
                // still in buffers.
                staged.Flush(flushToDisk: true);
            }

            // Set on the part before the move, so the destination never appears without execute
            // permission.
            MarkExecutable(part);
            MoveWaitingOutARefusal(part, destination);
        }
        catch
        {
            // Any failure, including a move that gives up with no existing copy, removes the part
            // before rethrowing.
            TryDelete(part);
            throw;
        }
    }

    /// <summary>
    /// Retries the move a few times if another process has the destination open.
    /// </summary>
    /// <remarks>
    /// A move that keeps failing gives up; if a copy is already at the destination, that copy is
    /// kept and the staged one deleted, otherwise the failure is rethrown.
    /// </remarks>
    private void MoveWaitingOutARefusal(string part, string destination)
    {
        // owed counts attempts from 1. With three attempts, the first two failures each wait
        // MoveRetryWait, 100 ms by default, and the third decides. Only IOException and
        // UnauthorizedAccessException are retried.
        for (var owed = 1; ; owed++)
        {
            try
            {
                MoveIntoPlace(part, destination);
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // On the last attempt an existing destination is kept and the part is dropped;
                // with no destination the refusal is rethrown.
                if (owed < MoveAttempts)
                    Thread.Sleep(MoveRetryWait);
                else if (File.Exists(destination))
                {
                    TryDelete(part);
                    return;
                }
                else
                    throw;
            }
        }
    }

    /// <summary>
    /// A freshly created file is not executable on these systems on its own, and the launcher
    /// reports a file that cannot be run rather than running it.
    /// </summary>
    private static void MarkExecutable(string path)
    {
        // Windows has no Unix mode to set, and a missing path is skipped rather than thrown on.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || !File.Exists(path))
            return;

        // Owner read, write and execute; group and others read and execute.
        File.SetUnixFileMode(
            path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
            UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
            // Left behind is safe: a partial download never carries the archive entry's name.
        }
    }

}
