/*
 * Defines the data that window capture works with: a window that can be listed, one captured BGRA
 * frame, and an exception that carries a failed call's HRESULT. Callers get windows from an
 * IWindowCapture, then either take a single snapshot within a timeout or start a session for the
 * chosen window. Where capture is unsupported, one shared instance lists nothing and returns null
 * from both snapshot and start, so callers must read null as no frame and no session.
 */
using System;
using System.Collections.Generic;

namespace DradeDor.Platform;

/// <summary>
/// A capture call that did not complete: a failed Windows call, or a window whose contents could not be read.
/// </summary>
public sealed class CaptureCallFailedException : Exception
{
    /// <summary>Builds a new instance.</summary>
    public CaptureCallFailedException()
    {
    }

    /// <summary>Builds a new instance.</summary>
    public CaptureCallFailedException(string message)
        : base(message)
    {
    }

    /// <summary>Builds a new instance.</summary>
    public CaptureCallFailedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>Builds a new instance from the HRESULT of the failed call.</summary>
    public CaptureCallFailedException(int hresult)
        : base($"A window capture call failed with HRESULT 0x{hresult:X8}.")
    {
        // Setting HResult keeps the numeric code readable by handlers as well as in the message;
        // for example, an hresult of -1 formats as 0xFFFFFFFF.
        HResult = hresult;
    }
}

/// <summary>
/// A window that can be captured: its handle, its title, its application and whether it is minimised.
/// </summary>
internal sealed record CapturableWindow(nint Handle, string Title, string App, bool IsMinimised);

/// <summary>
/// One captured picture: BGRA, pixel by pixel, tightly packed.
/// </summary>
internal sealed class CapturedFrame
{
    /// <summary>
    /// Builds a new instance.
    /// </summary>
    /// <param name="width">The width, in pixels.</param>
    /// <param name="height">The height, in pixels.</param>
    /// <param name="bgra">The pixels, four bytes a pixel in blue, green, red and alpha order, rows top to bottom.</param>
    public CapturedFrame(int width, int height, byte[] bgra)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // The checked product makes an oversized width × height × 4 throw OverflowException
        // instead of wrapping round to a small size that a short array could match; for example, 2
        // × 3 pixels needs exactly 24 bytes.
        if (bgra.Length != checked(width * height * 4))
        {
            throw new ArgumentException("The pixels are not width × height × 4 bytes.", nameof(bgra));
        }

        // The array is stored by reference, not copied, so anything the caller later writes into
        // it shows up in this frame.
        Width = width;
        Height = height;
        Bgra = bgra;
    }

    /// <summary>The width, in pixels.</summary>
    public int Width { get; }

    /// <summary>The height, in pixels.</summary>
    public int Height { get; }

    /// <summary>The pixels, four bytes a pixel in blue, green, red and alpha order, rows top to bottom.</summary>
    public byte[] Bgra { get; }
}

/// <summary>
/// Where window capture is not supported, nothing is captured: every call is <c>null</c> and nothing is listed.
/// </summary>
internal sealed class UnsupportedWindowCapture : IWindowCapture
{
    /// <summary>The shared instance.</summary>
    public static UnsupportedWindowCapture Instance { get; } = new();

    /// <inheritdoc />
    public bool IsSupported => false;

    /// <inheritdoc />
    public IReadOnlyList<CapturableWindow> ListWindows() => Array.Empty<CapturableWindow>();

    /// <inheritdoc />
    public CapturedFrame? Snapshot(CapturableWindow window, TimeSpan timeout) => null;

    /// <inheritdoc />
    public IWindowCaptureSession? Start(CapturableWindow window) => null;
}

/// <summary>Lists the windows that can be recorded and records one.</summary>
internal interface IWindowCapture
{
    /// <summary>Whether this platform can record a window at all.</summary>
    public bool IsSupported { get; }

    public IReadOnlyList<CapturableWindow> ListWindows();

    /// <summary>One picture of <paramref name="window"/>, or null when none came within <paramref name="timeout"/>.</summary>
    public CapturedFrame? Snapshot(CapturableWindow window, TimeSpan timeout);

    /// <summary>Starts recording <paramref name="window"/>; null when it cannot be recorded.</summary>
    public IWindowCaptureSession? Start(CapturableWindow window);
}
