/*
 * What the tools' download has put on disk outside the environment being built (the package cache
 * uv fills before unpacking): the growth since the component began, never less than nothing.
 */
namespace DradeDor.Onboarding.Acquisition;

/// <summary>Measures the tools' download by what it leaves on disk.</summary>
internal static class ToolsDownloadMeasure
{
    /// <summary>How much the bytes outside the environment grew since the component began.</summary>
    public static long Growth(long outsideNow, long outsideAtStart) => Math.Max(0L, outsideNow - outsideAtStart);
}
