/*
 * User-facing wording for deleting a likeness. Fixed labels cover the menu entry, the question and
 * its two answers, and the headings for a refused or partial result. Methods build sentences
 * around the likeness's name for each case where a deletion is refused, delayed or only partly
 * done. DraftBody writes the question's body from the photograph count and whether files from
 * stopped or failed runs will also go.
 */
namespace DradeDor.Sections.Retirement;

/// <summary>The words of deleting a likeness. They are chosen where the action is, and they are
/// in what <c>Sections</c> is for: what a person sees.</summary>
/// <remarks>This states the truth the file tree states: a likeness is gone because its folder is
/// gone. Calling it "moved away" or "retired" would invite the person to look for the folder,
/// and the folder is no longer there. Deletion is one honest question, one deletion, and one
/// saying what it did.</remarks>
public static class LikenessDeletionCopy
{
    /// <summary>
    /// Label and MenuLabel differ only by MenuLabel's trailing ellipsis, so menu and button wording
    /// stay in step if one is changed.
    /// </summary>
    public const string Label = "Delete this likeness";
    public const string MenuLabel = "Delete this likeness…";
    public const string AskHeading = "Delete this likeness?";
    public const string Answer = "Delete";
    public const string KeepAnswer = "Keep it";
    /// <summary>
    /// Headings for the two non-success results: a deletion refused outright, and a deletion that
    /// finished while some files stayed.
    /// </summary>
    public const string RefusedHeading = "Before this likeness can be deleted";
    public const string KeptHeading = "Some files were kept";

    /// <summary>The likeness is training; its run has to be stopped before it can be deleted.</summary>
    public static string WhileTraining(string name)
        => $"{name} is training. Stop its run on Training first, then it can be deleted.";

    /// <summary>Photographs are still arriving; the likeness can be deleted once they are in.</summary>
    public const string WhilePhotographsArrive
        = "Photographs are still arriving in this likeness. It can be deleted once they are in.";

    /// <summary>The voice is being made. Said rather than raced: there is nothing to ask while
    /// what would be deleted is changing under the ask.</summary>
    public static string WhileVoicePrepares(string name)
        => $"{name}'s voice is being prepared. It can be deleted once that is done.";

    /// <summary>Asking right now would race something open. Said rather than queued, so a person
    /// dismissing a popup is never faced with another popup appearing.</summary>
    public static string CannotAskNow(string name)
        => $"Calletec could not ask about deleting {name} just now. Finish or close what is open "
            + "on Scenes or Your photographs, then choose Delete this likeness again.";

    /// <summary>The likeness has a prepared voice that cannot be deleted from here, so the
    /// likeness is kept.</summary>
    public static string WhileVoiceKept(string name)
        => $"{name} has a prepared voice, and Calletec cannot delete a voice from here yet.";

    /// <summary>The body of the question. The deleted photographs are named by their count; these
    /// are the copies Calletec keeps, and the person's own files are not touched.</summary>
    /// <remarks>A run that stopped or failed turns the plain count line into the sentence that
    /// also names the files of those runs.</remarks>
    public static string DraftBody(string name, int photographs, bool runFiles = false)
    {
        // The suffix starts with a space so it follows the period of the sentence before it, and
        // it is empty when there are no run files, so the body reads the same either way.
        var runsSuffix = runFiles
            ? " It also deletes the files of its runs that stopped or failed." : string.Empty;
        // The count picks the wording. With 0, the "your own files" sentence is left out because
        // there is nothing to protect. With 1, the text is singular and has no number. Any other
        // count takes the plural arm: for "Ada" and 3 it gives "Deleting Ada takes its 3
        // photographs out of Calletec…".
        return photographs switch
        {
            0 => $"Deleting {name} takes it out of Calletec. It has no photographs and no trained "
                 + $"version.{runsSuffix} This cannot be undone.",
            1 => $"Deleting {name} takes its photograph out of Calletec and deletes the copies "
                 + $"Calletec made of it.{runsSuffix} Your own file is not touched. This cannot be "
                 + $"undone.",
            _ => $"Deleting {name} takes its {photographs} photographs out of Calletec and deletes "
                 + $"the copies Calletec made of them.{runsSuffix} Your own files are not touched. "
                 + $"This cannot be undone.",
        };
    }

    /// <summary>A run that stopped or failed keeps files this build will not (yet) remove — said
    /// rather than read as a completed delete that silently kept disk data.</summary>
    public static string CannotDeleteRunFiles(string name)
        => $"{name} has files from a run that stopped, and Calletec cannot delete them from here, "
            + $"so {name} stays in the list. Restart Calletec, then try again.";

    /// <summary>The deletion is still running — said so that finding the entry still in the list
    /// can never read as "why did my Delete button do nothing".</summary>
    public static string WhileDeleting(string name)
        => $"Calletec is still deleting {name}. It is gone from the list once that is done.";

    /// <summary>The likeness is deleted, but photographs that arrived while the deletion was
    /// running are still on screen. Said rather than waited on: the next Clear takes them.</summary>
    public static string PhotographsStayed(string name)
        => $"{name} is deleted, but its photographs are still on screen because more photographs "
            + "were arriving. Take them out with Clear and start again.";
}
