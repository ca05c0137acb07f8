/*
 * Persists a single timestamp, the latest instant seen, as a small JSON file holding Unix
 * milliseconds, and reads it back as a TimeAnchor. Read and Write both run their file access
 * through WaitingOutOtherHandles, which retries while another handle holds the file until the wait
 * budget is spent. Read turns a missing or damaged file into null but lets a file that stays held
 * propagate. Write creates the folder first and skips the write if the file stays held.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calletec.Core.Licensing.Clock;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// The monotonic time anchor as a file on disk. No locking here: this is a leaf store that reads or
/// writes one small file.
/// </summary>
public sealed class JsonTimeAnchorStore : IMonotonicTimeAnchorStore, ITimeAnchorLocation
{
    /// <summary>
    /// How long one operation waits out another program's hold on the anchor file before giving up.
    /// </summary>
    internal static readonly TimeSpan HeldFileWait = TimeSpan.FromSeconds(1);

    /// <summary>Windows' sharing-violation and lock-violation HRESULTs.</summary>
    private const int WindowsSharingViolation = unchecked((int)0x80070020);
    private const int WindowsLockViolation = unchecked((int)0x80070021);

    /// <summary>Linux's EWOULDBLOCK.</summary>
    private const int LinuxWouldBlock = 11;

    /// <summary>
    /// Retry delays start at 1 ms and double up to the 50 ms cap: 1, 2, 4, 8, 16, 32, then 50 for
    /// every later attempt.
    /// </summary>
    private const int FirstRetryDelayMilliseconds = 1;
    private const int LongestRetryDelayMilliseconds = 50;

    private readonly string _path;
    /// <summary>
    /// Total time one Read or Write may spend retrying a held file; the public constructor passes
    /// HeldFileWait.
    /// </summary>
    private readonly TimeSpan _heldFileWait;

    public JsonTimeAnchorStore(string path) : this(path, HeldFileWait)
    {
    }

    internal JsonTimeAnchorStore(string path, TimeSpan heldFileWait)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // A zero budget is allowed: the retry check then finds elapsed time plus 1 ms over the
        // budget, so a held file fails on the first attempt.
        ArgumentOutOfRangeException.ThrowIfLessThan(heldFileWait, TimeSpan.Zero);
        _path = path;
        _heldFileWait = heldFileWait;
    }

    public string AnchorPath => _path;

    /// <summary>
    /// GetDirectoryName returns null for a root path, and in that case the path itself is reported
    /// as the folder.
    /// </summary>
    public string? Folder => Path.GetDirectoryName(_path) ?? _path;

    public TimeAnchor? Read()
    {
        try
        {
            // A missing file is reported as no anchor right away, without entering the retry loop.
            if (!File.Exists(_path))
            {
                return null;
            }

            // Initialised so it is definitely assigned; the lambda overwrites it once a read
            // succeeds.
            string text = "";
            WaitingOutOtherHandles(openAndTransfer: () => text = ReadWhole(_path));
            // A JSON literal null deserializes to null and reads as no anchor; empty or malformed
            // text throws JsonException, which IsDamage catches.
            var persisted = JsonSerializer.Deserialize(text, InfrastructureJsonContext.Default.PersistedAnchor);
            // FromUnixTimeMilliseconds throws ArgumentOutOfRangeException for values outside its
            // range; since that is an ArgumentException, it is treated as damage.
            return persisted is null
                ? null
                : new TimeAnchor(DateTimeOffset.FromUnixTimeMilliseconds(persisted.MaxSeenUnixMs));
        }
        // Damaged, truncated, unreadable, or naming an instant that cannot be represented: reads as no
        // anchor.
        catch (Exception ex) when (IsDamage(ex))
        {
            return null;
        }
        // A file still held by another handle after the wait propagates, so it is never mistaken for a
        // missing anchor.
    }

    public void Write(TimeAnchor anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);

        // A bare file name has an empty directory part, so no folder is created and the file is
        // resolved against the current directory.
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Serialized before the retry loop, so each attempt only opens the file and writes the
        // bytes.
        var json = JsonSerializer.SerializeToUtf8Bytes(
            new PersistedAnchor(anchor.MaxSeenUtc.ToUnixTimeMilliseconds()),
            InfrastructureJsonContext.Default.PersistedAnchor);

        // The file is truncated and written in place; a file held by another handle is waited out
        // within the budget.
        try
        {
            WaitingOutOtherHandles(openAndTransfer: () =>
            {
                // FileShare.None denies other handles while the bytes are written, so a concurrent
                // Read or Write of the same file gets a sharing failure and retries.
                using var stream = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.None);
                stream.Write(json);
            });
        }
        // Still held past the budget: the write is skipped. Anything else propagates.
        catch (IOException ex) when (IsHeldByAnotherHandle(ex))
        {
        }
    }

    /// <summary>
    /// Runs <paramref name="openAndTransfer"/>, retrying with a doubling delay (capped at
    /// <see cref="LongestRetryDelayMilliseconds"/>) while the file is held by another handle and the
    /// next attempt still falls within the wait budget. Once the budget is spent, the exception
    /// propagates to the caller.
    /// </summary>
    private void WaitingOutOtherHandles(Action openAndTransfer)
    {
        // Elapsed time is measured from here, so time spent inside failed attempts also counts
        // against the budget.
        long started = Stopwatch.GetTimestamp();
        int delayMilliseconds = FirstRetryDelayMilliseconds;
        while (true)
        {
            try
            {
                openAndTransfer();
                return;
            }
            catch (IOException ex) when (IsHeldByAnotherHandle(ex) &&
                                         Stopwatch.GetElapsedTime(started) + TimeSpan.FromMilliseconds(delayMilliseconds) <= _heldFileWait)
            {
            }

            // Reached only after a held-file failure whose next delay still fits the budget. With
            // the default one second, once the delays reach 50 ms, each further wait needs elapsed
            // time plus 50 ms to stay at or under one second.
            Thread.Sleep(delayMilliseconds);
            delayMilliseconds = Math.Min(delayMilliseconds * 2, LongestRetryDelayMilliseconds);
        }
    }

    /// <summary>
    /// Reads the whole file as text, sharing it with other readers.
    /// </summary>
    private static string ReadWhole(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A byte order mark, if present, selects the encoding; otherwise the text is decoded as
        // UTF-8.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// "Another handle has it": on Windows a sharing or lock violation, on Linux EWOULDBLOCK.
    /// </summary>
    private static bool IsHeldByAnotherHandle(IOException ex) =>
        OperatingSystem.IsWindows()
            ? ex.HResult is WindowsSharingViolation or WindowsLockViolation
            : OperatingSystem.IsLinux() && ex.HResult == LinuxWouldBlock;

    /// <summary>
    /// The ways the file cannot be read as an anchor: an I/O failure other than a held file, no rights
    /// to the file, damaged content, or an instant <see cref="DateTimeOffset.FromUnixTimeMilliseconds"/>
    /// cannot represent. A file held by another handle (<see cref="IsHeldByAnotherHandle"/>) is not
    /// damage.
    /// </summary>
    private static bool IsDamage(Exception ex) =>
        ex is IOException ioex
            ? !IsHeldByAnotherHandle(ioex)
            : ex is UnauthorizedAccessException or JsonException or ArgumentException;

    /// <summary>The file's shape.</summary>
    internal sealed record PersistedAnchor([property: JsonPropertyName("maxSeenUnixMs")] long MaxSeenUnixMs);
}
