/*
 * Opens a link by starting a process. Under WSL it tries wslview and then the Windows host's
 * explorer before handing the link to the shell's own handler. Every start goes through the
 * injected start function, which defaults to StartProcess; the WSL test, PATH reader and file test
 * are injected too, so TryOpen's choices depend only on them. Open and TryOpenAsync both run
 * TryOpen on the thread pool, and Open returns at once without the result.
 */
using System.ComponentModel;
using System.Diagnostics;
using DradeDor.Licensing;

namespace DradeDor.Launching;

/// <summary>
/// Opens a link in the default browser.
/// </summary>
/// <remarks>
/// <para>
/// One subprocess per call is the whole of what this needs. There is no cross-runtime
/// API in .NET for it, so the launcher is the smallest local abstraction around the
/// process start, named to say what it does and nothing more.
/// </para>
/// <para>
/// When the platform's handler is not installed the start fails like any other, and
/// <see cref="TryOpen(Uri)"/> reports that honestly.
/// </para>
/// </remarks>
public sealed class ProcessLinkLauncher : ILinkLauncher
{
    /// <summary>
    /// The file's own name on <c>PATH</c>, which is what its classification must find it by.
    /// </summary>
    internal const string WslView = "wslview";

    /// <summary>
    /// WSL's own surface for the host's files, on a mount every WSL guest carries.
    /// </summary>
    internal const string WindowsExplorer = "/mnt/c/Windows/explorer.exe";

    /// <summary>
    /// These four functions are set once by the constructor; the public constructor binds them to
    /// the real process start, the WSL check, the PATH variable and File.Exists.
    /// </summary>
    private readonly Func<ProcessStartInfo, TimeSpan?, bool> _start;
    private readonly Func<bool> _isWsl;
    private readonly Func<string?> _path;
    private readonly Func<string, bool> _isFile;

    /// <summary>
    /// The wait on <see cref="WslView"/>; every other opener is started without a wait.
    /// A <see cref="WslView"/> still running when the wait ends counts as having delegated the link.
    /// </summary>
    internal static readonly TimeSpan WslViewWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Starts the platform's handler for the default web browser and returns without
    /// waiting for the browser itself.
    /// </summary>
    public ProcessLinkLauncher()
        : this(StartProcess, Platform.WslEnvironment.IsLikelyWsl, () => Environment.GetEnvironmentVariable("PATH"), File.Exists)
    {
    }

    /// <param name="start">How the process comes into being, with an optional wait for its exit.</param>
    /// <param name="isWsl">Whether this runs inside WSL.</param>
    /// <param name="path">The <c>PATH</c> to search.</param>
    /// <param name="isFile">Whether a path names an existing file.</param>
    internal ProcessLinkLauncher(
        Func<ProcessStartInfo, TimeSpan?, bool> start,
        Func<bool> isWsl,
        Func<string?> path,
        Func<string, bool> isFile)
    {
        _start = start;
        _isWsl = isWsl;
        _path = path;
        _isFile = isFile;
    }

    /// <summary>
    /// Finds a name among <c>PATH</c>'s absolute entries only; relative entries such as
    /// <c>.</c> depend on the working directory at launch and are skipped.
    /// </summary>
    internal static string? OnAbsolutePath(string name, string? path, Func<string, bool> isFile) =>
        (path ?? string.Empty)
            .Split(':')
            .Where(directory => directory.StartsWith('/'))
            .Select(directory => directory.TrimEnd('/') + "/" + name)
            .FirstOrDefault(isFile);

    /// <summary>
    /// Kicks off the platform-specific web handoff and returns.
    /// </summary>
    /// <param name="uri">The link to open.</param>
    public void Open(Uri uri) => TryOpenAsync(uri);

    /// <summary>
    /// Starts the platform handoff off the calling thread, answering whether the link
    /// reached a handler.
    /// </summary>
    public Task<bool> TryOpenAsync(Uri uri)
    {
        // Checking here makes a null link throw on the caller's thread instead of inside the
        // returned task.
        ArgumentNullException.ThrowIfNull(uri);
        return Task.Run(() => TryOpen(uri));
    }

    /// <summary>
    /// Starts the platform handoff and answers whether the link reached a handler.
    /// </summary>
    public bool TryOpen(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        // Under WSL an HTTPS link goes to wslview first, when it is found on an absolute
        // PATH entry, and is waited on; then to the host's explorer without a wait. If
        // neither takes it, the link falls through to the shell's own handler.
        if (uri.Scheme == Uri.UriSchemeHttps && _isWsl.Invoke())
        {
            // With a PATH of ./bin:/usr/bin/, only /usr/bin/wslview is checked; a null or empty
            // PATH finds nothing, which leaves explorer as the only candidate.
            string? wslview = OnAbsolutePath(WslView, _path.Invoke(), _isFile);
            string[] candidates = wslview is null ? [WindowsExplorer] : [wslview, WindowsExplorer];

            foreach (string executable in candidates)
            {
                // Shell execution is off, so the executable itself is started and the link is
                // passed as its one argument.
                var info = new ProcessStartInfo { FileName = executable, UseShellExecute = false };
                info.ArgumentList.Add(uri.AbsoluteUri);

                // Only the wslview candidate gets the three-second wait, and explorer starts
                // without one; the first start that reports success ends the search.
                if (_start(info, executable == wslview ? WslViewWait : null))
                {
                    return true;
                }
            }
        }

        // Reached for every non-HTTPS link, for any link outside WSL, or when both WSL candidates
        // fail; the link itself becomes the file the shell opens, with no wait.
        return _start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }, null);
    }

    internal static bool StartProcess(ProcessStartInfo info, TimeSpan? wait)
    {
        try
        {
            using var process = Process.Start(info);
            var timeout = wait ?? Timeout.InfiniteTimeSpan;
            // Without a wait, any start counts as success. With a wait, a process still running
            // when the wait ends counts, and one that has exited counts only with exit code 0, so
            // a wslview that exits 1 within three seconds passes the link on to explorer.
            return wait is null || process is null || !process.WaitForExit(timeout) || process.ExitCode == 0;
        }
        catch (Exception exception) when (
            exception is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            // Only these three start failures become false; any other exception reaches the
            // caller.
            return false;
        }
    }
}
