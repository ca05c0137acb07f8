/*
 * Holds every sentence the recording screen shows, as constants and small builders that put
 * counts, sizes and clocks into words. Larger lines are built from smaller ones: Paused,
 * RecordingLine, RecordingsTotal, AddFrames and Arrived all reuse Frames and Videos, which share
 * Count for the choice between singular and plural. Numbers are formatted with the invariant
 * culture, so the digits and the time separators stay the same whatever the machine's regional
 * settings.
 */
using System.Globalization;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>
/// Every sentence this screen puts in front of a person.
/// </summary>
public static class WindowRecordingCopy
{
    // The step panel and its parts.
    public const string RecordAWindow = "Record a window";
    /// <summary>
    /// Labels for the step panel: its heading and the names of its parts, which are also the texts
    /// of the path above the steps.
    /// </summary>
    public const string YourPhotographs = "Your photographs";
    public const string WindowAndArea = "Window and area";
    public const string RecordingPart = "Recording";
    public const string RecordingsPart = "Recordings";
    public const string PersonPart = "Person";

    public const string ChooseHeading = "Choose the window and the area to keep";
    public const string ChooseCaption = "The window you used last is chosen. Calletec marked the part that moves. Drag an edge or a corner to change it.";
    public const string Minimised = "Minimised";
    public const string Protected = "Protected";

    // The window monitor.
    public const string NothingMoves = "Nothing moves in this window.";
    public const string LooksBlack = "The video looks black. It is possibly protected.";
    public const string MarkTheVideoAgain = "Mark the video again";

    /// <summary>
    /// Label of the button that keeps the whole window rather than a marked area.
    /// </summary>
    public const string UseTheWholeWindow = "Use the whole window";

    public const string Back = "Back";
    public const string StartRecording = "Start recording";

    public const string RecordingCaption = "The large view is what Calletec keeps: only your area, about 4 frames a second. You can cover the window. Do not minimise it.";
    public const string TheWholeWindow = "The whole window";
    public const string NewestFrames = "Newest frames";

    // The title bar.
    public const string RecordingWord = "Recording";
    public const string PausedWord = "Paused";
    public const string Stop = "Stop";
    public const string GoOnRecording = "Go on recording";

    // What a black video is taken to mean.
    public const string ProtectedLead = "This video is protected.";
    public const string ProtectedRest = "The frames came out black, so Calletec stopped. Some services block every recording of the videos they play. Nothing was imported. Choose another window.";

    // The count shown when everything was black and no frames were imported.
    public const string NoFramesImported = "0 frames imported";
    public const string Close = "Close";

    // The recordings.
    public const string RecordingsHeading = "Your recordings";
    public const string RecordingsCaption = "Each video is usually one look. More looks give a better likeness. Open a video to see and untick its frames.";
    public const string JustRecorded = "Just recorded";
    public const string Remove = "Remove";
    public const string Undo = "Undo";
    public const string RecordAnotherVideo = "Record another video";
    public const string RecordAnotherVideoLine = "Another look. The window you used last is already chosen.";
    public const string Next = "Next";
    public const string ReadingTheFrames = "Reading the frames";
    public const string PersonHeading = "Who is the likeness?";
    public const string PersonCaption = "More than one person is in your recordings. Calletec chose the one seen most. Frames of the others are left out.";

    /// <summary>
    /// Only a count of exactly one takes the singular, so Frames(1) gives "1 frame" while Frames(0)
    /// gives "0 frames".
    /// </summary>
    public static string Frames(int count) => Count(count, "frame", "frames");

    public static string Videos(int count) => Count(count, "video", "videos");

    /// <summary>
    /// Each tuple is width then height; an area of (800, 450) in a window of (1920, 1080) gives
    /// "Kept area 800 × 450 of 1920 × 1080".
    /// </summary>
    public static string KeptArea((int Width, int Height) area, (int Width, int Height) window)
        => string.Create(CultureInfo.InvariantCulture,
            $"Kept area {area.Width} × {area.Height} of {window.Width} × {window.Height}");

    /// <summary>"1920 × 1080"</summary>
    public static string Size(int width, int height)
        => string.Create(CultureInfo.InvariantCulture, $"{width} × {height}");

    /// <summary>
    /// Plain concatenation with no check, so a null title gives "Recording " followed by nothing.
    /// </summary>
    public static string RecordingHeading(string title)
        => "Recording " + title;

    /// <summary>
    /// The title bar's clock: minutes and seconds, and from an hour on hours,
    /// minutes and seconds.
    /// </summary>
    public static string Clock(TimeSpan time) => time.TotalHours >= 1
        ? time.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
        : time.ToString(@"mm\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// The clock of one frame, with hundredths — "02:14.50", "2:14:02.50".
    /// </summary>
    public static string FrameClock(TimeSpan time)
        => time.TotalHours >= 1
            ? time.ToString(@"h\:mm\:ss\.ff", CultureInfo.InvariantCulture)
            : time.ToString(@"mm\:ss\.ff", CultureInfo.InvariantCulture);

    /// <summary>
    /// The verb follows the same rule as Frames, so kept 1 gives "The 1 frame is kept" and kept 3
    /// gives "The 3 frames are kept".
    /// </summary>
    public static string Paused(int kept) => string.Create(CultureInfo.InvariantCulture,
        $"The window changed size. Recording is paused. The {Frames(kept)} {(kept == 1 ? "is" : "are")} kept. Calletec marked the video again. Check the area, then go on.");

    /// <summary>
    /// The recording's front line — "7 frames · 00:14", or "5 of 7 frames · 00:14"
    /// when <paramref name="ticked"/> differs from <paramref name="kept"/>.
    /// </summary>
    public static string RecordingLine(int ticked, int kept, TimeSpan length)
        => (ticked == kept ? Frames(kept) : string.Create(CultureInfo.InvariantCulture, $"{ticked} of {Frames(kept)}"))
            + " · " + Clock(length);

    /// <summary>
    /// The title is used as given, with nothing added in front of it.
    /// </summary>
    public static string Removed(string title) => title + " was removed.";

    /// <summary>"3 videos · 210 frames" — the heading's count line.</summary>
    public static string RecordingsTotal(int videos, int frames)
        => Videos(videos) + " · " + Frames(frames);

    /// <summary>The Next button's label — "Add 12 frames".</summary>
    public static string AddFrames(int frames) => "Add " + Frames(frames);

    /// <summary>The face's name — "Person 1".</summary>
    public static string Person(int number)
        => string.Create(CultureInfo.InvariantCulture, $"Person {number}");

    /// <summary>
    /// The tile's second line — which recordings a kept frame is in.
    ///
    /// <paramref name="titles"/> is in the person's recording order.
    /// </summary>
    public static string InVideos(IReadOnlyList<string> titles, int recordings)
    {
        // A null list throws; an empty list is allowed and falls through to the empty string
        // below.
        ArgumentNullException.ThrowIfNull(titles);
        // In every recording there is: say so rather than list them.
        if (recordings > 1 && titles.Count == recordings)
        {
            // Reached only with more than one recording and a title for each, so 2 gives "In both
            // videos" and 3 gives "In all 3 videos"; with a single recording the title itself is
            // named below.
            return recordings == 2
                ? "In both videos"
                : string.Create(CultureInfo.InvariantCulture, $"In all {recordings} videos");
        }

        // Titles ["A", "B", "C"] give "In A, B and C", joining all but the last with commas; an
        // empty list gives an empty string, so the tile's second line stays blank.
        return titles.Count switch
        {
            0 => string.Empty,
            1 => "In " + titles[0],
            _ => "In " + string.Join(", ", titles.Take(titles.Count - 1)) + " and " + titles[^1],
        };
    }

    /// <summary>
    /// The flyout's line — "134 frames arrived from 3 videos."
    /// </summary>
    /// <param name="otherPeople">
    /// Frames left out because they show somebody else. Zero says nothing.
    /// </param>
    /// <param name="overlayOnPerson">
    /// Frames left out because text on the video covers a person. Zero says
    /// nothing, as <paramref name="otherPeople"/> does.
    /// </param>
    public static string Arrived(int frames, int videos, int otherPeople, int overlayOnPerson = 0)
    {
        // Each sentence is appended after the previous one, so the arrival count always comes
        // first.
        var said = Frames(frames) + " arrived from " + Videos(videos) + ".";
        // Zero or a negative count adds nothing; 1 takes its own singular sentence, and larger
        // counts say how many frames of other people were left out.
        var both = otherPeople <= 0
            ? said
            : otherPeople == 1
                ? said + " 1 frame of another person was left out."
                : said + string.Create(
                    CultureInfo.InvariantCulture,
                    $" {otherPeople} frames of other people were left out.");

        // The overlay sentence always follows the other-people sentence; Arrived(134, 3, 2, 1)
        // ends "2 frames of other people were left out. 1 frame where text on the video covers a
        // person was left out."
        return overlayOnPerson <= 0
            ? both
            : overlayOnPerson == 1
                ? both + " 1 frame where text on the video covers a person was left out."
                : both + string.Create(
                    CultureInfo.InvariantCulture,
                    $" {overlayOnPerson} frames where text on the video covers a person were left out.");
    }

    /// <summary>"2 recordings not added yet".</summary>
    public static string NotAddedYet(int recordings)
        => Count(recordings, "recording", "recordings") + " not added yet";

    /// <summary>
    /// Shared by Frames, Videos and NotAddedYet; any count other than exactly 1, including zero and
    /// negative numbers, takes the plural word.
    /// </summary>
    private static string Count(int count, string one, string many)
        => string.Create(CultureInfo.InvariantCulture, $"{count} {(count == 1 ? one : many)}");
}
