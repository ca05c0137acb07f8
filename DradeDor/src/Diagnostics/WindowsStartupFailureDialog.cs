/*
 * The Windows form of the start-up failure message: a plain system message box, shown before (or
 * instead of) any Avalonia window, so it works however far the app got.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace DradeDor.Diagnostics;

[SupportedOSPlatform("windows")]
internal static class WindowsStartupFailureDialog
{
    private const uint MbOk = 0x0;
    private const uint MbIconError = 0x10;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr owner, string text, string caption, uint type);

    /// <summary>Shows <paramref name="message"/> and waits until it is closed.</summary>
    public static void Show(string message, string caption) =>
        MessageBox(IntPtr.Zero, message, caption, MbOk | MbIconError);
}
