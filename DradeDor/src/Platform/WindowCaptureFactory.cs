/*
 * Makes the window capture of this platform. Recording a window needs Windows Graphics Capture;
 * its device half (WindowCaptureDevice) is not in this code, so every platform gets the capture
 * that reports recording a window as unsupported.
 */
namespace DradeDor.Platform;

/// <summary>Makes the window capture of this platform.</summary>
internal static class WindowCaptureFactory
{
    public static IWindowCapture Create() => UnsupportedWindowCapture.Instance;
}
