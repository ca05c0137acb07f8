/*
 * Holds every visible line of the Features section as named constants, plus helpers that fill the
 * format strings with figures. QualityFor picks one of four quality lines from a model choice's
 * status and hold. DownloadingLine, PausedLine, NeedsSpaceTitle, NeedsSpaceLine and the
 * DownloadAsk helpers add a floored whole percent, byte sizes from ByteSize and a drive label.
 * Every fill goes through Format with the invariant culture, so the digits and separators do not
 * change with the machine's locale. Nothing here keeps state.
 */
using System.Globalization;
using DradeDor.Onboarding.Acquisition;
using Calletec.Core.ModelChoice;

namespace DradeDor.Sections.Settings;

/// <summary>
/// The words the Features section speaks — every visible line of it, named, so a test reads one
/// string rather than a markup file, and a reader asks the application's question: what two
/// things can this do?
/// </summary>
public static class FeatureCopy
{
    /// <summary>The group's heading — "Features", never "Configuration".</summary>
    public const string GroupHeading = "Features";

    /// <summary>Picture edits.</summary>
    public const string PicturesName = "Pictures";

    /// <summary>What Pictures does — the shared file's first line.</summary>
    public const string PicturesLine = "Make pictures of a likeness in any scene you describe.";

    /// <summary>Text to speech.</summary>
    public const string VoiceName = "Voice";

    /// <summary>What Voice does — the shared file's first line.</summary>
    public const string VoiceLine = "Hear a likeness say the words you write.";

    /// <summary>Video generation — off until the surface builds.</summary>
    public const string VideoName = "Video";

    /// <summary>What Video does — the shared file's first line.</summary>
    public const string VideoLine = "Short moving pictures of a likeness.";

    /// <summary>Talking head — off until the surface builds.</summary>
    public const string TalkingName = "Talking likeness";

    /// <summary>What Talking likeness does — the shared file's first line.</summary>
    public const string TalkingLine = "A likeness that speaks on screen, in its own voice.";

    /// <summary>Sound generation — off until the surface builds.</summary>
    public const string SoundName = "Sound";

    /// <summary>What Sound does — the shared file's first line.</summary>
    public const string SoundLine = "Sound and music to go with your pictures.";

    /// <summary>What a feature that is not yet built offers instead of its files.</summary>
    public const string ComingSoon = "Coming soon";

    /// <summary>The line a feature shows when its model is the best this PC can run.</summary>
    public const string BestForThisPc = "Best quality for this PC";

    /// <summary>The line a feature the binary already carries shows, before any check has run.</summary>
    public const string AsShipped = "The quality Calletec came with";

    /// <summary>The line a feature is on when a better model has been recommended.</summary>
    public const string BetterOnItsWay = "Better quality is on its way";

    /// <summary>
    /// The line a feature wears when its recommended model is held back by a hold that asks for
    /// the newer Calletec.
    /// </summary>
    public const string BetterNeedsUpdate = "Better quality needs a Calletec update";

    /// <summary>The help text behind the quality line.</summary>
    public const string QualityHelpName = "What the quality line means";

    /// <summary>What the quality line means.</summary>
    public const string QualityHelp =
        "Calletec runs each feature with the model that gives the best results this PC's graphics card can hold. With Get improvements automatically on, it moves to a better one when one is published, between jobs. Off, it keeps the one it came with.";

    /// <summary>The line behind a switch that is on and fully present.</summary>
    public const string OnThisPc = "on this PC";

    /// <summary>What a switch that is on says when its files are not here.</summary>
    public const string ToDownload = "to download";

    /// <summary>The download is running.</summary>
    public const string Downloading = "downloading";

    /// <summary>The download was stopped by the user, and its bytes are kept.</summary>
    public const string Paused = "paused";

    /// <summary>The download is waiting for an answer.</summary>
    public const string Waiting = "waiting";

    /// <summary>The line beside the row while a download is running.</summary>
    public const string DownloadingFormat = "Downloading… {0}%, {1}";

    /// <summary>The line beside the row after the user stops a download.</summary>
    public const string PausedFormat = "Paused at {0}%. It picks up where it left off.";

    /// <summary>The line when the connection quietly charges for what it moves.</summary>
    public const string WaitingMetered = "Waiting, because this connection is metered.";

    /// <summary>The line when the connection's cost could not be told.</summary>
    public const string WaitingUnknown = "Waiting, because Calletec cannot tell whether this connection is metered.";

    /// <summary>The line when a download stopped before it finished.</summary>
    public const string DidNotFinish = "The download did not finish. What arrived is kept.";

    /// <summary>The line when some of the files are missing and nothing is fetching them.</summary>
    public const string NotAllHere = "Some of its files are not on this PC yet.";

    /// <summary>The line when the choice could not be written to disk.</summary>
    public const string NotSaved = "That choice was not saved.";

    /// <summary>The control that stops a download, rather than refusing it.</summary>
    public const string Pause = "Pause";

    /// <summary>The control that finishes a paused download.</summary>
    public const string Resume = "Resume";

    /// <summary>The control that starts a withheld download now.</summary>
    public const string DownloadNow = "Download now";

    /// <summary>The line under a turn-on that could not start, which turned the feature off.</summary>
    public const string NeedsSpaceTitleFormat = "{0} needs {1}.";

    /// <summary>The line that finishes the one above — where the drive stands.</summary>
    public const string NeedsSpaceFormat = "{0} has {1} free. Free {2}, or keep your work on another drive.";

    /// <summary>The link to the storage page.</summary>
    public const string OpenStorage = "Open Storage";

    /// <summary>The confirmation's question, naming the feature.</summary>
    public const string DownloadAskHeadingFormat = "Download {0} now?";

    /// <summary>The confirmation's metered line.</summary>
    public const string DownloadAskMeteredFormat = "It downloads {0} on a metered connection, which may cost you.";

    /// <summary>The confirmation's unknown-cost line.</summary>
    public const string DownloadAskUnknownFormat = "It downloads {0}. Calletec cannot tell whether this connection is metered.";

    /// <summary>The confirmation's go-ahead.</summary>
    public const string DownloadAskAnswer = "Download";

    /// <summary>The confirmation's wait-in-the-wings answer.</summary>
    public const string DownloadAskWayOut = "Not now";

    /// <summary>
    /// The line a feature shows about its model at its place, as distinct from its bytes — the
    /// assets' local identity. Unsaved and needs-space notices keep their own places.
    /// </summary>
    /// <param name="choice">The feature's published choice, or <c>null</c> before any check has run.</param>
    /// <returns>The visible line for the current evidence.</returns>
    public static string QualityFor(FeatureModelChoice? choice)
    {
        // A null choice makes the status null, which only the discard arm matches, so it reads
        // AsShipped. The arms are tried in order, so the hold arm must stay above plain
        // Recommended; otherwise a held recommendation would claim BestForThisPc. Any status not
        // listed also falls to AsShipped.
        return choice?.Status switch
        {
            // A recommended model answers its own adapter's willing-and-able questions, which
            // are about hardware — so a "newer Calletec" hold arrives with the same status (the
            // hold is a second value beside the Status). Ask the hold before
            // believing the claim: one the adapter does nothing for is not an improvement.
            ModelChoiceStatus.Held when choice.Hold is { } hold
                && ModelRecommendationsCopy.ForHold(hold) is not null => BetterNeedsUpdate,
            ModelChoiceStatus.ReadyToDownload or ModelChoiceStatus.ReadyToSwitch => BetterOnItsWay,
            ModelChoiceStatus.UpToDate => BestForThisPc,
            _ => AsShipped,
        };
    }

    /// <summary>The line beside a row while its download runs, with the words already spoken.</summary>
    /// <param name="percent">How far along, from zero to a hundred.</param>
    /// <param name="total">The files' whole size, for the bytes that have landed.</param>
    /// <returns>A line such as "Downloading… 42%, 1.6 GB of 3.9 GB".</returns>
    public static string DownloadingLine(double percent, long total)
    {
        // The bytes done come from the clamped percent, so a figure above 100 never exceeds total
        // and a negative one gives zero; the cast truncates. For example, 42 with a total of
        // 3,900,000,000 gives 1,638,000,000.
        long done = (long)(Math.Clamp(percent, 0, 100) / 100 * total);
        // The percent shown is floored by Percent while the byte figure uses the unfloored value,
        // so 41.99 reads "41%" with bytes for 41.99%. ByteSize.DescribeOf gets both done and total
        // and supplies the second placeholder.
        return Format(DownloadingFormat, Percent(percent), ByteSize.DescribeOf(done, total));
    }

    /// <summary>The line beside a row the user paused, with the words already spoken.</summary>
    /// <param name="percent">How far along when it stopped.</param>
    /// <returns>A line such as "Paused at 42%. It picks up where it left off."</returns>
    public static string PausedLine(double percent)
    {
        // Only the floored, clamped percent is filled in; the paused line carries no byte figure.
        return Format(PausedFormat, Percent(percent));
    }

    /// <summary>The confirmation and the space notice name a size the users know.</summary>
    /// <param name="name">The feature, named.</param>
    /// <param name="needed">The bytes its files amount to, on top of what is there.</param>
    /// <returns>A line such as "Pictures needs about 3.3 GB.".</returns>
    public static string NeedsSpaceTitle(string name, long needed)
    {
        // The feature's name fills {0} and the whole needed size, described by ByteSize, fills
        // {1}.
        return Format(NeedsSpaceTitleFormat, name, ByteSize.Describe(needed));
    }

    /// <summary>The line that names the drive and how short its free space is.</summary>
    /// <param name="drive">The drive the files go to, as the probe named it.</param>
    /// <param name="needed">The bytes still to be taken.</param>
    /// <param name="free">The bytes free there now.</param>
    /// <returns>A line such as "Drive D has 2.8 GB free. Free 500 MB, or keep your work on another drive."</returns>
    public static string NeedsSpaceLine(string drive, long needed, long free)
    {
        // The amount to free is the shortfall, not the whole need, floored at zero so a drive with
        // room never shows a negative. For example, needed 3,300,000,000 and free 2,800,000,000
        // gives a shortfall of 500,000,000.
        return Format(NeedsSpaceFormat, DriveName(drive), ByteSize.Describe(free),
            ByteSize.Describe(Math.Max(0, needed - free)));
    }

    /// <summary>The confirmation's question and its lines, with everything spoken.</summary>
    /// <param name="name">The feature, named.</param>
    public static string DownloadAskHeading(string name) => Format(DownloadAskHeadingFormat, name);

    /// <summary>The confirmation's lines, in the cost's own words.</summary>
    /// <param name="cost">What the connection charges for.</param>
    /// <param name="bytes">The download's size.</param>
    public static string DownloadAskBody(ConnectionCost cost, long bytes) =>
        Format(cost == ConnectionCost.Metered ? DownloadAskMeteredFormat : DownloadAskUnknownFormat,
            ByteSize.Describe(bytes));

    /// <summary>Where the files go in a drive's own words, so one drive is named once.</summary>
    /// <remarks>
    /// A drive name is a single letter, possibly followed by a colon and its own root. Anything
    /// else — an empty name, a network path, a folder — is called "This drive" rather than
    /// re-read into a drive that is not there.
    /// </remarks>
    /// <param name="drive">The drive the probe named, as the OS spelled it.</param>
    /// <returns>"Drive D" — or "This drive", where there is no letter to stand for it.</returns>
    private static string DriveName(string drive)
    {
        // Trailing slashes are trimmed before the colon, so "D:\" becomes "D:" and then "D". A
        // null drive becomes an empty string, which fails the length test below.
        string trimmed = drive?.TrimEnd('\\', '/').TrimEnd(':') ?? "";
        // Only one letter is named; it is upper-cased, so "d:" reads "Drive D". A digit, a longer
        // path or a network share reads "This drive".
        return trimmed.Length == 1 && char.IsLetter(trimmed[0])
            ? "Drive " + char.ToUpperInvariant(trimmed[0])
            : "This drive";
    }

    /// <summary>How far along, as whole percent, for a line that reads 42%.</summary>
    /// <param name="percent">The figure the download reports, from zero to a hundred.</param>
    /// <returns>The number, with nothing after it — 41.99 reads 41 while it is still falling short.</returns>
    private static string Percent(double percent) =>
        ((int)Math.Clamp(Math.Floor(percent), 0, 100)).ToString(CultureInfo.InvariantCulture);

    /// <summary>Formats in the machine's invariant figures, where none are wanted.</summary>
    /// <param name="format">The line, with <c>{0}</c> where the numbers belong.</param>
    /// <param name="args">The numbers, already spoken.</param>
    /// <returns>The finished line.</returns>
    private static string Format(string format, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, format, args);
}
