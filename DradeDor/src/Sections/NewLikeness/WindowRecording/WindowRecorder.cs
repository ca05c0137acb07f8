/*
 * Turns a window capture session into time-named JPEG frames on disk. Each Tick reads the latest
 * frame, counts it, checks the kept area for blackness and saves the cut area. The kind of tick
 * reports whether the window closed, had no frame, changed size, looks protected from capture, or
 * was kept. Black frames are tallied across the whole recording, so IsMostlyBlack can judge it at
 * the end.
 */
using DradeDor.Platform;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>
/// Reads frames from a captured window, cuts them to the kept area and saves them as JPEG files.
/// </summary>
internal sealed class WindowRecorder : IDisposable
{
    /// <summary>How long between frames.</summary>
    internal static readonly TimeSpan Every = TimeSpan.FromMilliseconds(250);

    /// <summary>The frames read before deciding whether the window is protected from capture.</summary>
    internal const int ProtectedAfter = 12;

    /// <summary>The most frames that may be lit for the window to count as protected.</summary>
    internal const int ProtectedLitAtMost = 1;

    /// <summary>The share of black frames above which the recording counts as mostly black.</summary>
    internal const double ProtectedShareAtStop = 0.5;

    private readonly IWindowCaptureSession _session;
    private readonly string _folder;

    private bool _disposed;

    public WindowRecorder(IWindowCaptureSession session, int width, int height, KeptArea area, string folder)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        _session = session;
        _folder = folder;

        Directory.CreateDirectory(folder);

        WindowWidth = width;
        WindowHeight = height;
        // The area is fitted to the window at once, so it lies inside the window before any frame
        // is cut.
        Area = area.Within(width, height);
    }

    /// <summary>The window's width.</summary>
    public int WindowWidth { get; private set; }

    /// <summary>The window's height.</summary>
    public int WindowHeight { get; private set; }

    /// <summary>The area kept.</summary>
    public KeptArea Area { get; private set; }

    /// <summary>The frames kept.</summary>
    public int Kept { get; private set; }

    /// <summary>The frames read.</summary>
    public int Read { get; private set; }

    /// <summary>The frames that came back black.</summary>
    public int Black { get; private set; }

    /// <summary>The folder the frames are kept in.</summary>
    public string Folder => _folder;

    /// <summary>
    /// Whether most of the frames read are black.
    /// </summary>
    public bool IsMostlyBlack => Read > 0 && (double)Black / Read > ProtectedShareAtStop;

    /// <summary>Reads the window's latest frame and saves the kept area of it.</summary>
    public RecorderTick Tick(TimeSpan at)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_session.IsClosed)
        {
            return new RecorderTick(RecorderTickKind.Closed, null, null, null, at);
        }

        var window = _session.TryGetFrame();
        if (window is null)
        {
            return new RecorderTick(RecorderTickKind.Nothing, null, null, null, at);
        }

        // A resized frame is neither counted nor saved. WindowWidth and WindowHeight keep the old
        // size, so every Tick returns Resized until GoOn sets the new one.
        if (window.Width != WindowWidth || window.Height != WindowHeight)
        {
            return new RecorderTick(RecorderTickKind.Resized, window, null, null, at);
        }

        Read++;

        if (FrameReading.IsBlack(window, Area))
        {
            // IsMostlyBlack needs more than half of the frames read to be black: 6 black out of 10
            // counts, while 5 out of 10 does not.
            Black++;
        }

        // This check runs only at the twelfth frame read. With at most one lit frame, meaning 11
        // or 12 of the first 12 are black, the window counts as protected and this frame is not
        // saved.
        if (Read == ProtectedAfter && Read - Black <= ProtectedLitAtMost)
        {
            return new RecorderTick(RecorderTickKind.Protected, window, null, null, at);
        }

        var cut = FrameReading.Cut(window, Area);
        long stamp = (long)at.TotalMilliseconds;
        // FrameName pads the stamp to eight digits, so 1250 ms gives frame-00001250ms.jpg. Names
        // then sort as text in time order up to 99,999,999 ms.
        var path = Path.Combine(_folder, FrameName(stamp));

        File.WriteAllBytes(path, FrameReading.Jpeg(cut, 92));
        Kept++;

        return new RecorderTick(RecorderTickKind.Kept, window, cut, path, at);
    }

    /// <summary>Carries on with a new area after a resize, keeping the frames before it.</summary>
    public void GoOn(int width, int height, KeptArea area)
    {
        // The counts are left as they are, so Kept, Read, Black and IsMostlyBlack carry on across
        // the resize.
        WindowWidth = width;
        WindowHeight = height;
        Area = area.Within(width, height);
    }

    /// <summary>The name a frame at a time is kept under, sorting in capture order.</summary>
    public static string FrameName(long milliseconds)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"frame-{milliseconds:D8}ms.jpg");

    public void Dispose()
    {
        // A repeated Dispose does nothing, so the session is disposed only once. A Tick after
        // Dispose throws ObjectDisposedException.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _session.Dispose();
    }
}
