/*
 * Turns a snapshot of uv install progress into the live panel record: a status line, a percentage,
 * an approximate total size and a time-left caption. From picks the first status shape that fits,
 * in this order: bytes against a known expected size, bytes with no usable size, package counts
 * alone, or just the verb and tools name. Fetching appends the package now being fetched to every
 * shape. The time left is estimated only while bytes remain against a known total. Title and
 * RunningCopy give the panel's heading and caption for the same tools name.
 */
using System.Globalization;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using Calletec.Runtime.Provisioning;

namespace DradeDor.Sections.Settings;

internal static class RuntimeInstallLive
{
    internal const string PhotographToolsInstallingTitle = "Installing the photograph tools";

    internal const string PhotographToolsInstallingStatus = "Installing the photograph tools.";

    internal static RuntimeRepairLive From(
        string title,
        string tools,
        bool firstInstall,
        UvInstallProgress uv,
        long expectedBytes,
        DateTimeOffset started,
        DateTimeOffset now,
        long remainingThen,
        long measuredBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(uv);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(tools);

        var verb = firstInstall ? "Installing" : "Reinstalling";
        // The larger of uv's byte count and the separately measured bytes is shown, and a negative
        // measurement counts as zero.
        long downloaded = Math.Max(uv.BytesDownloaded, Math.Max(measuredBytes, 0L));
        long total = Math.Max(expectedBytes, 0L);
        var fetching = Fetching(uv);

        string status;
        double percent;

        // Also taken when uv reports bytes but none have arrived yet, so the line shows sizes
        // while the percentage stays 0.
        if (total > 0 && (downloaded > 0 || uv.HasBytes))
        {
            status = string.Create(CultureInfo.InvariantCulture,
                $"{verb} the {tools} ({ByteSize.DescribeLive(downloaded, total)}){fetching}.");
            // Capped at 99 so the bar never reads complete before the install ends; for example,
            // 600 MB against 400 MB expected gives 150, shown as 99.
            percent = downloaded > 0 ? Math.Clamp(100d * downloaded / total, 0d, 99d) : 0d;
        }
        else if (downloaded > 0)
        {
            // With no expected size, the package ratio drives both the extra text and the
            // percentage; without it the percentage stays 0.
            bool usePackageRatio = uv.HasPackages && uv.PackagesTotal > 0;
            var ratioLine = usePackageRatio
                ? string.Create(CultureInfo.InvariantCulture, $" ({uv.PackagesDone} of {uv.PackagesTotal} packages)")
                : string.Empty;

            status = string.Create(CultureInfo.InvariantCulture,
                $"{verb} the {tools}: {SoFar(downloaded)} so far{ratioLine}{fetching}.");
            percent = usePackageRatio
                ? Math.Clamp(100d * uv.PackagesDone / uv.PackagesTotal, 0d, 99d)
                : 0d;
        }
        else if (uv.HasPackages && uv.PackagesTotal > 0)
        {
            status = string.Create(CultureInfo.InvariantCulture,
                $"{verb} the {tools} ({uv.PackagesDone} of {uv.PackagesTotal} packages){fetching}.");
            percent = Math.Clamp(100d * uv.PackagesDone / uv.PackagesTotal, 0d, 99d);
        }
        else
        {
            status = string.Create(CultureInfo.InvariantCulture, $"{verb} the {tools}{fetching}.");
            percent = 0;
        }

        // Downloads past the expected size leave nothing remaining, which skips the time estimate.
        long remainingBytes = total > 0 ? Math.Max(total - downloaded, 0L) : 0L;
        string? timeLeft = null;
        if (remainingBytes > 0 && InstallTimeLeft.FromWindow(started, remainingThen, now, remainingBytes) is { } seconds)
        {
            var duration = HonestDuration.Describe(seconds);
            if (duration is not null)
            {
                // Capitalises only the first character of the description before adding "left".
                timeLeft = string.Create(CultureInfo.InvariantCulture, $"{char.ToUpperInvariant(duration[0])}{duration[1..]} left");
            }
        }

        var size = total > 0 ? ByteSize.About(total) : null;
        return new RuntimeRepairLive(title, status, percent, size, timeLeft);
    }

    /// <summary>
    /// From one billion bytes upward the count is shown in whole megabytes, so 1,500,000,000 bytes
    /// reads "1500 MB"; smaller counts use ByteSize.Describe.
    /// </summary>
    private static string SoFar(long bytes)
        => bytes >= 1_000_000_000
            ? string.Create(CultureInfo.InvariantCulture, $"{bytes / 1_000_000d:0} MB")
            : ByteSize.Describe(bytes)!;

    private static string Fetching(UvInstallProgress uv)
    {
        var package = uv.CurrentPackage;
        if (package is null)
        {
            return string.Empty;
        }

        return uv.CurrentPackageBytes > 0
            ? string.Create(CultureInfo.InvariantCulture, $", now {package}, {ByteSize.Describe(uv.CurrentPackageBytes)}")
            : string.Create(CultureInfo.InvariantCulture, $", now {package}");
    }

    internal static string RunningCopy(string tools, bool firstInstall)
        => firstInstall
            ? string.Create(CultureInfo.InvariantCulture, $"Installing the {tools}.")
            : string.Create(CultureInfo.InvariantCulture, $"Reinstalling the {tools}.");

    /// <summary>
    /// Only a first install of exactly "photograph tools" gets the fixed installing title; anything
    /// else is titled "The" plus the tools name.
    /// </summary>
    internal static string Title(bool firstInstall, string tools)
        => firstInstall && string.Equals(tools, "photograph tools", StringComparison.Ordinal)
            ? PhotographToolsInstallingTitle
            : string.Create(CultureInfo.InvariantCulture, $"The {tools}");
}
