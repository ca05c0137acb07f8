/*
 * Picks the window capture for this computer. The Windows capture session (WindowCaptureSession)
 * stays out of the build while its Direct3D device is missing, so every computer gets the capture
 * that lists nothing, and the recording screen says it cannot record windows here.
 */
namespace DradeDor.Platform;

/// <summary>Makes the <see cref="IWindowCapture"/> the recording screen uses.</summary>
internal static class WindowCaptureFactory
{
    public static IWindowCapture Create() => UnsupportedWindowCapture.Instance;
}
