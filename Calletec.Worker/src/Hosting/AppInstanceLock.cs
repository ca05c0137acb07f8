/*
 * Builds and holds a per-install single-instance guard. PathFor hashes the install path into a
 * guard name: either a session-local named mutex on Windows or a lock-file path in a per-user
 * folder. TryAcquire picks the mutex or file route from that name. Acquire wraps TryAcquire with a
 * hand-over: when another holder is seen, it runs the caller's callback and polls until the guard
 * frees or the wait runs out. A held guard wraps either an open FileStream with no sharing or an
 * owned Mutex, and Dispose lets go of whichever it holds. A guard that cannot be made comes back
 * as null with heldElsewhere false, so the caller still opens.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Calletec.Worker.Hosting;

/// <summary>
/// The one-window guard: held by a running window, it says at most one Calletec
/// runs against this install.
/// </summary>
/// <remarks>
/// On Windows the guard is a session-local named Mutex (<see cref="MutexPrefix"/>). Elsewhere
/// the guard is an exclusive file lock in the per-user <see cref="LockFolder"/>: the kernel
/// drops it when the process exits, clean or not, so there is never a lock whose only proof of
/// life is a file left behind.
/// </remarks>
public sealed class AppInstanceLock : IDisposable
{
    /// <summary>
    /// The Windows mutex name prefix. Keep in step with the installer's
    /// WindowGuardPrefix — it probes the same mutex.
    /// </summary>
    public const string MutexPrefix = @"Local\Calletec.Window.";

    /// <summary>EAGAIN on Linux: the lock is held — the normal "another window has it" answer.</summary>
    private const int LinuxLockHeld = 11;
    /// <summary>EAGAIN AND EWOULDBLOCK on the BSDs and macOS — same answer, different constant.</summary>
    private const int BsdLockHeld = 35;
    /// <summary>HRESULT ERROR_SHARING_VIOLATION: another window holds the open lock file (Windows).</summary>
    private const int WindowsSharingViolation = unchecked((int)0x80070020);
    /// <summary>HRESULT ERROR_LOCK_VIOLATION: another window holds a byte-range lock (Windows).</summary>
    private const int WindowsLockViolation = unchecked((int)0x80070021);

    /// <summary>Progress polling for the hand-over wait.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Exactly one of _stream and _mutex is set, by whichever constructor ran. Dispose swaps each
    /// to null atomically, so a second Dispose finds nothing and does nothing.
    /// </summary>
    private FileStream? _stream;
    private Mutex? _mutex;

    private AppInstanceLock(FileStream stream, string name)
    {
        _stream = stream;
        Name = name;
    }

    private AppInstanceLock(Mutex mutex, string name)
    {
        _mutex = mutex;
        Name = name;
    }

    /// <summary>The guard's name — the mutex name or the lock file's path.</summary>
    public string Name { get; }

    /// <summary>The per-user folder of lock files, or null if no per-user folder is known.</summary>
    public static string? LockFolder()
    {
        // XDG_RUNTIME_DIR is the FreeDesktop per-user runtime folder — user-private, cleaned
        // on logout — and the guard folder sits inside it.
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // Only a non-empty, fully qualified runtime folder is used. A relative value would resolve
        // against the current directory, so it falls through to the application data folder
        // instead.
        if (runtime is { Length: > 0 } && Path.IsPathFullyQualified(runtime))
        {
            return Path.Combine(runtime, "calletec");
        }

        // Otherwise the per-user local application data folder.
        var data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        // DoNotVerify returns the path without checking that it exists, which is fine because
        // TryAcquireFile creates the folder later. An empty result gives null, and PathFor then
        // uses a run folder beside the app.
        return string.IsNullOrEmpty(data) ? null : Path.Combine(data, "calletec-run");
    }

    /// <summary>
    /// The guard's name for an install — the Windows mutex name, or the lock file's path under
    /// <paramref name="folder"/> (default <see cref="LockFolder"/>, else next to the app). One window
    /// per install, not per account or host: two installs side by side are two windows.
    /// </summary>
    public static string PathFor(string installKey, string? folder = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installKey);
        // The full path with its trailing separator trimmed makes a folder spelled with or without
        // a final slash, or relatively, give one key, so all those spellings share one guard.
        var key = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installKey));
        if (OperatingSystem.IsWindows())
        {
            // Windows paths are case-insensitive, so the key is too.
            key = key.ToUpperInvariant();
        }

        // The key's UTF-8 SHA-256 is hex-encoded, cut to its first 16 characters (64 bits) and
        // lowercased, so names have a fixed length and hold no path characters. A given folder
        // forces a lock-file path even on Windows. With no folder, Windows gets the mutex name,
        // and other systems get window-<hash>.lock under LockFolder, or else under a run folder
        // next to the app.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant();
        return folder is not null || !OperatingSystem.IsWindows()
            ? Path.Combine(folder ?? LockFolder() ?? Path.Combine(AppContext.BaseDirectory, "run"), $"window-{hash}.lock")
            : MutexPrefix + hash;
    }

    /// <summary>
    /// Try to become this install's window. Null means another window holds it — <paramref name="heldElsewhere"/>
    /// says whether one was actually seen there (false when the guard could not be made at all):
    /// the acquirer then just opens one anyway, because "one window" must not turn into "no window".
    /// </summary>
    public static AppInstanceLock? TryAcquire(string name, out bool heldElsewhere)
        => TryAcquire(name, out heldElsewhere, null);

    /// <summary>Like <see cref="TryAcquire(string,out bool)"/>, saying why on <paramref name="log"/> when the guard could not be used at all.</summary>
    public static AppInstanceLock? TryAcquire(string name, out bool heldElsewhere, Action<string>? log)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Both checks are needed. A mutex-prefixed name becomes a mutex only on Windows, and any
        // other name, including a lock-file path on Windows, takes the file route.
        if (name.StartsWith(MutexPrefix, StringComparison.Ordinal) && OperatingSystem.IsWindows())
        {
            return TryAcquireMutex(name, out heldElsewhere, log);
        }

        return TryAcquireFile(name, out heldElsewhere, log);
    }

    /// <summary>
    /// Like <see cref="TryAcquire(string,out bool)"/>, but when the guard is held, call
    /// <paramref name="whenHeld"/> (to ask the holder to leave) and take the guard once it has.
    /// Null means the guard could not be settled — held by a window that would not leave within
    /// <paramref name="handOver"/>, or unable to be made — and <paramref name="refused"/> tells the
    /// two apart: refuse the launch, or open one anyway.
    /// </summary>
    public static AppInstanceLock? Acquire(
        string name,
        TimeSpan handOver,
        Action? whenHeld,
        out bool refused,
        Action<string>? log = null)
    {
        refused = false;
        // A first try that succeeds returns at once, without calling whenHeld or waiting.
        var first = TryAcquire(name, out var held, log);
        if (first is not null)
        {
            return first;
        }

        // Guard could not be made at all: nobody is running here that can be asked, and opening one
        // anyway is the only sane answer (hand-over has nothing to hand over to).
        if (!held)
        {
            return null;
        }

        // The callback runs once, before polling starts. Each poll then sleeps 250 ms before
        // retrying, so a two-second handOver allows about eight retries, and a zero or negative
        // handOver skips the loop and refuses straight away.
        whenHeld?.Invoke();
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < handOver)
        {
            Thread.Sleep(PollInterval);
            var next = TryAcquire(name, out held, log);
            // The loop stops on a cleared held flag rather than on a non-null result. If the guard
            // becomes unmakeable during the wait, next is null with held false; that null is
            // returned with refused still false, so the caller opens anyway.
            if (!held)
            {
                return next;
            }
        }

        // This is reached only when every poll within the wait still saw another holder.
        refused = true;
        return null;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposing the stream closes the handle, and with it the exclusive open that kept the
        // next launch out.
        Interlocked.Exchange(ref _stream, null)?.Dispose();

        // Releasing from a thread that does not own the mutex raises; the OS frees it with the
        // process.
        var mutex = Interlocked.Exchange(ref _mutex, null);
        if (mutex is not null)
        {
            try
            {
                // Release runs before Dispose so that ownership is given up while the handle is
                // still open.
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Not ours to release: leave it.
            }

            mutex.Dispose();
        }
    }

    private static AppInstanceLock? TryAcquireMutex(string name, out bool heldElsewhere, Action<string>? log)
    {
        // heldElsewhere starts false, so every early return reports that no holder was seen.
        heldElsewhere = false;
        Mutex mutex;
        try
        {
            // initiallyOwned: false — the guard is taken by the wait below.
            mutex = new Mutex(false, name);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException or ArgumentException)
        {
            log?.Invoke($"The one-window guard '{name}' could not be made ({e.GetType().Name}: {e.Message}), so this window opens without it.");
            return null;
        }

        bool owned;
        try
        {
            // A zero timeout makes WaitOne a non-blocking probe: true means this process now owns
            // the mutex, false means another process holds it.
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The holder died without letting go — the guard is ours now.
            owned = true;
        }

        if (owned)
        {
            return new AppInstanceLock(mutex, name);
        }

        // The handle is closed on the held path because no guard object will own it.
        mutex.Dispose();
        heldElsewhere = true;
        return null;
    }

    private static AppInstanceLock? TryAcquireFile(string path, out bool heldElsewhere, Action<string>? log)
    {
        heldElsewhere = false;
        try
        {
            // A path with no parent folder throws a plain IOException whose code matches none of
            // the held codes. It therefore lands in the general catch and is logged as unmakeable,
            // not as held.
            var directory = Path.GetDirectoryName(Path.GetFullPath(path))
                ?? throw new IOException("The lock has no folder.");

            // A link in the path could redirect the guard elsewhere, so refuse the guard when
            // either the folder or the file is a link.
            if (IsLink(directory) || IsLink(path))
            {
                log?.Invoke($"The one-window guard '{path}' is reached through a link, which is not followed, so this window opens without it.");
                return null;
            }

            // CreateDirectory makes any missing parents too, so a fresh runtime or data folder
            // needs no separate step.
            if (!Directory.Exists(directory))
            {
                // Created private (0700) on POSIX, where "user-private" is the whole point of the
                // folder: a default-mode folder in a shared location would let another local user
                // make their own lock live at this very path — then ours could never be taken.
                if (OperatingSystem.IsWindows())
                {
                    Directory.CreateDirectory(directory);
                }
                else
                {
                    // Only a newly created folder gets the private mode; a folder that already
                    // exists is used as found.
                    Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }
            }

            // FileShare.None is the lock itself: a second open of the same file fails while this
            // stream lives, and the resulting IOException is sorted by IsHeldByAnother.
            // OpenOrCreate reuses a file left from an earlier run, so a leftover file never blocks
            // a launch.
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return new AppInstanceLock(stream, path);
        }
        catch (IOException e) when (IsHeldByAnother(e))
        {
            // EAGAIN/EWOULDBLOCK at open is the lock contended; the sharing-violation HRESULTs are
            // the open itself losing to a holder that has exclusive access — the same story seen
            // from the different platforms.
            // IOException exactly, NOT its subclasses: DirectoryNotFoundException / FileNotFoundException
            // extend IOException too, and a path blocked by a file named like the folder is a
            // persistent condition no hand-over fixes.
            heldElsewhere = true;
            // Callers such as Acquire read this held answer as a reason to ask the holder to leave
            // and retry, rather than to open unguarded.
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The folder or file could not be made at all (unwritable data folder, read-only media):
            // one window must not turn into no window — the same fallback as a refused mutex. The
            // visible line says which guard and why.
            log?.Invoke($"The one-window guard '{path}' could not be made ({e.GetType().Name}: {e.Message}), so this window opens without it.");
            // The same null as the held case, but with heldElsewhere still false, which is what
            // tells Acquire not to wait.
            return null;
        }
    }

    /// <summary>The open that says another window holds the lock (see the comment at the call).</summary>
    private static bool IsHeldByAnother(IOException ex)
    {
        // This combines an exact-type check with per-platform codes. For example, on Linux an
        // IOException with HResult 11 counts as held, while a FileNotFoundException never does,
        // whatever its code.
        return ex.GetType() == typeof(IOException)
            && (OperatingSystem.IsWindows()
                ? ex.HResult is WindowsSharingViolation or WindowsLockViolation
                : ex.HResult is LinuxLockHeld or BsdLockHeld);
    }

    /// <summary>True when the directory entry is a symbolic link or other reparse point.</summary>
    private static bool IsLink(string path)
    {
        // A path that exists as a directory gets a DirectoryInfo. Anything else, including a
        // missing path, gets a FileInfo, whose LinkTarget is null and Exists false, so a lock file
        // not yet created is not taken for a link.
        var entry = Directory.Exists(path)
            ? (FileSystemInfo)new DirectoryInfo(path)
            : new FileInfo(path);

        // Exists is checked first, so Attributes is read only for an entry that is there.
        try
        {
            // Prefer LinkTarget; keep the reparse-point check for Windows reparse cases.
            return entry.LinkTarget is not null || entry.Exists && entry.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (IOException)
        {
            // Reading the entry failed — treat it as a link so the caller falls back rather than
            // opening through an ambiguous path.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Same stance as IOException above.
            return true;
        }
    }
}
