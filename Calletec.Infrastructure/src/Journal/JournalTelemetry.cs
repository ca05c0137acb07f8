/*
 * Emits diagnostic activities from one ActivitySource: a state sample made of counts, the end of
 * the history import, a refused lock and a dropped JSON Lines line. Each method starts an
 * activity, sets its tags and ends it at once by disposal, so the activities carry tags rather
 * than meaningful durations. Paths are cut down to file names before they are tagged.
 */
using System.Diagnostics;

namespace Calletec.Infrastructure.Journal;

internal static class JournalTelemetry
{
    /// <summary>
    /// Listeners subscribe by this name, and the activity names below are how they tell the events
    /// apart.
    /// </summary>
    internal const string SourceName = "Calletec.Journal";
    internal const string ActivityName = "journal.state";
    internal const string HistoryCompleteActivityName = "journal.history_complete";
    internal const string DroppedLineActivityName = "jsonlines.line_dropped";
    internal const string LockRefusedActivityName = "jsonlines.lock_refused";

    private static readonly ActivitySource Source = new(SourceName);

    /// <summary>
    /// One sample of the journal's state. Counts rather than anything per job, because telemetry
    /// can leave the machine: the activity carries no job ids, paths or account names.
    /// </summary>
    public static void Note(bool libraryAvailable, int dropped, int unreadable)
    {
        using var activity = Source.StartActivity(ActivityName, ActivityKind.Internal);
        // StartActivity returns null when no listener is sampling this source; nothing is then
        // recorded and no tags are set.
        if (activity is null)
        {
            return;
        }

        activity.SetTag("LibraryAvailable", libraryAvailable);
        activity.SetTag("DroppedRecordCount", dropped);
        activity.SetTag("UnreadableAnswerCount", unreadable);
    }

    /// <summary>
    /// The end of converting the JSON Lines journal to SQLite: how many stored jobs the import
    /// brought across.
    /// </summary>
    public static void NoteHistoryComplete(int recovered)
    {
        using var activity = Source.StartActivity(HistoryCompleteActivityName, ActivityKind.Internal);
        if (activity is null)
        {
            return;
        }

        activity.SetTag("RecoveredRecordCount", recovered);
    }

    /// <summary>
    /// A refused lock, named by the file behind it. The path is reduced to the journal's file
    /// name, like the dropped-line event below.
    /// </summary>
    public static void NoteLockRefused(string path)
    {
        // Reduced before the activity starts, so only the file name is ever set as a tag.
        var name = Path.GetFileName(path);
        using var activity = Source.StartActivity(LockRefusedActivityName, ActivityKind.Internal);
        if (activity is null)
        {
            return;
        }

        activity.SetTag("journal.file", name);
    }

    /// <summary>
    /// A line of a JSON Lines journal that was dropped rather than read. The path is reduced to
    /// the file's name, because the full path can tell somebody who the user is.
    /// </summary>
    public static void NoteDroppedLine(string path, long droppedChars)
    {
        var name = Path.GetFileName(path);
        using var activity = Source.StartActivity(DroppedLineActivityName, ActivityKind.Internal);
        if (activity is null)
        {
            return;
        }

        activity.SetTag("journal.file", name);
        // The size of what was dropped, as the caller measured it.
        activity.SetTag("journal.dropped_chars", droppedChars);
    }
}
