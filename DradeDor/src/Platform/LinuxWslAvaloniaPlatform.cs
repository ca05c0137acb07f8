/*
 * Builds the X11 options for Avalonia on Linux. Software rendering is always set; multi-touch off
 * and overlay popups are added when WslEnvironment reports a likely WSL session.
 * ApplyWslSoftwareRendering resolves the options once and hands them to the AppBuilder. The bool
 * overload lets the choice be made without reading the session.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.X11;

namespace DradeDor.Platform;

/// <summary>
/// The X11 platform options for Linux, with a profile for WSLg sessions.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class LinuxWslAvaloniaPlatform
{
    /// <summary>
    /// Applies software rendering on X11 and, under WSL, turns multi-touch off
    /// and uses overlay popups.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static AppBuilder ApplyWslSoftwareRendering(AppBuilder builder)
    {
        var options = ResolvePlatformOptions();

        return builder.With(options);
    }

    /// <summary>
    /// The options for the current session, applying the WSL changes only under WSL.
    /// </summary>
    internal static X11PlatformOptions ResolvePlatformOptions() =>
        ResolvePlatformOptions(WslEnvironment.IsLikelyWsl());

    /// <summary>
    /// Software is the only rendering mode listed, so no other mode is tried. Outside WSL the
    /// options stop there.
    /// </summary>
    internal static X11PlatformOptions ResolvePlatformOptions(bool wsl)
    {
        var options = new X11PlatformOptions
        {
            RenderingMode = [X11RenderingMode.Software]
        };

        if (!wsl)
        {
            return options;
        }

        options.EnableMultiTouch = false;
        options.OverlayPopups = true;

        return options;
    }
}
