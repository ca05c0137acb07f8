/*
 * The tools' install as the screen tells it: a component's download in its own bytes, the moment
 * that download has reached its total, and then the unpack, which gives no figures of its own. The
 * unpack is told by its elapsed time: a line naming the tools ("Unpacking the image tools, 1 min
 * 20 s so far."), a step among StepCount stages reached at fixed times, and a bar that holds the
 * download's share and creeps on toward full without ever claiming it.
 */
using System.Globalization;
using Calletec.Runtime.Provisioning;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>The download, then the unpack, of one runtime component.</summary>
internal static class ToolsUnpackProgress
{
    /// <summary>The share of the bar the download fills; the unpack fills the rest.</summary>
    private const double DownloadShare = 0.9d;

    /// <summary>How fast the unpack's share creeps: about two thirds of it in this time.</summary>
    private static readonly TimeSpan UnpackPace = TimeSpan.FromMinutes(2);

    /// <summary>When each unpack stage after the first is reached.</summary>
    private static readonly TimeSpan[] StageStarts = [TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(90)];

    /// <summary>The unpack's stages.</summary>
    public const int StepCount = 3;

    /// <summary>
    /// A component's own download: done is what came since the component began at
    /// <paramref name="origin"/>; total is what was expected of it, uv's announced size, or -1 unknown.
    /// </summary>
    public static (long Done, long Total) ComponentDownload(long bytesHighWater, long origin, long expectedBytes, UvInstallProgress uv)
    {
        ArgumentNullException.ThrowIfNull(uv);
        long done = Math.Max(0L, bytesHighWater - origin);
        long total = expectedBytes > 0
            ? Math.Max(expectedBytes - origin, 0L)
            : uv.BytesAnnounced > 0 ? uv.BytesAnnounced : -1L;
        return (done, total);
    }

    /// <summary>Whether a download of known total has reached it.</summary>
    public static bool DownloadHasReachedTotal(long done, long total) => total > 0 && done >= total;

    /// <summary>The line while the <paramref name="label"/> unpack runs.</summary>
    public static string Line(string label, TimeSpan elapsed) =>
        string.Create(CultureInfo.InvariantCulture, $"Unpacking the {label}, {Figure(elapsed)} so far.");

    /// <summary>The line while the <paramref name="label"/> downloads: by bytes where a size is expected, else by packages; null with neither.</summary>
    public static string? InstallLine(string label, long bytes, long expectedBytes, int packagesDone, int packagesTotal)
    {
        if (expectedBytes > 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"Installing the {label}: {ByteSize.DescribeOf(bytes, expectedBytes)}.");
        }

        if (packagesTotal > 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"Installing the {label}: {Math.Min(packagesDone, packagesTotal)} of {packagesTotal} packages.");
        }

        return null;
    }

    /// <summary>The tools' name in a line this class (or the installer) wrote: "Installing the X …" or "Unpacking the X …".</summary>
    public static string? LabelFrom(string? message)
    {
        if (string.IsNullOrEmpty(message)) return null;
        foreach (var lead in (ReadOnlySpan<string>)["Installing the ", "Unpacking the "])
        {
            if (!message.StartsWith(lead, StringComparison.Ordinal)) continue;
            var rest = message[lead.Length..];
            int end = rest.IndexOfAny([':', ',', '(', '.']);
            var label = (end >= 0 ? rest[..end] : rest).Trim();
            return label.Length > 0 ? label : null;
        }

        return null;
    }

    /// <summary>The unpack's elapsed as a short figure ("1 min 20 s").</summary>
    public static string Figure(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        return elapsed.TotalHours >= 1 ? string.Create(CultureInfo.InvariantCulture, $"{(int)elapsed.TotalHours} h {elapsed.Minutes} min")
            : elapsed.TotalMinutes >= 1 ? string.Create(CultureInfo.InvariantCulture, $"{elapsed.Minutes} min {elapsed.Seconds} s")
            : string.Create(CultureInfo.InvariantCulture, $"{elapsed.Seconds} s");
    }

    /// <summary>
    /// The bar's fill, 0..1: the download's share by <paramref name="fraction"/>; while unpacking, that
    /// share full and the rest creeping on with the elapsed time, short of full; full once finished.
    /// </summary>
    public static double BarFraction(double fraction, bool unpacking, TimeSpan unpackElapsed, bool finished)
    {
        if (finished) return 1d;
        double download = DownloadShare * Math.Clamp(fraction, 0d, 1d);
        if (!unpacking) return download;
        double seconds = Math.Max(0d, unpackElapsed.TotalSeconds);
        double creep = 1d - Math.Exp(-seconds / UnpackPace.TotalSeconds);
        return Math.Min(DownloadShare + (1d - DownloadShare) * creep, 0.99d);
    }

    /// <summary>The unpack stage reached after <paramref name="elapsed"/>, 1..<see cref="StepCount"/>.</summary>
    public static int StepAt(TimeSpan elapsed)
    {
        int step = 1;
        foreach (var start in StageStarts)
        {
            if (elapsed >= start) step++;
        }

        return Math.Min(step, StepCount);
    }
}
