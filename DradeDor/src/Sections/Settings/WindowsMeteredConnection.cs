/*
 * Reports whether the current connection is metered by asking the Windows network list manager
 * over COM. Off Windows it answers Unknown without touching COM. On Windows, Read activates the
 * manager from its class id, casts it to the cost interface and calls GetCost. Classify then maps
 * the returned bit mask to a cost. A failed activation, cast, call or known exception all give
 * Unknown, and the COM object is released in every case.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace DradeDor.Sections.Settings;

/// <summary>
/// The platform's own record of whether the connection carrying this traffic is metered, asked of the network list manager
/// behind the platform guard.
/// </summary>
public sealed class WindowsMeteredConnection : IMeteredConnection
{
    // The network list manager's class id, activated through the runtime's COM wrapper, so a platform without the
    // shape is caught by the invalid-cast arm rather than at type load.
    private static readonly Guid NetworkListManagerClass = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    /// <summary>
    /// The warning is suppressed because the activated type comes from GetTypeFromCLSID rather than
    /// from a static reference.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2072",
        Justification = "COM activation of a CLSID: the type is the runtime's COM wrapper, and Windows makes the object.")]
    [SupportedOSPlatform("windows")]
    private static object? ActivateNetworkListManager()
    {
        // The activation is reached only behind OperatingSystem.IsWindows().
        Type? list = Type.GetTypeFromCLSID(NetworkListManagerClass, false);
        // GetTypeFromCLSID is called with throwOnError false, so a missing registration gives
        // null, which Read turns into Unknown.
        return list is null ? null : Activator.CreateInstance(list);
    }

    public ConnectionCost Read()
    {
        // off Windows nothing below is reached.
        if (!OperatingSystem.IsWindows())
        {
            return ConnectionCost.Unknown;
        }

        // Released unconditionally, so the COM object is not left for the finalizer to release.
        object? list = null;
        try
        {
            list = ActivateNetworkListManager();
            // A failed cast or a nonzero HRESULT gives Unknown. The destination is passed as a
            // null pointer.
            if (list is not INetworkCostManager manager || manager.GetCost(out uint cost, nint.Zero) != 0)
            {
                return ConnectionCost.Unknown;
            }

            return Classify(cost);
        }
        catch (Exception error) when (error is COMException or InvalidCastException or NotSupportedException or TypeLoadException or UnauthorizedAccessException)
        {
            return ConnectionCost.Unknown;
        }
        finally
        {
            // The object is non-null only after activation succeeded, so nothing is released when
            // activation threw or returned null.
            if (list is not null && OperatingSystem.IsWindows())
            {
                Marshal.ReleaseComObject(list);
            }
        }
    }

    // Bit values from nlm.h, kept with their names: any of the fixed, variable, over-limit or roaming bits marks the
    // connection metered; unrestricted alone marks it unmetered.
    private const uint Unrestricted = 0x00000001;
    /// <summary>
    /// These are the restrictive bits Classify tests; any one of them outranks the unrestricted
    /// bit.
    /// </summary>
    private const uint Fixed = 0x00000002;
    private const uint Variable = 0x00000004;
    private const uint OverDataLimit = 0x00010000;
    private const uint Roaming = 0x00040000;

    /// <summary>
    /// A value of 0x1 gives Unmetered, 0x1 with the roaming bit gives Metered because the
    /// restrictive test runs first, and 0 gives Unknown.
    /// </summary>
    internal static ConnectionCost Classify(uint cost) => (cost & (Fixed | Variable | OverDataLimit | Roaming)) != 0
        ? ConnectionCost.Metered
        : ((cost & Unrestricted) != 0 ? ConnectionCost.Unmetered : ConnectionCost.Unknown);

    // INetworkCostManager is the cast that makes GetCost reachable (the network list manager coclass implements it).
    [ComImport]
    [Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, which is why Read
        /// compares it with zero.
        /// </summary>
        [PreserveSig]
        int GetCost(out uint cost, nint destination);
    }
}
