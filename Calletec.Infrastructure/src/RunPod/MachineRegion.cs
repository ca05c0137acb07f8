/*
 * Reports the machine's region as a country code. On Windows it reads the current RegionInfo and
 * passes its two-letter name through OutputMark.DeclaredCountry.Assigned; elsewhere, or when
 * either step throws one of the caught exceptions, it returns null.
 */
using System.Globalization;
using Calletec.Core.Rendering;

namespace Calletec.Infrastructure.RunPod;

/// <summary>The machine's own region, read on each use.</summary>
public static class MachineRegion
{
    /// <summary>
    /// The machine's chosen region as a two-letter ISO country; null off Windows, where the
    /// declaration stays unknown rather than guessed.
    /// </summary>
    public static string? Read() =>
        Read(
            OperatingSystem.IsWindows(),
            static () => RegionInfo.CurrentRegion);

    /// <summary>
    /// The platform and the region source arrive as parameters, so each path can be run without the
    /// real machine.
    /// </summary>
    internal static string? Read(bool windows, Func<RegionInfo> currentRegion)
    {
        if (!windows)
        {
            return null;
        }

        try
        {
            return Calletec.Core.Rendering.OutputMark.DeclaredCountry.Assigned(currentRegion().TwoLetterISORegionName);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                                              or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
