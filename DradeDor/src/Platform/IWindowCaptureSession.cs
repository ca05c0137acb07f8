/*
 * One window being recorded: the newest frame when one has arrived, and whether the window has
 * closed. Disposing it stops the recording.
 */
namespace DradeDor.Platform;

/// <summary>A running recording of one window.</summary>
internal interface IWindowCaptureSession : IDisposable
{
    /// <summary>Whether the window went away.</summary>
    public bool IsClosed { get; }

    /// <summary>The newest frame, or null when none arrived since the last.</summary>
    public CapturedFrame? TryGetFrame();
}
