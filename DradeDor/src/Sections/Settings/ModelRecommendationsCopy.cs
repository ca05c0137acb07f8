/*
 * Holds every sentence shown in the automatic-improvements row and turns a view of the update
 * state into one spoken line. LineFor picks a fixed sentence or a format string by the view's
 * kind. It fills placeholders through the invariant-culture Format helper, with sizes from
 * ByteSize.Describe and percentages clamped by Percent, then appends any note. UpToDate builds the
 * checked-time sentence and DownloadAskBody builds the download question, while ForHold maps a
 * model-choice hold to a line or to null.
 */
using System.Globalization;
using DradeDor.Onboarding.Acquisition;
using Calletec.Core.ModelChoice;

namespace DradeDor.Sections.Settings;

/// <summary>
/// Words for the row that keeps the models up to date. One file, so the
/// tests read exactly what the screen says.
/// </summary>
public static class ModelRecommendationsCopy
{
    public const string RowTitle = "Get improvements automatically";

    /// <summary>The row's one line.</summary>
    public const string RowLine =
        "Calletec checks once a day and installs improvements between jobs. "
        + "Nothing about your photographs is sent.";

    public const string Checking = "Checking for improvements.";

    public const string NotChecked =
        "Not checked yet. Calletec checks again when this PC is online.";

    /// <summary>
    /// {0} is filled by Percent, so it is always a whole number from 0 to 100 and never a fraction.
    /// </summary>
    public const string UpdatingFormat = "Updating… {0}%";

    /// <summary>
    /// Shown for the Paused kind with the same truncated percentage as UpdatingFormat.
    /// </summary>
    public const string PausedFormat = "Paused at {0}%. It picks up where it left off.";

    public const string WaitingForWork =
        "An improvement is ready. It installs when the current job ends.";

    /// <summary>
    /// Filled in order with the needed size, the drive name from DriveName and the free size, each
    /// size already described by ByteSize.
    /// </summary>
    public const string NeedsSpaceFormat =
        "An improvement needs {0} free on {1}. {2} is free.";

    /// <summary>
    /// Used for AskBeforeDownload only when the cost is metered; every other cost gets
    /// UnknownConnectionFormat.
    /// </summary>
    public const string MeteredFormat =
        "An improvement of {0} is ready. This connection is metered, "
        + "so it waits until you say go.";

    public const string UnknownConnectionFormat =
        "An improvement of {0} is ready. Calletec cannot tell whether "
        + "this connection is metered, so it waits until you say go.";

    public const string DidNotFinish =
        "The last improvement did not finish downloading. "
        + "Calletec tries again at the next check.";

    /// <summary>
    /// Shared by the UpdateAvailable kind and by both update-related holds in ForHold, so a change
    /// here shows in both places.
    /// </summary>
    public const string UpdateAvailable = "A Calletec update is available.";

    public const string UpdatingCalletecFormat = "Updating Calletec… {0}%";

    public const string Pause = "Pause";
    public const string Resume = "Resume";

    public const string DownloadNow = "Download now";

    public const string DownloadAskHeading = "Download the improvement now?";

    /// <summary>
    /// Both download-question bodies take one argument, the needed size, and DownloadAskBody picks
    /// between them.
    /// </summary>
    public const string DownloadAskMeteredFormat =
        "It downloads {0} on a metered connection, which may cost you. "
        + "Calletec keeps working on what it has until the download is whole.";

    public const string DownloadAskUnknownFormat =
        "It downloads {0}. Calletec cannot tell whether this "
        + "connection is metered. Calletec keeps working on what it has "
        + "until the download is whole.";

    /// <summary>The body of the download question, by connection cost.</summary>
    public static string DownloadAskBody(ImprovementsView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // Only a metered cost gets the cost warning, and every other cost, known or not, falls to
        // the unknown-connection wording.
        var format = view.Cost == ConnectionCost.Metered
            ? DownloadAskMeteredFormat
            : DownloadAskUnknownFormat;
        return Format(format, ByteSize.Describe(view.NeededBytes));
    }

    public const string DownloadAskAnswer = "Download";
    public const string DownloadAskWayOut = "Not now";

    public const string UpdateCalletec = "Update Calletec";

    public const string UpdateNotHere =
        "This copy of Calletec cannot update itself. Install the newest Calletec from calletec.example.";

    public const string UpdateUnreachable =
        "Calletec could not reach its updates. Try again later.";

    public const string UpdateNotOutYet =
        "The update this needs is not out yet. Calletec checks again tomorrow.";

    public const string NewestCalletec = "This is the newest Calletec.";

    public const string UpdateDidNotInstall =
        "The update did not install. Calletec is as it was.";

    /// <summary>
    /// The line for a hold – one line, whatever the hold.
    /// </summary>
    public static string ForHold(ModelChoiceHold hold) => hold switch
    {
        ModelChoiceHold.NeedsNewerCalletec => UpdateAvailable,

        // These holds have no line of their own.
        ModelChoiceHold.UnknownFamily => null,
        ModelChoiceHold.InvalidRecipe => null,
        ModelChoiceHold.LicenceNotAllowed => null,
        ModelChoiceHold.DoesNotFitGpu => null,
        ModelChoiceHold.KeyReused => null,

        _ => throw new ArgumentOutOfRangeException(
            nameof(hold), hold, "Every held reason is ruled on."),
    };

    /// <summary>
    /// The line for a check that found nothing new, with when it was
    /// checked: today, yesterday, or the date.
    /// </summary>
    public static string UpToDate(DateTimeOffset checkedAt, DateTimeOffset now)
    {
        // Uses the 24-hour clock with invariant culture, so a check at 9:05 in the evening reads
        // 21:05 on every machine.
        var time = checkedAt.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Counts calendar-day boundaries, not elapsed hours, so a check at 23:50 read at 00:10
        // gives 1 and the line says yesterday at 23:50.
        var days = (now.Date - checkedAt.Date).Days;
        // Zero or a negative count, as when the check time is ahead of now, reads as today, and
        // two or more days name the day and full English month.
        var when = days switch
        {
            <= 0 => $"today at {time}",
            1 => $"yesterday at {time}",
            _ => $"on {checkedAt.ToString("d MMMM", CultureInfo.InvariantCulture)} at {time}",
        };
        return $"Up to date. Checked {when}.";
    }

    /// <summary>
    /// The line for a view. A note is spoken after the line it refines,
    /// joined by one space, because both lines read on their own.
    /// </summary>
    public static string LineFor(ImprovementsView view, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(view);

        // The switch yields the main line or null; Off and any kind not listed give no line, and
        // UpToDate without a CheckedAt falls back to NotChecked.
        var line = view.Kind switch
        {
            ImprovementsKind.Off => null,
            ImprovementsKind.Checking => Checking,
            ImprovementsKind.NotChecked => NotChecked,
            ImprovementsKind.UpToDate => view.CheckedAt is { } checkedAt
                ? UpToDate(checkedAt, now)
                : NotChecked,
            ImprovementsKind.WaitingForWork => WaitingForWork,
            ImprovementsKind.Updating => Format(UpdatingFormat, Percent(view.Percent)),
            ImprovementsKind.Paused => Format(PausedFormat, Percent(view.Percent)),
            ImprovementsKind.NeedsSpace => Format(
                NeedsSpaceFormat,
                ByteSize.Describe(view.NeededBytes),
                DriveName(view.Drive),
                ByteSize.Describe(view.FreeBytes)),
            ImprovementsKind.AskBeforeDownload => Format(
                view.Cost == ConnectionCost.Metered
                    ? MeteredFormat
                    : UnknownConnectionFormat,
                ByteSize.Describe(view.NeededBytes)),
            ImprovementsKind.DidNotFinish => DidNotFinish,
            ImprovementsKind.UpdateAvailable => UpdateAvailable,
            ImprovementsKind.UpdatingCalletec => Format(
                UpdatingCalletecFormat,
                Percent(view.Percent)),
            _ => null,
        };

        // A note follows the line after one space, and when the line is null the note stands
        // alone.
        var note = view.Note;
        if (string.IsNullOrEmpty(note))
        {
            // With no note, the line is returned as it is, which may be null for Off.
            return line;
        }
        return line is null ? note : $"{line} {note}";
    }

    /// <summary>
    /// The drive without its trailing separators, or "this drive" when
    /// none is known.
    /// </summary>
    private static string DriveName(string? drive)
    {
        // Both slash kinds are trimmed, so D:\ becomes D:, while a bare separator trims to empty
        // and falls back to this drive.
        var trimmed = drive?.TrimEnd('\\', '/');
        return string.IsNullOrEmpty(trimmed) ? "this drive" : trimmed;
    }

    /// <summary>
    /// A whole number out of 0–100: the bar's value, truncated, so the
    /// figure never announces 100 until the bar really is there.
    /// </summary>
    private static string Percent(double percent) =>
        ((int)Math.Clamp(Math.Floor(percent), 0, 100))
        .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant, so "64.7 GB" reads the same on every machine the tests
    /// run on – format args write with the *current* culture.
    /// </summary>
    private static string Format(string format, params object?[] args) =>
        string.Format(CultureInfo.InvariantCulture, format, args);
}
