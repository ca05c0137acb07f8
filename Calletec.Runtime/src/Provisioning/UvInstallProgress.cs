/*
 * Keeps a running picture of how far one uv run has got, fed one log line at a time through
 * Observe. Count lines raise the package totals directly. Download lines go through Touch into a
 * record for each distribution, kept in _packages, and each Observe ends with Recount, which
 * rebuilds the byte sums, the done count and the current package from those records. Observe
 * compares a snapshot taken before the line with the values after it, and that difference is its
 * return value. The instance has no reset, so one instance serves one run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Calletec.Runtime.Provisioning;

/// <summary>
/// What <c>uv</c>'s own report has said so far about how much of a run is done - whole packages and, when the tool has started
/// downloading, downloaded bytes against the bytes it announced - read out of the lines it writes.
/// </summary>
/// <remarks>
/// <para>
/// Every fact here is a line the tool itself wrote: <c>Resolved X packages</c>, <c>Prepared X packages</c>,
/// <c>Installed X packages</c>, <c>Downloading <i>name</i> (1.7MiB)</c>, <c>Downloading <i>name</i> 1.0MiB/1.7MiB</c> and
/// <c>Downloaded <i>name</i></c>. Any other line is ignored.
/// </para>
/// <para>
/// The counts only grow over a run: a later, smaller number never replaces a larger one.
/// </para>
/// </remarks>
public sealed class UvInstallProgress
{
    /// <summary>
    /// Keyed by the trimmed distribution name, ignoring case, so "Numpy" and "numpy" share one
    /// record.
    /// </summary>
    private readonly Dictionary<string, Package> _packages = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Names in the order they were first seen unfinished. A name enters only when it has no record
    /// yet and is not done, so it is never duplicated, and a name first seen as Downloaded never
    /// enters. Recount walks this list backwards to find the current package.
    /// </summary>
    private readonly List<string> _announced = new();

    // The summary sentences that carry a package count.
    private static readonly Regex Resolved =
        new(@"\bResolved\s+(\d+)\s+packages?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Like Resolved, this only raises the total, never the done count.
    /// </summary>
    private static readonly Regex Prepared =
        new(@"\bPrepared\s+(\d+)\s+packages?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matching this is also what sets HasFinishedInstall.
    /// </summary>
    private static readonly Regex Installed =
        new(@"\bInstalled\s+(\d+)\s+packages?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // The two lines printed for a download in progress: `Downloading <i>name</i> (1.7MiB)` when the size is announced, and
    // `Downloading <i>name</i> <i>have</i> / <i>announced</i>` once the bytes are arriving.
    private static readonly Regex DownloadingSized =
        new(@"\bDownloading\s+(\S+)\s+\(([^)]+)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Both sides need a K, M, G or T unit, so a progress pair given in plain bytes does not match
    /// here.
    /// </summary>
    private static readonly Regex DownloadingProgress =
        new(@"\bDownloading\s+(\S+)\s+([0-9.]+\s*[KMGT]i?B)\s*/\s*([0-9.]+\s*[KMGT]i?B)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Takes the next non-space token as the name. Trailing punctuation on it is removed later by
    /// TrimName.
    /// </summary>
    private static readonly Regex Downloaded =
        new(@"\bDownloaded\s+(\S+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A size in binary or decimal units, such as `1.7MiB` or `15 MB`.
    private static readonly Regex Size =
        new(@"^\s*([0-9]+(?:\.[0-9]+)?)\s*(KiB|MiB|GiB|TiB|KB|MB|GB|TB|B)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The largest package count the report has given, and never fewer than <see cref="PackagesDone"/>.</summary>
    public int PackagesTotal { get; private set; }

    /// <summary>Packages announced done - downloaded or installed - across the whole run.</summary>
    public int PackagesDone { get; private set; }

    /// <summary>The bytes the report announced it will download, summed over the distributions it named with a size.</summary>
    public long BytesAnnounced { get; private set; }

    /// <summary>The bytes of the downloads that have arrived so far; a finished download counts with its announced size.</summary>
    public long BytesDownloaded { get; private set; }

    /// <summary>Whether any package count has been seen - a download byte count has not, by itself.</summary>
    public bool HasPackages => PackagesTotal > 0 || PackagesDone > 0;

    /// <summary>Whether an amount downloaded or announced has been seen this run.</summary>
    public bool HasBytes => BytesDownloaded > 0 || BytesAnnounced > 0;

    /// <summary>Whether the tool reported <c>Installed X packages</c>.</summary>
    public bool HasFinishedInstall { get; private set; }

    /// <summary>The distribution the tool is downloading now - the last one it announced that has not finished - or <c>null</c> when
    /// nothing is being downloaded or the install has finished. It is named as the tool's own line names it.</summary>
    public string? CurrentPackage { get; private set; }

    /// <summary>Bytes the tool has announced for <see cref="CurrentPackage"/>.</summary>
    public long CurrentPackageBytes { get; private set; }

    /// <summary>
    /// The bytes a size such as <c>1.7MiB</c> or <c>15 MB</c> stands for: binary units (<c>KiB</c>, <c>MiB</c>, <c>GiB</c>, <c>TiB</c>),
    /// decimal units (<c>KB</c>, <c>MB</c>, <c>GB</c>, <c>TB</c>) and plain <c>B</c>, rounded half away from zero to a whole byte.
    /// </summary>
    public static bool TryParseSize(string? text, out long bytes)
    {
        // bytes is zero on every failing path.
        bytes = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        Match match = Size.Match(text);
        // The pattern is anchored and allows only digits and a single decimal point. There is no
        // sign and no thousands separator, so "1,024KB" fails.
        if (!match.Success ||
            !decimal.TryParse(match.Groups[1].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value) ||
            value < 0)
        {
            return false;
        }

        // The unit is matched after upper-casing, so "mib" and "MiB" are the same. KiB to TiB are
        // powers of 1024, and KB to TB are powers of 1000.
        decimal unit = match.Groups[2].Value.ToUpperInvariant() switch
        {
            "B" => 1m,
            "KIB" => 1024m,
            "MIB" => 1048576m,
            "GIB" => 1073741824m,
            "TIB" => 1099511627776m,
            "KB" => 1000m,
            "MB" => 1000000m,
            "GB" => 1000000000m,
            "TB" => 1000000000000m,
            _ => 0m
        };

        if (unit <= 0)
        {
            return false;
        }

        // For example, "1.7MiB" is 1.7 × 1048576 = 1782579.2, which rounds to 1782579, and "15 MB"
        // is 15000000. A product beyond the range of long throws OverflowException rather than
        // returning false.
        bytes = (long)Math.Round(value * unit, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// Records one log line's report of progress, if it is one. Returns <c>true</c> when the line changed any count, which is the cue to
    /// report progress again.
    /// </summary>
    /// <remarks>
    /// <c>Resolved</c> and <c>Prepared</c> only raise the total; <c>Installed</c> raises the total and the done count and marks the install
    /// finished. A download line records the distribution's announced size and what has arrived; <c>Downloaded</c> marks it done.
    /// </remarks>
    public bool Observe(string line)
    {
        // A blank line changes nothing and reports no change.
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        // These four values are the snapshot for the return value. Changes to HasFinishedInstall
        // or CurrentPackage alone do not make Observe return true.
        int packagesDone = PackagesDone;
        int packagesTotal = PackagesTotal;
        long bytesDownloaded = BytesDownloaded;
        long bytesAnnounced = BytesAnnounced;

        // The patterns are not exclusive. Every pattern that matches the line is applied.
        if (TryInt(Resolved, line, out int resolved))
        {
            PackagesTotal = Math.Max(PackagesTotal, resolved);
        }

        if (TryInt(Prepared, line, out int prepared))
        {
            PackagesTotal = Math.Max(PackagesTotal, prepared);
        }

        if (TryInt(Installed, line, out int installed))
        {
            PackagesTotal = Math.Max(PackagesTotal, installed);
            PackagesDone = Math.Max(PackagesDone, installed);
            HasFinishedInstall = true;
        }

        // The progress form is tried first, because a sized line has no slash and cannot match it.
        // Only one of the two download forms is applied.
        if (TryMatch(DownloadingProgress, line, out Match progress) &&
            TryParseSize(progress.Groups[2].Value, out long have) &&
            TryParseSize(progress.Groups[3].Value, out long announced))
        {
            // A download counts as done once what has arrived reaches a non-zero announced size.
            // For example, "Downloading foo 1.7MiB/1.7MiB" marks foo done.
            Touch(progress.Groups[1].Value, announced, have, have >= announced && announced > 0);
        }
        else if (TryMatch(DownloadingSized, line, out Match sized) &&
                 TryParseSize(sized.Groups[2].Value, out long announcedSize))
        {
            // If the parenthesised text is not a size, TryParseSize fails and the line records
            // nothing.
            Touch(sized.Groups[1].Value, announcedSize, 0, false);
        }

        // This runs even when a Downloading form also matched the same line.
        if (TryMatch(Downloaded, line, out Match finished))
        {
            Touch(finished.Groups[1].Value, 0, 0, true);
        }

        // Recount runs on every non-blank line, so the derived values always match the records.
        Recount();
        return PackagesDone != packagesDone || PackagesTotal != packagesTotal || BytesDownloaded != bytesDownloaded ||
               BytesAnnounced != bytesAnnounced;
    }

    /// <summary>Records one distribution's announced size and how much of it has arrived (<paramref name="transferred"/>). Both only grow,
    /// a distribution once done stays done, and a finished distribution counts its announced size as arrived.</summary>
    private void Touch(string rawName, long announced, long transferred, bool done)
    {
        // TrimName strips whitespace and trailing punctuation. A name that strips to nothing is
        // ignored.
        string name = TrimName(rawName);
        if (name.Length == 0)
        {
            return;
        }

        // When the name is missing, previous is the default record, with zero bytes and not done,
        // so the Max calls below keep the new values.
        if (!_packages.TryGetValue(name, out Package previous) && !done)
        {
            _announced.Add(name);
        }

        long rememberedAnnounced = Math.Max(previous.Announced, announced);
        long rememberedTransferred = Math.Max(previous.Transferred, transferred);
        // A finished download with a known size counts all of it as arrived. A name first seen as
        // Downloaded keeps zero bytes but is still counted as done.
        if (done && rememberedAnnounced > 0)
        {
            rememberedTransferred = Math.Max(rememberedTransferred, rememberedAnnounced);
        }

        _packages[name] = new Package(rememberedAnnounced, rememberedTransferred, previous.Done || done);
    }

    private void Recount()
    {
        // The sums are rebuilt from the records every time, so they change only when a record
        // does, and records only grow.
        int done = 0;
        long announced = 0;
        long downloaded = 0;
        foreach (Package package in _packages.Values)
        {
            if (package.Done) done++;
            announced += package.Announced;

            // A finished distribution counts in full with its announced size.
            downloaded += package.Done && package.Announced > 0 ? package.Announced : package.Transferred;
        }

        // The done count never goes back, and the total is never below it.
        PackagesDone = Math.Max(PackagesDone, done);
        if (PackagesTotal < PackagesDone)
        {
            PackagesTotal = PackagesDone;
        }

        // These are assigned directly and not taken as a maximum, because they are derived wholly
        // from the records.
        BytesAnnounced = announced;
        BytesDownloaded = downloaded;

        // The distribution in progress is the last one announced and not yet done; once the install has finished there is none.
        CurrentPackage = null;
        CurrentPackageBytes = 0;
        // Starting at -1 skips the loop once the install has finished, which leaves CurrentPackage
        // null.
        for (int i = HasFinishedInstall ? -1 : _announced.Count - 1; i >= 0; i--)
        {
            if (_packages.TryGetValue(_announced[i], out Package package) &&
                !package.Done)
            {
                CurrentPackage = _announced[i];
                CurrentPackageBytes = package.Announced;
                break;
            }
        }
    }

    /// <summary>
    /// NumberStyles.None accepts digits only. A count too large for int fails TryParse, and the
    /// line is then ignored for that pattern.
    /// </summary>
    private static bool TryInt(Regex pattern, string line, out int value)
    {
        Match match = pattern.Match(line);
        if (match.Success &&
            int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None,
                         System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    private static bool TryMatch(Regex pattern, string line, out Match match)
    {
        match = pattern.Match(line);
        return match.Success;
    }

    /// <summary>
    /// For example, "numpy," or "numpy:" becomes "numpy".
    /// </summary>
    private static string TrimName(string raw) => raw.Trim().TrimEnd('.', ',', ';', ':');

    /// <summary>
    /// One distribution's record. Touch only ever replaces it with values that are equal or larger.
    /// </summary>
    private readonly record struct Package(long Announced, long Transferred, bool Done);
}
