/*
 * Offers four sweeps that take photographs out of the set: the missing ones, the unusable ones,
 * the marked ones, and the whole set. Each Ask command sets SweepAsked and opens one shared
 * decision notice, whose heading, question and buttons are computed from SweepAsked and that
 * sweep's count. ConfirmSweep clears SweepAsked, gathers the rows through Going and passes them to
 * SweepAway. SweepAway removes them as one deferred draft change, drops them from _marked, and
 * starts ReleaseCopies, whose background result SayWhatWasKeptAsync posts back as a notice. Every
 * gate refuses while IsImporting, and RaiseRemovalActions must run after any count or import
 * change so labels and commands refresh.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.Wizard;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// What this screen offers to take out of the set (Q.83). Marking photographs to remove
/// only marks them; the removal is made once, when a person chooses it for the whole
/// marked set. The missing rows and the rows that cannot be used are offered the same
/// way. Removing a photograph from the set does not delete its file.
/// </summary>
public sealed partial class NewLikenessViewModel : ObservableObject
{
    /// <summary>How many photographs in the set can no longer be found.</summary>
    public int MissingCount { get; private set; }

    /// <summary>Whether any photograph in the set can no longer be found.</summary>
    public bool HasMissing => MissingCount > 0;

    /// <summary>How many photographs in the set cannot be used (Q.83).</summary>
    public int UnusableCount { get; private set; }

    /// <summary>How many photographs are set to be removed (Q.55).</summary>
    public int MarkedCount => _marked.Count;

    /// <summary>
    /// The named-for-the-count wording the photograph-removal control carries (Q.55).
    /// </summary>
    public string RemoveMissingLabel => MissingCount == 1
        ? "Remove the one missing"
        : string.Create(CultureInfo.InvariantCulture, $"Remove the {MissingCount} missing");

    /// <summary>
    /// The same, for the rows that cannot be used (Q.83).
    /// </summary>
    public string RemoveUnusableLabel => UnusableCount == 1
        ? "Remove the one unusable"
        : string.Create(CultureInfo.InvariantCulture, $"Remove the {UnusableCount} unusable");

    /// <summary>The same, for the photographs a person has set aside (Q.55).</summary>
    public string RemoveMarkedLabel => MarkedCount == 1
        ? "Remove the one marked"
        : string.Create(CultureInfo.InvariantCulture, $"Remove the {MarkedCount} marked");

    /// <summary>
    /// The line the confirmation carries (Q.55): what will be taken out, pluralised for the
    /// count, and the plain statement that turns on which sweep was asked — one for a targeted
    /// sweep, one for the wipe of the whole set.
    /// </summary>
    public string SweepQuestion
    {
        get
        {
            // With no sweep asked, the question is empty, as is the heading.
            if (SweepAsked is null) return string.Empty;
            // The wipe names the whole set. For example, with 5 images it reads "This takes all 5
            // photographs out of this set and returns you to" the add-photographs step.
            if (SweepAsked == RemovalSweep.EntireSet)
                return AskedCount == 1
                    ? "This takes the photograph out of this set and returns you to Add photographs. Its file is not touched, and choosing its folder again brings it back if the file is still there."
                    : string.Create(CultureInfo.InvariantCulture, $"This takes all {AskedCount} photographs out of this set and returns you to {AddPhotographsPhrase}. Their files are not touched, and choosing their folder again brings back any that are still there.");
            // A targeted sweep names its kind. For example, a Missing sweep over 3 rows reads
            // "This takes 3 missing photographs out of this set."
            return AskedCount == 1
                ? string.Create(CultureInfo.InvariantCulture, $"This takes 1 {AskedWord} photograph out of this set. Its file is not touched, and choosing its folder again brings it back if the file is still there.")
                : string.Create(CultureInfo.InvariantCulture, $"This takes {AskedCount} {AskedWord} photographs out of this set. Their files are not touched, and choosing their folder again brings back any that are still there.");
        }
    }

    /// <summary>The heading of the confirmation (Q.55).</summary>
    public string SweepHeading
    {
        get
        {
            // EntireSet is matched before the not-null arm, which would otherwise catch it and
            // give the wipe a targeted heading with an empty word.
            return SweepAsked switch
            {
                RemovalSweep.EntireSet => "Clear and start again?",
                not null => AskedCount == 1
                    ? string.Concat("Remove the one ", AskedWord, " photograph?")
                    : string.Create(CultureInfo.InvariantCulture, $"Remove the {AskedCount} {AskedWord} photographs?"),
                _ => string.Empty,
            };
        }
    }

    /// <summary>The word for the targeted sweep the confirmation is asked about (Q.83).</summary>
    private string AskedWord => SweepAsked switch
    {
        RemovalSweep.Missing => "missing",
        RemovalSweep.Unusable => "unusable",
        RemovalSweep.Marked => "marked",
        _ => string.Empty,
    };

    /// <summary>
    /// What the confirmation's destructive button answers to (Q.55).
    /// </summary>
    public string SweepConfirmLabel => SweepAsked == RemovalSweep.EntireSet
        ? ClearAndStartAgainPhrase
        : AskedCount == 1 ? "Remove it" : "Remove them";

    /// <summary>The button that keeps the set as it is (Q.55).</summary>
    public string SweepCancelLabel => AskedCount == 1 ? "Keep it" : "Keep them";

    /// <summary>
    /// Whether the open confirmation is the one about the missing photographs (Q.83).
    /// </summary>
    public bool IsRemoveMissingOpen => SweepAsked == RemovalSweep.Missing;

    /// <summary>How many photographs the open confirmation names: the sweep's own count.</summary>
    private int AskedCount => SweepAsked switch
    {
        RemovalSweep.Missing => MissingCount,
        RemovalSweep.Unusable => UnusableCount,
        RemovalSweep.Marked => MarkedCount,
        // The wipe names every photograph there is.
        RemovalSweep.EntireSet => _draft.Images.Count,
        _ => 0,
    };

    /// <summary>
    /// Whether removing the missing photographs can be asked about: there are some, and no
    /// import is running (Q.55).
    /// </summary>
    public bool CanAskToRemoveMissing => HasMissing && !IsImporting;

    /// <summary>Whether the unusable rows of this set exist to be removed (Q.83).</summary>
    public bool CanAskToRemoveUnusable => UnusableCount > 0 && !IsImporting;

    /// <summary>Whether this set has any photograph set aside to be removed (Q.55).</summary>
    public bool CanAskToRemoveMarked => MarkedCount > 0 && !IsImporting;

    /// <summary>
    /// Whether the wipe (Q.68) is offered at all: it names the whole set, so it is shown only
    /// when there is something to wipe.
    /// </summary>
    public bool ShowClearAndStartAgain => HasPhotographs;

    /// <summary>
    /// Whether the wipe control is enabled: there is something to wipe and no import is running.
    /// </summary>
    public bool CanAskToClearAndStartAgain => ShowClearAndStartAgain && !IsImporting;

    /// <summary>
    /// Whether any of the three sweeps can be asked about (Q.83).
    /// </summary>
    public bool ShowRemovalActions => CanAskToRemoveMissing || CanAskToRemoveUnusable || CanAskToRemoveMarked;

    /// <summary>
    /// Asks about taking the missing photographs out of the set (Q.55), through a
    /// confirmation. Their files are not deleted. The sweeps share one confirmation
    /// (<see cref="RemovalSweep"/>).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveMissing))]
    private void AskToRemoveMissing()
    {
        // The command's CanExecute is repeated here through Ask, so a direct Execute, which does
        // not itself consult CanExecute, still refuses while importing or when there is nothing to
        // remove.
        Ask(RemovalSweep.Missing, CanRemoveMissing());
    }

    /// <summary>Asks about removing the rows that cannot be used (Q.83).</summary>
    [RelayCommand(CanExecute = nameof(CanRemoveUnusable))]
    private void AskToRemoveUnusable()
    {
        Ask(RemovalSweep.Unusable, CanRemoveUnusable());
    }

    /// <summary>Asks about removing the photographs that are set aside (Q.55).</summary>
    [RelayCommand(CanExecute = nameof(CanRemoveMarked))]
    private void AskToRemoveMarked()
    {
        Ask(RemovalSweep.Marked, CanRemoveMarked());
    }

    /// <summary>
    /// Asks about clearing the whole set and starting again (Q.68), confirmed through the same
    /// path the sweeps use.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearAndStartAgain))]
    private void AskToClearAndStartAgain()
    {
        Ask(RemovalSweep.EntireSet, CanClearAndStartAgain());
    }

    /// <summary>Opens the confirmation on <paramref name="sweep"/>, when it is allowed to run.</summary>
    private void Ask(RemovalSweep sweep, bool allowed)
    {
        if (!allowed) return;
        // SweepAsked is set before the notice is built, because SweepHeading, SweepQuestion and
        // the button labels are all computed from it.
        SweepAsked = sweep;
        _notice?.Show(Notice.Decision(
            SweepHeading,
            SweepQuestion,
            SweepConfirmLabel,
            () => ConfirmSweepCommand.Execute(null),
            SweepCancelLabel,
            () => KeepSweepCommand.Execute(null)));
    }

    /// <summary>Takes the confirmed photographs out.</summary>
    [RelayCommand(CanExecute = nameof(CanConfirmSweep))]
    private void ConfirmSweep()
    {
        // The notice's confirm callback calls Execute directly, so the import gate is checked
        // again here.
        if (!CanConfirmSweep()) { return; }
        var sweep = SweepAsked;
        // Clearing SweepAsked first empties the confirmation's computed text. A second confirm
        // then finds null and does nothing.
        SweepAsked = null;
        if (sweep is not { } asked) { return; }
        // The rows are copied to a list first. For the wipe, Going returns _draft.Images itself,
        // and SweepAway removes from that same collection while walking the list.
        var going = Going(asked).ToList();
        // When nothing matches, nothing is removed, no copy release starts, and even the wipe does
        // not return to the start.
        if (going.Count == 0) return;
        SweepAway(going, clearsTheSet: asked == RemovalSweep.EntireSet);
        // Clearing the whole set (Q.68) also returns the person to the starter buttons,
        // so they can begin afresh.
        if (asked == RemovalSweep.EntireSet) BeginANewLikeness();
    }

    private bool CanConfirmSweep() => !IsImporting;

    /// <summary>Backs out of the confirmation (Q.55) without removing anything.</summary>
    [RelayCommand]
    private void KeepSweep() => SweepAsked = null;

    /// <summary>The rows a sweep takes out.</summary>
    private IEnumerable<DraftImage> Going(RemovalSweep sweep) => sweep switch
    {
        RemovalSweep.Missing => _draft.Images.Where(image => image.IsMissing),
        // The rows that cannot train; the missing are a sweep of their own (Q.83).
        RemovalSweep.Unusable => _draft.Images.Where(image => !image.CanTrain && !image.IsMissing),
        RemovalSweep.Marked => _draft.Images.Where(_marked.Contains),
        // The wipe (Q.68): the whole set, regardless of what each photograph was scored as.
        RemovalSweep.EntireSet => _draft.Images,
        _ => [],
    };

    /// <summary>
    /// Takes out the photographs a sweep names (Q.55) as one change, drops them from the
    /// marks, and then releases the copies those photographs hold (Q.66).
    /// <para>
    /// <paramref name="clearsTheSet"/> says the whole set is being cleared (Q.68): only then
    /// does the set forget the photographs taken out of it; otherwise each removed photograph
    /// is remembered as taken out.
    /// </para>
    /// </summary>
    private void SweepAway(
        IReadOnlyList<DraftImage> going,
        bool clearsTheSet = false)
    {
        // Deferring makes every removal in this sweep land as one change to the draft.
        using (_draft.DeferChanges())
        {
            foreach (var image in going)
            {
                _draft.RemoveImage(image);
                // A targeted sweep remembers each removed photograph as taken out. The wipe
                // instead empties the taken-out list once every row is gone.
                if (!clearsTheSet) _draft.RememberTakenOut(image);
            }
            if (clearsTheSet) _draft.LoadTakenOut([]);
        }
        // The marks are dropped after the draft change, so photographs removed by any sweep, the
        // wipe included, stop counting as marked.
        _marked.ExceptWith(going);
        OnPropertyChanged(nameof(MarkedCount));
        RaiseRemovalActions();
        // For the wipe, clearsTheSet becomes sweepIntake, which widens the release from the
        // removed rows' copies to the whole intake.
        ReleaseCopies(going, clearsTheSet);
    }

    /// <summary>
    /// The statement an unreadable set leaves to say (Q.66) when Calletec cannot learn
    /// whether the copies of the removed photographs are still used.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="unreadable"/> is null.</exception>
    internal static string CopiesKeptCopy(UnreadableRecord unreadable)
    {
        // The sentence naming what could not be read and its cause is always said. The remedy
        // sentence is added only when CanPass is true.
        ArgumentNullException.ThrowIfNull(unreadable);
        var note = $"Calletec kept the copies it made of the photographs that left this set. " +
            $"It {unreadable.CannotRead}, so it cannot tell whether anything else uses them. " +
            $"{unreadable.Cause}.";
        return unreadable.CanPass ? $"{note} {unreadable.Remedy}." : note;
    }

    /// <summary>
    /// The note about the copies Calletec could not delete (Q.66).
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="count"/> is zero or less.</exception>
    internal static string CopiesNotDeletedCopy(int count)
    {
        // The count must be positive. A count of 1 gives the singular sentence; a count of 4 gives
        // "could not delete 4 of the copies".
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        return count == 1
            ? "Calletec could not delete one of the copies it made of the photographs that left this set. It is still on this computer."
            : string.Create(CultureInfo.InvariantCulture, $"Calletec could not delete {count} of the copies it made of the photographs that left this set. They are still on this computer.");
    }

    /// <summary>
    /// Releases the copies of the removed photographs that nothing uses any more, once the
    /// look for their sources has answered and the set has been written, and says what was
    /// kept.
    /// </summary>
    private void ReleaseCopies(IReadOnlyList<DraftImage> going, bool sweepIntake)
    {
        // No intake root, no copies: nothing was ever made to give back.
        if (_intake.IntakeRoot is not { Length: > 0 } intakeRoot) return;
        // Copies live under the intake root, and the projects root is that root's parent. A path
        // with no parent stops the release.
        var projectsRoot = Path.GetDirectoryName(intakeRoot);
        if (string.IsNullOrEmpty(projectsRoot)) return;
        // Both sets are taken now, after SweepAway. So stillNamed already excludes the going rows,
        // and a copy they shared with a remaining photograph stays named.
        var released = PhotographCopies.PathsOf(going);
        var stillNamed = PhotographCopies.NamedBy(_draft);
        var foldCase = Wizard.FolderBrowsing.BackendPhotographReader.PlatformFoldsCase;
        // Looked up off this thread, within its budget.
        var sourcesLookTask = PhotographCopies.SourcesStillThereAsync(
            projectsRoot,
            sweepIntake ? null : released,
            PhotographCopies.SourceLookBudget);
        // The release task is kept in CopiesReleased, and its outcome is reported through
        // SayWhatWasKeptAsync.
        CopiesReleased = SayWhatWasKeptAsync(PhotographCopies.ReleaseAfterLookAsync(
            projectsRoot,
            sourcesLookTask,
            sourcesThere =>
            {
                // This blocks for at most SnapshotBudget until the autosaver has written the
                // draft, so the no-longer-used check works against the written set.
                DraftAutosaver.WhenWritten(_draft).Wait(PhotographCopies.SnapshotBudget);
                return PhotographCopies.NoLongerUsed(
                    projectsRoot,
                    released,
                    stillNamed,
                    sweepIntake,
                    foldCase,
                    sourcesThere);
            }));
    }

    /// <summary>
    /// The note about copies kept because their photographs' files are no longer where they
    /// came from (Q.80).
    /// </summary>
    internal static string CopiesKeptForTheirFileCopy(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        return count == 1
            ? "The file of one photograph that left this set is no longer where it came from, so Calletec kept its own copy of it."
            : string.Create(
                CultureInfo.InvariantCulture,
                $"The files of {count} photographs that left this set are no longer where they came from, so Calletec kept its own copies of them.");
    }

    /// <summary>
    /// Says what of the removed photographs' copies was kept and why, posted to the thread the
    /// <see cref="INoticeBox"/> belongs to; says nothing when there is nothing to report.
    /// </summary>
    private async Task SayWhatWasKeptAsync(Task<PhotographCopyRelease> releasing)
    {
        // ConfigureAwait(false) means the rest may run off the dispatcher, which is why every Show
        // below is posted.
        var release = await releasing.ConfigureAwait(false);
        if (_notice is not { } notice) return;
        // An unreadable set gives its own notice instead of the other lines.
        if (release.Unreadable is { } unreadable)
        {
            _dispatcher.Post(() =>
                notice.Show(Notice.Answer(GestureAnsweredHeading, CopiesKeptCopy(unreadable))));
            return;
        }
        var lines = new List<string>(2);
        if (release.KeptForTheirFile.Count > 0)
            lines.Add(CopiesKeptForTheirFileCopy(release.KeptForTheirFile.Count));
        // Paths kept but not held count as not deleted, compared without regard to case. For
        // example, Kept {a, b, c} and Held {B} give 2.
        var notDeleted = release.Kept.Except(release.Held, StringComparer.OrdinalIgnoreCase).Count();
        if (notDeleted > 0) lines.Add(CopiesNotDeletedCopy(notDeleted));
        // With neither line, no notice is shown.
        if (lines.Count > 0)
        {
            var body = string.Join("\n\n", lines);
            _dispatcher.Post(() =>
                notice.Show(Notice.Answer(GestureAnsweredHeading, body)));
        }
    }

    /// <summary>
    /// These four match the public CanAsk properties and serve as the commands' CanExecute.
    /// CanClearAndStartAgain simply defers to its property.
    /// </summary>
    private bool CanRemoveMissing() => HasMissing && !IsImporting;
    private bool CanRemoveUnusable() => UnusableCount > 0 && !IsImporting;
    private bool CanRemoveMarked() => MarkedCount > 0 && !IsImporting;
    private bool CanClearAndStartAgain() => CanAskToClearAndStartAgain;

    /// <summary>
    /// Every derived label, gate and command state read by the view is raised here, because none of
    /// them raise themselves when a count or IsImporting changes.
    /// </summary>
    private void RaiseRemovalActions()
    {
        OnPropertyChanged(nameof(CanAskToRemoveMissing));
        OnPropertyChanged(nameof(CanAskToRemoveUnusable));
        OnPropertyChanged(nameof(CanAskToRemoveMarked));
        OnPropertyChanged(nameof(ShowClearAndStartAgain));
        OnPropertyChanged(nameof(CanAskToClearAndStartAgain));
        OnPropertyChanged(nameof(ShowRemovalActions));
        OnPropertyChanged(nameof(RemoveMissingLabel));
        OnPropertyChanged(nameof(RemoveUnusableLabel));
        OnPropertyChanged(nameof(RemoveMarkedLabel));
        OnPropertyChanged(nameof(SweepHeading));
        OnPropertyChanged(nameof(SweepQuestion));
        OnPropertyChanged(nameof(SweepConfirmLabel));
        OnPropertyChanged(nameof(SweepCancelLabel));
        AskToRemoveMissingCommand.NotifyCanExecuteChanged();
        AskToRemoveUnusableCommand.NotifyCanExecuteChanged();
        AskToRemoveMarkedCommand.NotifyCanExecuteChanged();
        AskToClearAndStartAgainCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Whether a photograph can be marked or unmarked for removal: not while importing.</summary>
    public bool CanRemoveFromWalk => !IsImporting;

    /// <summary>Whether <paramref name="photograph"/> is set to be removed (Q.55).</summary>
    internal bool IsMarkedForRemoval(DraftImage photograph)
    {
        ArgumentNullException.ThrowIfNull(photograph);
        // Marks are kept by the photograph instance in _marked.
        return _marked.Contains(photograph);
    }

    /// <summary>
    /// Marks <paramref name="photograph"/> for removal, or unmarks it when it was marked (Q.55);
    /// <c>false</c> when marking is not allowed right now.
    /// </summary>
    internal bool ToggleRemovalMark(DraftImage photograph)
    {
        ArgumentNullException.ThrowIfNull(photograph);
        if (!CanRemoveFromWalk) return false;
        // Add returns false when the photograph is already marked, so the Remove makes one call
        // act as a toggle.
        if (!_marked.Add(photograph)) _marked.Remove(photograph);
        // A photograph with no tile keeps its mark; only the tile's display is skipped.
        if (_tilesByImage.TryGetValue(photograph, out var tile))
            tile.IsMarkedForRemoval = _marked.Contains(photograph);
        // MarkedCount is raised on its own, because RaiseRemovalActions covers only the labels and
        // gates built on it. PostSync follows every toggle.
        OnPropertyChanged(nameof(MarkedCount));
        RaiseRemovalActions();
        PostSync();
        return true;
    }
}
