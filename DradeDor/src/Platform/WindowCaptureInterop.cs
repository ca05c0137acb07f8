/*
 * Declares the Direct3D 11, DXGI and Windows Runtime entry points and COM interfaces the window
 * capture needs, along with helpers that manage their reference counts. CreateDevice makes a
 * Direct3D 11 device, its immediate context and the WinRT IDirect3DDevice that the capture frame
 * pool is built on. GetActivationFactory turns a runtime class name and an IID into a factory
 * wrapper, which callers cast to one of the interfaces below. Check turns every failing HRESULT
 * into CaptureCallFailedException. Wrap, Release, CloseAndRelease and ReleasePointer settle who
 * owns each reference: a raw pointer is released once it is wrapped, and each wrapper is fully
 * released by its owner.
 */
using System.Runtime.InteropServices;

namespace DradeDor.Platform;

/// <summary>
/// The Windows calls the window-work capture makes, declared by hand rather than through the
/// Windows SDK projection packages.
///
/// What this avoids is a package, not the projection itself: <c>Microsoft.Windows.SDK.Contracts</c>
/// ships the WinRT types without a single architecture - its <c>runtimes</c> directory holds
/// <c>any</c> and nothing else - so the Arm64 build of this project could not restore it, would not
/// do, and could not be repaired by waiting. The interfaces, their vtable order,
/// their IIDs and their error codes are public, stable WinRT contracts, declared here from those
/// sources alone: <c>windows.graphics.capture.h</c>, <c>GraphicsCaptureItem.idl</c>,
/// <c>Direct3D11CaptureFramePool.idl</c>, <c>GraphicsCaptureSession.idl</c> and
/// <c>Direct3D11CaptureFrame.idl</c> in the Windows SDK, the DXGI and Direct3D 11 headers of the Windows
/// Driver Kit, and ABIs for Arm64 to confirm the public entry points exist there.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal static class WindowCaptureInterop
{
    // The Windows calls themselves. They need Windows 10 19041.

    [DllImport("d3d11.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int D3D11CreateDevice(
        nint adapter,
        int driverType, // D3D11 driver type: 1 is the hardware device, 5 is WARP.
        nint software,
        uint flags,
        nint featureLevels,
        uint featureLevelCount,
        uint sdkVersion,
        out nint device,
        out int featureLevel,
        out nint immediateContext);

    /// <summary>
    /// Turns the DXGI device of a Direct3D 11 device into the IInspectable-based device the WinRT
    /// frame pool accepts; the out pointer carries a reference the caller must release.
    /// </summary>
    [DllImport("d3d11.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>
    /// Looks up a WinRT class's activation factory already narrowed to the requested IID; the
    /// HRESULT comes back as the return value, for Check to judge.
    /// </summary>
    [DllImport("combase.dll", PreserveSig = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    /// <summary>
    /// Builds the HSTRING that RoGetActivationFactory takes as the class name; the length counts
    /// UTF-16 characters, which is what string.Length gives, and the handle must be freed with
    /// WindowsDeleteString.
    /// </summary>
    [DllImport("combase.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString,
        uint length,
        out nint hstring);

    /// <summary>
    /// Frees an HSTRING made by WindowsCreateString.
    /// </summary>
    [DllImport("combase.dll", PreserveSig = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int WindowsDeleteString(nint hstring);

    /// <summary>
    /// Tried first; CreateDevice falls back to DriverTypeWarp only when the hardware attempt
    /// returns a failure.
    /// </summary>
    private const int DriverTypeHardware = 1;

    private const int DriverTypeWarp = 5;

    /// <summary>
    /// Asks for a device that supports BGRA surfaces, matching the BGRA8 format the frame pool is
    /// created with.
    /// </summary>
    private const uint CreateDeviceBgraSupport = 0x20;
    private const uint SdkVersion = 7;

    // The identifiers the runtimes are looked up by.

    public static readonly Guid IidTexture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    /// <summary>
    /// Queried on the new device in CreateDevice to get the DXGI device that
    /// CreateDirect3D11DeviceFromDXGIDevice needs.
    /// </summary>
    public static readonly Guid IidDxgiDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");

    public static readonly Guid IidDirect3DDevice = new("A37624AB-8D5F-4650-9D3E-9EAE3D9BC670");

    /// <summary>
    /// Requested from the CaptureItemClass factory so it can make a capture item from a window
    /// handle.
    /// </summary>
    public static readonly Guid IidCaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");

    /// <summary>
    /// Passed to CreateForWindow so the object it returns can be cast to IGraphicsCaptureItem.
    /// </summary>
    public static readonly Guid IidCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>
    /// Statics2 is the factory interface that offers CreateFreeThreaded.
    /// </summary>
    public static readonly Guid IidFramePoolStatics2 = new("589B103F-6BBC-5DF5-A991-02E28B3B66D5");

    /// <summary>
    /// Asked of CaptureSessionClass by IsCaptureSupported.
    /// </summary>
    public static readonly Guid IidCaptureSessionStatics = new("2224A540-5974-49AA-B232-0882536F4CB5");

    /// <summary>
    /// Runtime class names are turned into HSTRINGs by GetActivationFactory and must match the
    /// registered names exactly.
    /// </summary>
    public const string CaptureItemClass = "Windows.Graphics.Capture.GraphicsCaptureItem";

    public const string FramePoolClass = "Windows.Graphics.Capture.Direct3D11CaptureFramePool";

    public const string CaptureSessionClass = "Windows.Graphics.Capture.GraphicsCaptureSession";

    /// <summary>
    /// Four bytes per pixel, which the row copy in WindowCaptureSession relies on; the same value
    /// is passed when the pool is created and when it is recreated.
    /// </summary>
    public const int PixelFormatBgra8 = 87;

    /// <summary>
    /// Number of frame buffers the pool is created and recreated with; TakeNewest drains whatever
    /// is queued in them on each read.
    /// </summary>
    public const int PoolBuffers = 2;

    // The interfaces, each declared in vtable order after the members it inherits: only the
    // order and the IID have to be exact.

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("30D5A829-7FA4-4026-83BB-D75BAE4EA99E")]
    public interface IClosable
    {
        /// <summary>
        /// These three fill the IInspectable slots between IUnknown and the interface's own
        /// members; only their count and position matter, not their signatures.
        /// </summary>
        void GetIids();

        void GetRuntimeClassName();

        void GetTrustLevel();

        /// <summary>
        /// CloseAndRelease reaches this through a type test, so any wrapper whose object answers
        /// this IID can be closed.
        /// </summary>
        [PreserveSig]
        int Close();
    }

    /// <summary>
    /// The WinRT device handed to CreateFreeThreaded and Recreate; its IID equals
    /// IidDirect3DDevice.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A37624AB-8D5F-4650-9D3E-9EAE3D9BC670")]
    public interface IDirect3DDevice
    {
        void GetIids();

        void GetRuntimeClassName();

        void GetTrustLevel();

        [PreserveSig]
        int Trim();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    public interface IDirect3DDxgiInterfaceAccess
    {
        /// <summary>
        /// A classic IUnknown interface with no IInspectable slots, which is why GetInterface is
        /// its first method; Copy uses it to get the ID3D11Texture2D behind a frame's surface and
        /// owns the returned pointer.
        /// </summary>
        [PreserveSig]
        int GetInterface(ref Guid iid, out nint instance);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    public interface IGraphicsCaptureItemInterop
    {
        /// <summary>
        /// Makes a capture item for a window handle; the object comes back as a plain IUnknown
        /// wrapper, which Begin casts to IGraphicsCaptureItem.
        /// </summary>
        [PreserveSig]
        int CreateForWindow(nint window, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object item);
    }

    /// <summary>
    /// Matches Windows.Graphics.SizeInt32, two 32-bit integers passed by value, so the field order
    /// must stay Width then Height.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SizeInt32
    {
        public int Width;

        public int Height;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760")]
    public interface IGraphicsCaptureItem
    {
        void GetIids();

        void GetRuntimeClassName();

        void GetTrustLevel();

        // Declared by the abstract IGraphicsCaptureItem, ahead of Size.
        void GetDisplayName();

        /// <summary>
        /// The size of the window content in pixels, which Begin uses as the initial pool size and
        /// rejects when either side is zero or less.
        /// </summary>
        [PreserveSig]
        int GetSize(out SizeInt32 size);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("814E42A9-F70F-4AD7-939B-FDDCC6EB880D")]
    public interface IGraphicsCaptureSession
    {
        void GetIids();

        void GetRuntimeClassName();

        void GetTrustLevel();

        /// <summary>
        /// Starts frame delivery into the pool; Begin calls it last, after the opt-outs are set.
        /// </summary>
        [PreserveSig]
        int StartCapture();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("2C39AE40-7D2E-5044-804E-8B6799D4CF9E")]
    public interface IGraphicsCaptureSession2
    {
        void GetIids();

        void GetRuntimeClassName();

        void GetTrustLevel();

        // Declared by the abstract IGraphicsCaptureSession2, ahead of IsCursorCaptureEnabled.
        void GetIsCursorCaptureEnabled();

        /// <summary>
        /// WinRT booleans are one byte, so 0 turns cursor capture off.
        /// </summary>
        [PreserveSig]
        int SetIsCursorCaptureEnabled(byte value);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("F2CDD966-22AE-5EA1-9596-3A289344C3BE")]
    public interface IGraphicsCaptureSession3
    {
        void GetIids();

        void GetRuntimeClassName();

        void GetTrustLevel();

        /// <summary>
        /// The getter slot is kept so that SetIsBorderRequired lands at the right vtable position.
        /// </summary>
        void GetIsBorderRequired();

        /// <summary>
        /// Takes the same one-byte boolean; 0 asks for no capture border.
        /// </summary>
        [PreserveSig]
        int SetIsBorderRequired(byte value);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("2224A540-5974-49AA-B232-0882536F4CB5")]
    public interface IGraphicsCaptureSessionStatics
    {
        void GetIids();

        void GetRuntimeClassName();

        void GetTrustLevel();

        /// <summary>
        /// Writes a one-byte boolean; IsCaptureSupported treats any non-zero value as true.
        /// </summary>
        [PreserveSig]
        int IsSupported(out byte supported);
    }

    /// <summary>
    /// Mirrors D3D11_TEXTURE2D_DESC with its sample description flattened into SampleCount and
    /// SampleQuality, which keeps the same memory layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Texture2DDesc
    {
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public uint Format;
        public uint SampleCount;
        public uint SampleQuality;
        public uint Usage;
        public uint BindFlags;
        public uint CpuAccessFlags;
        public uint MiscFlags;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c")]
    public interface ID3D11Texture2D
    {
        /// <summary>
        /// The first four slots belong to ID3D11DeviceChild and the next three to ID3D11Resource;
        /// GetDesc is the texture's own first method.
        /// </summary>
        void GetDevice();

        void GetPrivateData();

        void SetPrivateData();

        void SetPrivateDataInterface();

        void GetResourceDimension();

        void SetEvictionPriority();

        void GetEvictionPriority();

        [PreserveSig]
        void GetDesc(out Texture2DDesc desc);
    }

    /// <summary>
    /// Filled by Map: Data points at the first row and RowPitch gives the bytes from one row to the
    /// next, which can exceed the content width times four.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MappedSubresource
    {
        public nint Data;
        public uint RowPitch;
        public uint DepthPitch;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("24EB6D22-1975-422E-82E7-780DBD8DDF24")]
    public interface IDirect3D11CaptureFramePool
    {
        void GetIids();

        void GetRuntimeClassName();

        void GetTrustLevel();

        /// <summary>
        /// Rebuilds the pool's buffers at a new size on the same device; TakeNewest calls it when a
        /// frame's content size no longer matches _poolSize.
        /// </summary>
        [PreserveSig]
        int Recreate(IDirect3DDevice device, int pixelFormat, int numberOfBuffers, SizeInt32 size);

        /// <summary>
        /// Succeeds with a null frame when nothing is queued, which is how TakeNewest's loop knows
        /// to stop.
        /// </summary>
        [PreserveSig]
        int TryGetNextFrame(out IDirect3D11CaptureFrame frame);

        /// <summary>
        /// Event slots are kept for their vtable position; frames are polled instead of delivered
        /// by event.
        /// </summary>
        void AddFrameArrived();

        void RemoveFrameArrived();

        /// <summary>
        /// Ties a new session to this pool and to the given item; Begin calls it after the pool
        /// exists.
        /// </summary>
        [PreserveSig]
        int CreateCaptureSession(IGraphicsCaptureItem item, out IGraphicsCaptureSession session);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("589B103F-6BBC-5DF5-A991-02E28B3B66D5")]
    public interface IDirect3D11CaptureFramePoolStatics2
    {
        void GetIids();

        void GetRuntimeClassName();

        void GetTrustLevel();

        /// <summary>
        /// Called once in Begin with the item's initial size; later size changes go through
        /// Recreate instead.
        /// </summary>
        [PreserveSig]
        int CreateFreeThreaded(
            IDirect3DDevice device,
            int pixelFormat,
            int numberOfBuffers,
            SizeInt32 size,
            out IDirect3D11CaptureFramePool pool);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("FA50C623-38DA-4B32-ACF3-FA9734AD800E")]
    public interface IDirect3D11CaptureFrame
    {
        void GetIids();

        void GetRuntimeClassName();

        void GetTrustLevel();

        /// <summary>
        /// The surface comes back as a wrapper, which Copy narrows to IDirect3DDxgiInterfaceAccess
        /// and releases itself.
        /// </summary>
        [PreserveSig]
        int GetSurface([MarshalAs(UnmanagedType.IUnknown)] out object surface);

        [PreserveSig]
        int GetSystemRelativeTime(out long ticks);

        /// <summary>
        /// The size of the window content in this frame, which can differ from the pool's buffer
        /// size after a resize.
        /// </summary>
        [PreserveSig]
        int GetContentSize(out SizeInt32 size);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("db6f6ddb-ac77-4e88-8253-819df9bbf140")]
    public interface ID3D11Device
    {
        /// <summary>
        /// CreateBuffer and CreateTexture1D hold the slots ahead of CreateTexture2D, the one device
        /// method used.
        /// </summary>
        void CreateBuffer();

        void CreateTexture1D();

        /// <summary>
        /// StagingFor calls this with no initial data; CopyResource fills the texture before it is
        /// read.
        /// </summary>
        [PreserveSig]
        int CreateTexture2D(ref Texture2DDesc desc, nint initialData, out ID3D11Texture2D texture);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("c0bfa96c-e089-44fb-8eaf-26f8796190da")]
    public interface ID3D11DeviceContext
    {
        /// <summary>
        /// Slots follow the ID3D11DeviceContext declaration order; Map, Unmap and CopyResource
        /// carry real signatures, and the rest only keep positions.
        /// </summary>
        void GetDevice();

        void GetPrivateData();

        void SetPrivateData();

        void SetPrivateDataInterface();

        void VSSetConstantBuffers();

        void PSSetShaderResources();

        void PSSetShader();

        void PSSetSamplers();

        void VSSetShader();

        void DrawIndexed();

        void Draw();

        /// <summary>
        /// Maps a staging texture for CPU reading; the pointer stays valid until Unmap, which Copy
        /// calls in a finally.
        /// </summary>
        [PreserveSig]
        int Map(ID3D11Texture2D resource, uint subresource, int mapType, uint mapFlags, out MappedSubresource mapped);

        [PreserveSig]
        void Unmap(ID3D11Texture2D resource, uint subresource);

        void PSSetConstantBuffers();

        void IASetInputLayout();

        void IASetVertexBuffers();

        void IASetIndexBuffer();

        void DrawIndexedInstanced();

        void DrawInstanced();

        void GSSetConstantBuffers();

        void GSSetShader();

        void IASetPrimitiveTopology();

        void VSSetShaderResources();

        void VSSetSamplers();

        void Begin();

        void End();

        void GetData();

        void SetPredication();

        void GSSetShaderResources();

        void GSSetSamplers();

        void OMSetRenderTargets();

        void OMSetRenderTargetsAndUnorderedAccessViews();

        void OMSetBlendState();

        void OMSetDepthStencilState();

        void SOSetTargets();

        void DrawAuto();

        void DrawIndexedInstancedIndirect();

        void DrawInstancedIndirect();

        void Dispatch();

        void DispatchIndirect();

        void RSSetState();

        void RSSetViewports();

        void RSSetScissorRects();

        void CopySubresourceRegion();

        /// <summary>
        /// Copies the whole source into the destination; the two must have the same size and
        /// format, which StagingFor ensures by taking them from the source's description.
        /// </summary>
        [PreserveSig]
        void CopyResource(ID3D11Texture2D destination, ID3D11Texture2D source);
    }

    /// <summary>Throws when an HRESULT reports a failure.</summary>
    internal static void Check(int hresult)
    {
        // An HRESULT fails when its top bit is set, which makes it negative as an int; success
        // codes other than zero pass.
        if (hresult < 0)
        {
            throw new CaptureCallFailedException(hresult);
        }
    }

    /// <summary>
    /// Looks up the activation factory of a Windows Runtime class for the named interface. The caller
    /// owns the returned wrapper and must release it with <see cref="Release"/>; the raw factory
    /// pointer is released here.
    /// </summary>
    public static object GetActivationFactory(string runtimeClass, Guid iid)
    {
        // The class name is made into an HSTRING first, because RoGetActivationFactory takes only
        // that form.
        Check(WindowsCreateString(runtimeClass, (uint)runtimeClass.Length, out var classId));
        try
        {
            Check(RoGetActivationFactory(classId, ref iid, out var factory));
            try
            {
                // GetUniqueObjectForIUnknown makes a wrapper that no other code shares, so the
                // FinalReleaseComObject in Release cannot cut off anyone else; the wrapper takes
                // its own reference, so the raw one is released below.
                return Marshal.GetUniqueObjectForIUnknown(factory);
            }
            finally
            {
                ReleasePointer(factory);
            }
        }
        finally
        {
            // The deletion result is discarded; the class-name string is freed on every path,
            // including a failed lookup.
            _ = WindowsDeleteString(classId);
        }
    }

    /// <summary>
    /// Whether the system supports graphics capture. A system without it answers <c>false</c> here.
    /// </summary>
    public static bool IsCaptureSupported()
    {
        var statics = GetActivationFactory(CaptureSessionClass, IidCaptureSessionStatics);
        try
        {
            Check(((IGraphicsCaptureSessionStatics)statics).IsSupported(out var supported));
            // Any non-zero byte counts as supported.
            return supported != 0;
        }
        finally
        {
            Release(statics);
        }
    }

    /// <summary>
    /// Creates a device with BGRA support, hardware first and WARP if that fails, and returns it
    /// with its immediate context and the WinRT device built from its DXGI device. The caller owns
    /// the references all three carry; on failure an exception is thrown and nothing acquired here
    /// is left held.
    /// </summary>
    public static ID3D11Device CreateDevice(out ID3D11DeviceContext context, out IDirect3DDevice winrtDevice)
    {
        var hardwareResult = D3D11CreateDevice(
            nint.Zero,
            DriverTypeHardware,
            nint.Zero,
            CreateDeviceBgraSupport,
            nint.Zero,
            0,
            SdkVersion,
            out var device,
            out _,
            out var contextPointer);

        if (hardwareResult < 0)
        {
            // No display adapter at all - a server install, a virtual machine - gets the
            // in-box software rasterizer instead, which still copies, maps and converts.
            hardwareResult = D3D11CreateDevice(
                nint.Zero,
                DriverTypeWarp,
                nint.Zero,
                CreateDeviceBgraSupport,
                nint.Zero,
                0,
                SdkVersion,
                out device,
                out _,
                out contextPointer);
        }

        // Only the result of the last attempt is checked: a hardware failure followed by a WARP
        // success goes on, and two failures throw with the WARP attempt's code.
        Check(hardwareResult);

        // Declared before the try so the finally can release whatever was obtained, whichever step
        // throws.
        var dxgiDevice = nint.Zero;
        var winrt = nint.Zero;
        ID3D11Device result = null;
        ID3D11DeviceContext resultContext = null;

        try
        {
            Check(Marshal.QueryInterface(device, in IidDxgiDevice, out dxgiDevice));
            Check(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out winrt));

            // Interlocked.Exchange hands the pointer to Wrap and zeroes the local in one step, so
            // the finally does not release the reference that Wrap has already released.
            result = Wrap<ID3D11Device>(Interlocked.Exchange(ref device, nint.Zero));
            resultContext = Wrap<ID3D11DeviceContext>(Interlocked.Exchange(ref contextPointer, nint.Zero));
            // GetObjectForIUnknown takes its own reference, so the raw winrt pointer is still
            // released in the finally.
            winrtDevice = (IDirect3DDevice)Marshal.GetObjectForIUnknown(winrt);
            context = resultContext;
            return result;
        }
        catch
        {
            // Everything acquired so far is a COM object with a reference the caller does not
            // own yet, and the .NET wrapper of one carries its own - not releasing it leaks both.
            Release(resultContext);
            Release(result);
            throw;
        }
        finally
        {
            // Marshal.GetObjectForIUnknown and the explicit QueryInterface both add a reference,
            // and nothing in the success path releases the originals the factory handed over.
            ReleasePointer(device);
            ReleasePointer(contextPointer);
            ReleasePointer(dxgiDevice);
            ReleasePointer(winrt);
        }
    }

    /// <summary>
    /// Wraps an owned COM interface pointer for managed use and releases the pointer reference.
    /// </summary>
    public static T Wrap<T>(nint pointer) where T : class
    {
        try
        {
            return (T)Marshal.GetObjectForIUnknown(pointer);
        }
        finally
        {
            // The wrapper holds its own reference; the one handed over with the pointer is released.
            _ = Marshal.Release(pointer);
        }
    }

    /// <summary>
    /// Fully releases a COM wrapper, when there is one; anything else is left alone.
    /// </summary>
    public static void Release(object wrapper)
    {
        // FinalReleaseComObject drops every reference the wrapper holds and leaves it unusable,
        // which is why callers clear their fields right after.
        if (wrapper is not null && Marshal.IsComObject(wrapper))
        {
            _ = Marshal.FinalReleaseComObject(wrapper);
        }
    }

    /// <summary>
    /// Closes a Windows Runtime object when it is closable, then releases its wrapper. A failure to
    /// close is ignored.
    /// </summary>
    public static void CloseAndRelease(object wrapper)
    {
        if (wrapper is null)
        {
            return;
        }

        try
        {
            // The type test queries the wrapper for IClosable; an object without it is only
            // released.
            if (wrapper is IClosable closable)
            {
                _ = closable.Close();
            }
        }
        catch (Exception exception) when (exception is COMException or CaptureCallFailedException or InvalidCastException)
        {
            // Closing is only ever an attempt to stop frame delivery earlier than the final Release.
        }

        // Runs even when Close threw one of the caught exceptions.
        Release(wrapper);
    }

    private static void ReleasePointer(nint pointer)
    {
        // Zero is skipped, so callers can pass pointers that were never set or were already handed
        // on.
        if (pointer != nint.Zero)
        {
            _ = Marshal.Release(pointer);
        }
    }
}
