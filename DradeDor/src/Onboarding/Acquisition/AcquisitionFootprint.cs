/*
 * Holds the disk-space figures onboarding quotes and turns byte counts into short SI text. The
 * footprint sums fixed parts: the minimum is 8 + 27 + 5 = 40 GB and the recommended figure is 8 +
 * 53 + 5 = 66 GB, while the image-tools figures come from PhotographToolsSize. The formatters
 * cover single sizes and done-of-total progress pairs. For a pair, one unit is chosen from the
 * total and the done figure is clamped into 0..total before it is scaled. All output uses
 * invariant culture and powers of 1000.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

using Calletec.Infrastructure.Hardware;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// The honest size story for the guided item, accounted: the managed runtime at
/// its unpacked size, the models its library carries, and the working room its
/// own procedures need, before anything downloads.
/// </summary>
public static class AcquisitionFootprint
{
    /// <summary>
    /// The CUDA image-tools resting figure this guided item prints: the shared
    /// procedure's own estimate.
    /// </summary>
    public static long ImageToolsRuntimeBytes => PhotographToolsSize.RestingBytes;

    /// <summary>
    /// Pip's unpack room on an unattended install, as
    /// <see cref="PhotographToolsSize"/> reckons it.
    /// </summary>
    public static long ImageToolsUnpackRoomBytes => PhotographToolsSize.UnpackRoomBytes;

    /// <summary>The first folder step's free-space threshold: the runtime, the minimum models, and the working margin.</summary>
    public static long MinimumFreeBytes => RuntimeBytes
        + MinimumModelsBytes
        + WorkingMarginBytes;

    /// <summary>The target folder grade: the runtime, the recommended models, and the working margin.</summary>
    public static long RecommendedFreeBytes => RuntimeBytes
        + RecommendedModelsBytes
        + WorkingMarginBytes;

    /// <summary>The managed runtime's unpacked size on disk.</summary>
    public const long RuntimeBytes = 8_000_000_000;

    /// <summary>Minimum room for the models its shipped library actually carries.</summary>
    public const long MinimumModelsBytes = 27_000_000_000;

    /// <summary>Recommended room for the models, optional extras included.</summary>
    public const long RecommendedModelsBytes = 53_000_000_000;

    /// <summary>
    /// Scratch headroom for downloads, temporary files, and caching.
    /// </summary>
    public const long WorkingMarginBytes = 5_000_000_000;

    /// <summary>The cloud-only reach's headroom: saved jobs and future models, nothing to unpack.</summary>
    public const long CloudOnlyMarginBytes = 1_000_000_000;
}

/// <summary>
/// SI units in invariant culture, one decimal place below a hundred. Large
/// derived figures are rounded to whole gigabytes.
/// </summary>
public static class ByteSize
{
    public static string Describe(long? bytes)
    {
        // Null or negative input prints an em dash instead of a number.
        if (bytes is not { } value || value < 0) return "—";
        // Picks the largest unit the value reaches, dividing by double constants so the fraction
        // survives: 1_500_000 gives "1.5 MB", 250_000_000 gives "250 MB", 999 gives "999 B".
        if (value >= Tera) return Format(value / Tera, "TB");
        if (value >= Giga) return Format(value / Giga, "GB");
        if (value >= Mega) return Format(value / Mega, "MB");
        if (value >= Kilo) return Format(value / Kilo, "KB");
        return string.Create(CultureInfo.InvariantCulture, $"{value} B");
    }

    /// <summary>A derived footprint: from ten gigabytes up, a whole number of gigabytes.</summary>
    public static string About(long bytes)
    {
        // Below ten gigabytes this is Describe. From there Math.Round (banker's rounding by
        // default, so 12.5 GB gives 12) yields whole gigabytes, e.g. MinimumFreeBytes,
        // 40_000_000_000, prints "40 GB" where Describe would print "40.0 GB".
        if (bytes < FineBelow) return Describe(bytes);
        return string.Create(CultureInfo.InvariantCulture, $"{Math.Round(bytes / Giga):0} GB");
    }

    /// <summary>
    /// <c>{done} of {total}</c> where every piece carries its own unit: the live
    /// download line and what it leaves for the disk estimate.
    /// </summary>
    public static string DescribeOf(long done, long total)
    {
        return Pair(done, total, " of ");
    }

    /// <summary>
    /// The Evaluation row's headline: size and transferred figures.
    /// Under a gigabyte it is the plain pair; above it the done figure is kept
    /// small and the total is printed in gigabytes or terabytes.
    /// </summary>
    public static string DescribeHeadline(long done, long total)
    {
        // 950 MB is large; "1 GB of 1 GB" is a measured stutter. Putting
        // the fine decimal back to shed it printed the old tenth bug instead:
        // half a megabyte now goes to the smaller unit.
        if (total < Giga || Math.Round(done / Mega, 1) >= Kilo)
        {
            // This branch covers a total under a gigabyte, or a done figure that rounds to 1000.0
            // MB or more. Example: 999_960_000 of 2_500_000_000 rounds to 1000.0 MB and prints
            // "1.0 of 2.5 GB".
            return DescribeOf(done, total);
        }

        // A total of a terabyte or more is scaled to TB, otherwise GB; the total keeps one decimal
        // below 100 units.
        var scale = total >= Tera ? Tera : Giga;
        var unit = total >= Tera ? "TB" : "GB";
        var digits = total / scale >= 100 ? "0" : "0.0";
        // Example: 3_400_000 of 2_500_000_000 prints "3.4 MB of 2.5 GB"; a negative done is
        // floored at zero and prints "0 MB".
        return $"{Small(Math.Max(done, 0))} of {(total / scale).ToString(digits, CultureInfo.InvariantCulture)} {unit}";
    }

    /// <summary>
    /// The Evaluation row's live figures, clock-true: fine decimals
    /// under ten gigabytes (= "106 MB / 350 MB"), published sizes above it.
    /// </summary>
    public static string DescribePair(long done, long total)
    {
        // Example: 106_000_000 of 350_000_000 goes through FinePair to "106 / 350 MB"; from 10 GB
        // up, Pair prints in GB or TB.
        return total < FineBelow ? FinePair(done, total, " / ") : Pair(done, total, " / ");
    }

    /// <summary>The home card's live row.</summary>
    public static string DescribeLive(long done, long total) => LivePair(done, total, " of ");

    /// <summary>The pair form of <see cref="DescribeLive"/>: <c>{done} / {total}</c>.</summary>
    public static string DescribeLivePair(long done, long total) => LivePair(done, total, " / ");

    /// <summary>
    /// From ten gigabytes up everything is one unit (MB), so both figures read
    /// alike in one sentence; below that the fine pair.
    /// </summary>
    private static string LivePair(long done, long total, string between)
    {
        // Below ten gigabytes this matches FinePair.
        if (total < FineBelow) return FinePair(done, total, between);

        // Both figures are whole megabytes: 2_000_000_000 of 12_345_000_000 gives "2000 of 12345
        // MB".
        var totalMb = total / Mega;
        var doneMb = Math.Clamp(done, 0, total) / Mega;
        return $"{doneMb.ToString("0", CultureInfo.InvariantCulture)}{between}{totalMb.ToString("0", CultureInfo.InvariantCulture)} MB";
    }

    /// <summary>One fine unit for both figures, so the sense comes from units, not adjectives.</summary>
    private static string FinePair(long done, long total, string between)
    {
        // A total below 1000 bytes goes to Pair and prints in bytes.
        if (total < Kilo) return Pair(done, total, between);

        double scale;
        string unit;
        // Only KB or MB is used here, never GB, so 9_500_000_000 still prints as "9500 MB".
        if (total < Mega)
        {
            scale = Kilo;
            unit = "KB";
        }
        else
        {
            scale = Mega;
            unit = "MB";
        }
        var totalSized = total / scale;
        var doneSized = Math.Clamp(done, 0, total) / scale;
        var totalDigits = totalSized >= 100 ? "0" : "0.0";
        // Done drops its decimal only when the total is whole and done reaches 10 units: 5_200_000
        // of 350_000_000 gives "5.2 / 350 MB".
        var doneDigits = totalSized >= 100 && doneSized >= 10 ? "0" : "0.0";
        return $"{doneSized.ToString(doneDigits, CultureInfo.InvariantCulture)}{between}{totalSized.ToString(totalDigits, CultureInfo.InvariantCulture)} {unit}";
    }

    /// <summary>
    /// A small done figure: zero reads 0 MB, below a megabyte a whole number of
    /// kilobytes floored at one, above it megabytes with one decimal.
    /// </summary>
    private static string Small(long bytes)
    {
        // Zero is spelled in megabytes rather than bytes.
        if (bytes == 0) return "0 MB";
        // Rounded kilobytes are floored at 1, so a few bytes read "1 KB"; 999_600 bytes rounds to
        // 1000 KB and so switches to "1.0 MB".
        var kilobytes = Math.Max(1d, Math.Round(bytes / Kilo));
        return kilobytes < Kilo
            ? $"{kilobytes.ToString("0", CultureInfo.InvariantCulture)} KB"
            : $"{(bytes / Mega).ToString("0.0", CultureInfo.InvariantCulture)} MB";
    }

    private static string Pair(long done, long total, string between)
    {
        // A zero or negative total has no unit to share, so only done is described.
        if (total <= 0) return Describe(done);
        (double scale, string unit) = total switch
        {
            >= 1_000_000_000_000 => (Tera, "TB"),
            >= 1_000_000_000 => (Giga, "GB"),
            >= 1_000_000 => (Mega, "MB"),
            >= 1_000 => (Kilo, "KB"),
            _ => (1.0, "B"),
        };
        // Done takes the total's unit and is clamped to 0..total: 1_200_000_000 of 2_500_000_000
        // gives "1.2 of 2.5 GB".
        var totalSized = total / scale;
        var doneSized = Math.Clamp(done, 0, total) / scale;
        // Bytes, and totals of 100 units or more, print as whole numbers for both figures.
        var digits = unit == "B" || totalSized >= 100 ? "0" : "0.0";
        return $"{doneSized.ToString(digits, CultureInfo.InvariantCulture)}{between}{totalSized.ToString(digits, CultureInfo.InvariantCulture)} {unit}";
    }

    private static string Format(double scaled, string unit)
    {
        // One decimal below 100 units, whole numbers from 100 up.
        var text = scaled < 100
            ? scaled.ToString("0.0", CultureInfo.InvariantCulture)
            : scaled.ToString("0", CultureInfo.InvariantCulture);
        return $"{text} {unit}";
    }

    /// <summary>
    /// Doubles, so divisions by them keep fractions; decimal SI powers, not 1024.
    /// </summary>
    private const double Kilo = 1_000;
    private const double Mega = 1_000_000;
    private const double Giga = 1_000_000_000;
    private const double Tera = 1_000_000_000_000;

    /// <summary>
    /// Below this (ten gigabytes) a figure publishes its own fine decimals
    /// rather than a whole number of gigabytes.
    /// </summary>
    private const long FineBelow = 10_000_000_000;
}
