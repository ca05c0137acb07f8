/*
 * Hears Windows end the session (sign-out, shutdown, or a close for an update) and says so on a
 * process-wide signal, so the worker's runs can tell "Windows ended it" from a failure. A hidden
 * top-level window on its own thread receives WM_QUERYENDSESSION / WM_ENDSESSION; off Windows
 * there is no such message and TryStart returns null.
 */
using System.Runtime.InteropServices;
using Calletec.Infrastructure.Hardware;

namespace Calletec.Worker.Hosting;

/// <summary>The process's one record of the session ending, and why.</summary>
public sealed class SessionEndSignal
{
    /// <summary>The signal this process's worker and runs share.</summary>
    public static SessionEndSignal Process { get; } = new();

    /// <summary>
    /// Stays 0 until the first Signal call sets it to 1, and it is never set back, so the session
    /// can end only once per process.
    /// </summary>
    private int _ended;

    /// <summary>Why the session is ending; null while it is not.</summary>
    public SessionEndReason? Reason { get; private set; }

    /// <summary>Raised once, when the session first says it is ending.</summary>
    public event EventHandler<SessionEndReason>? Ending;

    /// <summary>
    /// A volatile read, so a thread other than the one that signalled sees the flag once it is set;
    /// Reason is written only after the flag flips.
    /// </summary>
    public bool HasEnded => Volatile.Read(ref _ended) != 0;

    public void Signal(SessionEndReason reason)
    {
        // Only the first caller records a reason and raises Ending. A later call, such as
        // WM_ENDSESSION after WM_QUERYENDSESSION, is dropped even when it carries another reason.
        if (Interlocked.Exchange(ref _ended, 1) != 0)
            return;
        Reason = reason;
        // Handlers run on the thread that called Signal; for the window, that is its message pump
        // thread inside Receive.
        Ending?.Invoke(this, reason);
    }
}

/// <summary>The hidden window that hears the session end on Windows.</summary>
public sealed partial class SessionEndWindow : IDisposable
{
    /// <summary>
    /// The Win32 message ids this window handles, and the ENDSESSION flag bits read from lParam.
    /// </summary>
    private const uint WmQueryEndSession = 0x0011;
    private const uint WmEndSession = 0x0016;
    private const uint WmClose = 0x0010;
    private const uint WmDestroy = 0x0002;
    private const long EndSessionCloseApp = 0x1;
    private const long EndSessionLogoff = unchecked((long)0x80000000);

    private readonly SessionEndSignal _signal;
    private readonly Thread _thread;
    /// <summary>
    /// Set by Pump after it has made the window or given up, so TryStart can read _window.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new();
    /// <summary>
    /// Held in a field so the delegate whose function pointer Windows keeps for the class is not
    /// collected while the window exists.
    /// </summary>
    private WndProc? _proc;
    private IntPtr _window;

    private SessionEndWindow(SessionEndSignal signal)
    {
        _signal = signal;
        // A background thread never keeps the process alive. The window is made on this thread
        // because Windows queues a window's messages to the thread that created it.
        _thread = new Thread(Pump) { IsBackground = true, Name = "Calletec session end" };
    }

    /// <summary>Starts listening; null off Windows, or when the window can't be made (said on <paramref name="log"/>).</summary>
    public static SessionEndWindow? TryStart(SessionEndSignal signal, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(signal);
        if (!OperatingSystem.IsWindows())
            return null;
        var window = new SessionEndWindow(signal);
        window._thread.Start();
        // Waits at most five seconds. If the window does not exist by then, the start counts as
        // failed.
        window._ready.Wait(TimeSpan.FromSeconds(5));
        if (window._window != IntPtr.Zero)
            return window;
        log?.Invoke("The worker could not listen for Windows ending the session; a sign-out will read as a failed run.");
        // _window is zero here, so Dispose posts no WM_CLOSE and only releases _ready.
        window.Dispose();
        return null;
    }

    /// <summary>The reason an end-of-session message carries.</summary>
    internal static SessionEndReason ReasonOf(long lParam)
        => (lParam & EndSessionLogoff) != 0 ? SessionEndReason.SignOut
            : (lParam & EndSessionCloseApp) != 0 ? SessionEndReason.CloseForUpdate
            : SessionEndReason.Shutdown;

    /// <summary>
    /// Runs on _thread. It registers the class, creates the window and sets _ready whether creation
    /// worked or not, then pumps messages.
    /// </summary>
    private void Pump()
    {
        try
        {
            _proc = Receive;
            // The class name carries the process id, for example Calletec.SessionEnd.4242.
            var className = "Calletec.SessionEnd." + Environment.ProcessId;
            var windowClass = new WndClassEx
            {
                cbSize = (uint)Marshal.SizeOf<WndClassEx>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
                hInstance = GetModuleHandleW(null),
                lpszClassName = className,
            };
            // A zero atom means registration failed. Returning leaves _window zero, and the
            // finally still wakes TryStart.
            if (RegisterClassExW(ref windowClass) == 0)
                return;
            // A top-level window with zero style and size that is never shown. A message-only
            // window would not receive broadcasts such as WM_QUERYENDSESSION.
            _window = CreateWindowExW(0, className, className, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, windowClass.hInstance, IntPtr.Zero);
        }
        finally
        {
            _ready.Set();
        }

        // Ends when GetMessageW returns 0 for WM_QUIT, or -1 on error. Dispose zeroes _window, so
        // the loop also stops after the message that wakes it.
        while (_window != IntPtr.Zero && GetMessageW(out var message, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref message);
            DispatchMessageW(ref message);
        }
    }

    /// <summary>
    /// Reached through DispatchMessageW on the pump thread.
    /// </summary>
    private IntPtr Receive(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        switch (message)
        {
            case WmQueryEndSession:
                // The logoff bit is tested first. lParam 0x80000000 gives SignOut, 0x1 gives
                // CloseForUpdate, and 0 gives Shutdown; with both bits set the result is SignOut.
                _signal.Signal(ReasonOf(lParam.ToInt64()));
                // Returning 1 lets the session end; the worker never vetoes it.
                return new IntPtr(1);
            // A zero wParam means the end was called off. The signal already raised by the query
            // is not taken back.
            case WmEndSession when wParam != IntPtr.Zero:
                _signal.Signal(ReasonOf(lParam.ToInt64()));
                return IntPtr.Zero;
            // DefWindowProcW turns the WM_CLOSE posted by Dispose into destroying the window.
            // Quitting here makes GetMessageW return 0 so Pump ends.
            case WmDestroy:
                PostQuitMessage(0);
                return IntPtr.Zero;
            default:
                return DefWindowProcW(hwnd, message, wParam, lParam);
        }
    }

    public void Dispose()
    {
        // The exchange lets only one Dispose post WM_CLOSE. Posting lets the window be destroyed
        // on its own thread.
        var window = Interlocked.Exchange(ref _window, IntPtr.Zero);
        if (window != IntPtr.Zero)
            PostMessageW(window, WmClose, IntPtr.Zero, IntPtr.Zero);
        _ready.Dispose();
    }

    /// <summary>
    /// Matches the Win32 WNDPROC signature that Windows calls.
    /// </summary>
    private delegate IntPtr WndProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Field order must match WNDCLASSEXW exactly, and cbSize tells Windows that size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint cbSize;
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    /// <summary>
    /// Field order must match the Win32 MSG structure filled by GetMessageW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int x;
        public int y;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassExW(ref WndClassEx windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern int GetMessageW(out Msg message, IntPtr hwnd, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Msg message);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessageW(ref Msg message);

    [DllImport("user32.dll")]
    private static extern IntPtr DefWindowProcW(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int exitCode);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandleW(string? moduleName);
}
