/*
 * Runs one window's capture for as long as it lasts. TryStart builds the capture item, a frame
 * pool sized to the window and a session, then starts delivery. TryGetFrame polls the pool for its
 * newest frame and copies it through a CPU-readable staging texture into a CapturedFrame of
 * tightly packed 4-byte pixels, and Dispose closes and releases everything. Every call into the
 * capture objects goes through WindowsGraphicsCapture.OnMta. _gate serialises frame reads against
 * disposal, and the shared device's ContextGate serialises use of its immediate context. Failures
 * of the kinds IsCaptureFailure lists are reported to the device and become null results, and
 * IsClosed tells the owner when to build a new session.
 */
using System.Runtime.InteropServices;

namespace DradeDor.Platform;

/// <summary>
/// One window's running capture: a GraphicsCaptureSession delivering frames into a FreeThreaded
/// Direct3D11CaptureFramePool, which is the one way to receive them without a dispatcher queue.
/// New frames arrive even for a fully occluded window.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowCaptureSession : IWindowCaptureSession
{
    /// <summary>
    /// Direct3D 11 usage, CPU-access and map-type values used to make a CPU-readable copy of a
    /// frame and to read it.
    /// </summary>
    private const uint UsageStaging = 3;
    private const uint CpuAccessRead = 0x0002_0000;
    private const int MapRead = 1;

    /// <summary>
    /// The window being captured; IsClosed checks on every call that it still exists.
    /// </summary>
    private readonly nint _window;
    private readonly WindowCaptureDevice _device;

    /// <summary>
    /// Built in Begin and possibly only partly set if Begin throws; Dispose releases whichever
    /// exist.
    /// </summary>
    private WindowCaptureInterop.IGraphicsCaptureItem _item;
    private WindowCaptureInterop.IDirect3D11CaptureFramePool _pool;
    private WindowCaptureInterop.IGraphicsCaptureSession _session;
    /// <summary>
    /// Reused across frames by StagingFor; _stagingDesc records the description it was made with.
    /// </summary>
    private WindowCaptureInterop.ID3D11Texture2D _staging;
    private WindowCaptureInterop.Texture2DDesc _stagingDesc;
    /// <summary>
    /// The size the pool's buffers were last made at, compared with each frame's content size to
    /// decide on Recreate.
    /// </summary>
    private WindowCaptureInterop.SizeInt32 _poolSize;
    /// <summary>
    /// Set after a capture failure in TryGetFrame; from then on TryGetFrame returns null and
    /// IsClosed reports true.
    /// </summary>
    private bool _failed;
    private bool _disposed;
    /// <summary>
    /// Guards the fields above across TryGetFrame, Dispose and IsClosed.
    /// </summary>
    private readonly Lock _gate = new();

    private WindowCaptureSession(nint window, WindowCaptureDevice device)
    {
        _window = window;
        _device = device;
    }

    /// <summary>True once the window has gone or the session has failed - the owner's cue to replace it.</summary>
    public bool IsClosed
    {
        get
        {
            using (_gate.EnterScope())
            {
                // A window that no longer exists closes the session even before any frame read has
                // failed.
                return _disposed || _failed || !WindowList.Exists(_window);
            }
        }
    }

    /// <summary>Starts capture of the window; <c>null</c> if the window cannot be captured now.</summary>
    public static WindowCaptureSession TryStart(nint window, WindowCaptureDevice device)
    {
        return WindowsGraphicsCapture.OnMta(() =>
        {
            // A missing or minimised window gives null before any capture object is made.
            if (!WindowList.Exists(window) || WindowList.IsMinimised(window))
            {
                return null;
            }

            var session = new WindowCaptureSession(window, device);
            try
            {
                session.Begin();
                return session;
            }
            catch (Exception failure) when (IsCaptureFailure(failure))
            {
                // Disposing the half-built session releases whatever Begin got before it threw,
                // since the release helpers accept null fields.
                device.NoteFailure(failure);
                session.Dispose();
                return null;
            }
        });
    }

    public CapturedFrame TryGetFrame()
    {
        return WindowsGraphicsCapture.OnMta(() =>
        {
            using (_gate.EnterScope())
            {
                // _pool is null after Dispose, or when Begin never reached the pool.
                if (_disposed || _failed || _pool is null)
                {
                    return null;
                }

                try
                {
                    // Also returns null when no frame is queued.
                    return TakeNewest();
                }
                catch (Exception failure) when (IsCaptureFailure(failure))
                {
                    _device.NoteFailure(failure);
                    // One failure ends the session for good; the owner sees it through IsClosed
                    // and replaces it.
                    _failed = true;
                    return null;
                }
            }
        });
    }

    public void Dispose()
    {
        // Marking _disposed under the gate lets only the first caller go on to the close,
        // which runs on the MTA.
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // The capture session and frame pool are free-threaded Windows.Foundation.IClosable
        // objects: they are closed before their wrappers are released, rather than leaving the
        // shut-down to whichever thread happens to drop the last reference.
        WindowsGraphicsCapture.OnMta(() =>
        {
            // Taking the gate again waits out any TryGetFrame already inside it, so nothing is
            // released in the middle of a copy.
            using (_gate.EnterScope())
            {
                // The session is closed before the pool it delivers into, and each field is
                // cleared so that no released wrapper is used again.
                WindowCaptureInterop.CloseAndRelease(_session);
                _session = null;
                WindowCaptureInterop.CloseAndRelease(_pool);
                _pool = null;
                WindowCaptureInterop.Release(_item);
                _item = null;
                WindowCaptureInterop.Release(_staging);
                _staging = null;
            }

            return true;
        });
    }

    /// <summary>Failures that mean this window's capture is over rather than a defect to surface.</summary>
    internal static bool IsCaptureFailure(Exception failure)
    {
        // Anything else, such as an OverflowException from sizing the pixel buffer, propagates to
        // the caller.
        return failure is COMException or CaptureCallFailedException or InvalidCastException
            or ArgumentException or UnauthorizedAccessException or NotImplementedException or InvalidOperationException;
    }

    private void Begin()
    {
        var interop = WindowCaptureInterop.GetActivationFactory(
            WindowCaptureInterop.CaptureItemClass, WindowCaptureInterop.IidCaptureItemInterop);
        try
        {
            var iid = WindowCaptureInterop.IidCaptureItem;
            // The factory is needed only to make the item, so it is released straight after.
            WindowCaptureInterop.Check(((WindowCaptureInterop.IGraphicsCaptureItemInterop)interop)
                .CreateForWindow(_window, ref iid, out var item));
            _item = (WindowCaptureInterop.IGraphicsCaptureItem)item;
        }
        finally
        {
            WindowCaptureInterop.Release(interop);
        }

        WindowCaptureInterop.Check(_item.GetSize(out var size));
        // A window with no area is refused here; InvalidOperationException is one of the kinds
        // IsCaptureFailure accepts, so TryStart returns null for it.
        if (size.Width <= 0 || size.Height <= 0)
        {
            throw new InvalidOperationException("The window has no size to read.");
        }

        var statics = WindowCaptureInterop.GetActivationFactory(
            WindowCaptureInterop.FramePoolClass, WindowCaptureInterop.IidFramePoolStatics2);
        try
        {
            // The pool starts at the item's size with the device's WinRT device, BGRA8 and
            // PoolBuffers, the same values Recreate uses later.
            WindowCaptureInterop.Check(((WindowCaptureInterop.IDirect3D11CaptureFramePoolStatics2)statics)
                .CreateFreeThreaded(
                    _device.WinRTDevice,
                    WindowCaptureInterop.PixelFormatBgra8,
                    WindowCaptureInterop.PoolBuffers,
                    size,
                    out var pool));
            _pool = pool;
            _poolSize = size;
        }
        finally
        {
            WindowCaptureInterop.Release(statics);
        }

        // The session needs both the pool it fills and the item it watches.
        WindowCaptureInterop.Check(_pool.CreateCaptureSession(_item, out var session));
        _session = session;

        // Cursor capture and the yellow capture border are per-session opt-outs on builds that
        // have them; a build without the interface is left as it is.
        try
        {
            ((WindowCaptureInterop.IGraphicsCaptureSession2)(object)_session)
                .SetIsCursorCaptureEnabled(0);
        }
        catch (InvalidCastException)
        {
        }

        // The cast through object queries the session for IGraphicsCaptureSession3; when the
        // session lacks it, the InvalidCastException is swallowed and the border setting is not
        // touched.
        try
        {
            ((WindowCaptureInterop.IGraphicsCaptureSession3)(object)_session).SetIsBorderRequired(0);
        }
        catch (InvalidCastException)
        {
        }

        // Started only after both opt-outs, so the chosen settings apply from the first frame.
        WindowCaptureInterop.Check(_session.StartCapture());
    }

    /// <summary>
    /// Takes the newest frame: queued frames are history, not work to do, so everything older is
    /// discarded and the newest is copied - the window's current content is the point, not its
    /// content over the last instant.
    /// </summary>
    private CapturedFrame TakeNewest()
    {
        WindowCaptureInterop.IDirect3D11CaptureFrame newest = null;
        var size = new WindowCaptureInterop.SizeInt32();

        try
        {
            while (true)
            {
                // A successful call with a null frame means the queue is empty.
                WindowCaptureInterop.Check(_pool.TryGetNextFrame(out var next));
                if (next is null)
                {
                    break;
                }

                // Each older frame is closed as soon as a newer one replaces it: with frames A and
                // B queued, A is closed when B arrives, the empty result then ends the loop, and B
                // is copied.
                WindowCaptureInterop.CloseAndRelease(newest);
                newest = next;
            }

            if (newest is null)
            {
                return null;
            }

            // The content size, not the surface size, decides how much is copied and whether the
            // pool is rebuilt.
            WindowCaptureInterop.Check(newest.GetContentSize(out size));
            return Copy(newest, size);
        }
        finally
        {
            // The frame is closed before any Recreate, whether the copy succeeded, returned null
            // or threw.
            WindowCaptureInterop.CloseAndRelease(newest);

            // Example: with a pool made at 800x600 and a window grown to 1024x768, Copy returns
            // null and the pool is recreated at 1024x768, so the next call copies full frames; a
            // shrink to 640x480 copies the smaller area and also rebuilds the pool. A zero size,
            // left when no frame was taken, skips this step.
            if (newest is not null && size.Width > 0 && size.Height > 0
                && (size.Width != _poolSize.Width || size.Height != _poolSize.Height))
            {
                WindowCaptureInterop.Check(_pool.Recreate(_device.WinRTDevice,
                    WindowCaptureInterop.PixelFormatBgra8, WindowCaptureInterop.PoolBuffers, size));
                _poolSize = size;
            }
        }
    }

    /// <summary>Copies one frame's content out of its GPU texture into managed memory, row by row.</summary>
    private CapturedFrame Copy(WindowCaptureInterop.IDirect3D11CaptureFrame frame, WindowCaptureInterop.SizeInt32 content)
    {
        WindowCaptureInterop.Check(frame.GetSurface(out var surface));

        // Both the surface and the texture narrowed from it are released in the finally.
        WindowCaptureInterop.ID3D11Texture2D texture = null;
        try
        {
            var iid = WindowCaptureInterop.IidTexture2D;
            WindowCaptureInterop.Check(((WindowCaptureInterop.IDirect3DDxgiInterfaceAccess)surface)
                .GetInterface(ref iid, out var instance));
            // Wrap keeps a managed wrapper and releases the pointer reference that GetInterface
            // handed over.
            texture = WindowCaptureInterop.Wrap<WindowCaptureInterop.ID3D11Texture2D>(instance);

            // The pool's buffers keep the size they were made at, so the content may be smaller
            // than the surface - or larger, after a resize, in which case this frame is skipped.
            texture.GetDesc(out var source);
            if (content.Width > (int)source.Width || content.Height > (int)source.Height)
            {
                return null;
            }

            var width = content.Width;
            var height = content.Height;
            // Content of zero or negative size gives no frame.
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            // The staging texture matches the whole source surface, because CopyResource needs
            // equal size and format.
            var staging = StagingFor(source);
            // BGRA8 is four bytes per pixel: a 640x480 frame gives 2,560-byte rows and 1,228,800
            // bytes in all, and a product too large for an int throws OverflowException instead of
            // wrapping.
            var rowBytes = width * 4;
            var pixels = new byte[checked(rowBytes * height)];

            // The immediate context belongs to the shared device, and Direct3D 11 contexts are not
            // thread-safe, so the copy, map and unmap run under ContextGate.
            using (_device.ContextGate.EnterScope())
            {
                var context = _device.Context;
                context.CopyResource(staging, texture);
                // With no map flags, Map on a staging resource waits for the copy to finish before
                // handing the CPU a pointer.
                WindowCaptureInterop.Check(context.Map(staging, 0, MapRead, 0, out var mapped));
                try
                {
                    for (var row = 0; row < height; row++)
                    {
                        // Rows are copied one at a time because RowPitch can be wider than the
                        // width times four and the surface can be wider than the content, so only
                        // the first rowBytes of each pitched row are kept; the offset is computed
                        // in long so a large pitch cannot overflow.
                        Marshal.Copy(
                            mapped.Data + (nint)(row * (long)mapped.RowPitch),
                            pixels,
                            row * rowBytes,
                            rowBytes);
                    }
                }
                finally
                {
                    // Runs even if a row copy throws, so the staging texture is not left mapped.
                    context.Unmap(staging, 0);
                }
            }

            return new CapturedFrame(width, height, pixels);
        }
        finally
        {
            // Runs whether the copy worked, was skipped or threw; the texture is released before
            // the surface it came from.
            WindowCaptureInterop.Release(texture);
            WindowCaptureInterop.Release(surface);
        }
    }

    /// <summary>
    /// A staging texture of the source's size and format, made once and kept while both hold - the
    /// copy-and-read happens on every frame, and the allocation once, rather than the other way.
    /// </summary>
    private WindowCaptureInterop.ID3D11Texture2D StagingFor(WindowCaptureInterop.Texture2DDesc source)
    {
        // Reused while width, height and format match; the other description fields are always set
        // the same way below, so they need no check.
        if (_staging is not null
            && _stagingDesc.Width == source.Width
            && _stagingDesc.Height == source.Height
            && _stagingDesc.Format == source.Format)
        {
            return _staging;
        }

        // A change of size or format releases the old staging texture before the new one is made.
        WindowCaptureInterop.Release(_staging);
        _staging = null;

        // Staging usage with CPU read access, no bind flags and a single mip level and sample is
        // what lets Map read the texture on the CPU.
        var desc = new WindowCaptureInterop.Texture2DDesc
        {
            Width = source.Width,
            Height = source.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = source.Format,
            SampleCount = 1,
            SampleQuality = 0,
            Usage = UsageStaging,
            BindFlags = 0,
            CpuAccessFlags = CpuAccessRead,
            MiscFlags = 0,
        };

        WindowCaptureInterop.Check(_device.Device.CreateTexture2D(ref desc, nint.Zero, out var staging));
        // Stored only after creation succeeds, so a failed CreateTexture2D leaves _staging null
        // and the next frame tries again.
        _staging = staging;
        _stagingDesc = desc;
        return staging;
    }
}
